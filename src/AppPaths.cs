/*
 * Finds the program's asset and settings folders and reads and writes its XML settings. Paths puts
 * assets under the parent of the executable's folder, puts settings under a per-user local data
 * folder, and opens the bundled HTML guide. Storage.Read turns a missing file into a new default
 * object, and a failed read into a default plus a best-effort backup copy. Import caps the file
 * size and refuses DTDs before deserializing. Write serializes to a side file first and keeps the
 * old version before replacing the target.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace ZalveRia
{
    internal static class Paths
    {
        /// <summary>
        /// One level above the executable's folder: a base directory of C:\App\bin\ gives C:\App.
        /// </summary>
        internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
        internal static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FelixRavi");
        internal static readonly string LegacyData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalveRiaSuite");

        internal static string Asset(string name)
        {
            return Path.Combine(Root, "assets", name);
        }

        internal static string Config(string name)
        {
            return Path.Combine(Data, name);
        }

        internal static void Guide()
        {
            // Mono's shell execute runs the page itself outside Windows, so xdg-open hands it to the browser there.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                // The path is quoted so that a Root containing spaces reaches xdg-open as one
                // argument.
                Process.Start(new ProcessStartInfo("xdg-open", "\"" + Path.Combine(Root, "Read-me.html") + "\"") { UseShellExecute = false });
                return;
            }
            Process.Start(new ProcessStartInfo(Path.Combine(Root, "Read-me.html")) { UseShellExecute = true });
        }
    }

    internal static class Storage
    {
        internal static T Read<T>(string path) where T : new()
        {
            if (!File.Exists(path))
            {
                return new T();
            }
            try
            {
                return Import<T>(path);
            }
            catch (Exception)
            {
                try
                {
                    // Keeps a copy of the unreadable file next to it; a failed copy is ignored, so
                    // defaults are returned either way.
                    File.Copy(path, path + ".unreadable-backup", true);
                }
                catch (Exception)
                {
                }
                MessageBox.Show("The saved settings couldn't be read. Defaults will be used, and a backup of the old settings was attempted.", "Felix + Ravi");
                return new T();
            }
        }

        internal static T Import<T>(string path)
        {
            // The size is checked from the file length before any parsing. In Read this exception
            // counts as an unreadable file.
            if (new FileInfo(path).Length > 1048576L)
            {
                throw new InvalidDataException("Choose a settings file smaller than 1 MB.");
            }
            // With DTDs prohibited and no resolver, the file cannot pull in external entities or
            // other documents.
            XmlReaderSettings settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
            using (XmlReader reader = XmlReader.Create(path, settings))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        internal static void Write<T>(string path, T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // Serializing to the side file first means a serializer failure leaves the existing
            // file untouched.
            string temporary = path + ".new";
            using (FileStream stream = new FileStream(temporary, FileMode.Create, FileAccess.Write))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, value);
            }
            if (File.Exists(path))
            {
                // The file being replaced is kept as .previous; the side file is deleted only
                // after its copy over the target succeeds.
                File.Copy(path, path + ".previous", true);
            }
            File.Copy(temporary, path, true);
            File.Delete(temporary);
        }
    }
}
