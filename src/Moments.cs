/*
 * Loads scripted moments from an XML file into Moment objects. Each holds an effect name, a
 * resting Mood, a duration in seconds, a close flag, and one or more scenes of lines spoken by
 * felix or ravi. MomentBook's constructor validates every element and throws
 * InvalidOperationException on the first problem, so a constructed book holds all ten. Get then
 * returns a moment by its 1-based id.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace ZalveRia
{
    /// <summary>
    /// Who is the element name, felix or ravi, and Text is its trimmed inner text.
    /// </summary>
    internal sealed class MomentLine { internal string Who, Text; }

    internal sealed class Moment
    {
        internal int Id;
        internal string Label;
        internal string Effect;
        internal Mood Mood;
        internal double Duration;
        /// <summary>
        /// True only when the attribute is exactly "true".
        /// </summary>
        internal bool Close;
        internal readonly List<MomentLine[]> Scenes = new List<MomentLine[]>();
    }

    /// <summary>
    /// The ten moments in id order; a file missing one, or holding an empty scene, is refused.
    /// Labels come from LifeRules.MomentNames.
    /// </summary>
    internal sealed class MomentBook
    {
        internal readonly List<Moment> Items = new List<Moment>();
        internal MomentBook(string path)
        {
            // A DTD in the file makes loading fail, and with no resolver set no external resource
            // is fetched.
            var document = new XmlDocument { XmlResolver = null };
            using (var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) document.Load(reader);
            // Filling slots by id - 1 catches duplicates and puts the moments in id order,
            // whatever order the file lists them in.
            var found = new Moment[10];
            foreach (XmlElement element in document.SelectNodes("/moments/moment"))
            {
                int id; double duration; Mood mood;
                if (!int.TryParse(element.GetAttribute("id"), out id) || id < 1 || id > 10 || found[id - 1] != null) throw new InvalidOperationException("Check the moment IDs.");
                string effect = element.GetAttribute("effect");
                if (effect != "hearts" && effect != "notes" && effect != "none") throw new InvalidOperationException("Moment " + id + " needs hearts, notes or none.");
                // Enum.TryParse also accepts numbers, so IsDefined rejects values with no named
                // member; Walk and Drag are excluded.
                if (!Enum.TryParse(element.GetAttribute("mood"), out mood) || !Enum.IsDefined(typeof(Mood), mood) || mood == Mood.Walk || mood == Mood.Drag) throw new InvalidOperationException("Moment " + id + " needs a resting mood.");
                // Parsed in the invariant culture, so 2.5 means two and a half seconds under any
                // system locale.
                if (!double.TryParse(element.GetAttribute("duration"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out duration) || duration < 1 || duration > 120) throw new InvalidOperationException("Moment " + id + " needs a duration of 1 to 120 seconds.");
                var moment = new Moment { Id = id, Label = LifeRules.MomentNames[id - 1], Effect = effect, Mood = mood, Duration = duration, Close = element.GetAttribute("close") == "true" };
                foreach (XmlElement scene in element.SelectNodes("scene"))
                {
                    var lines = new List<MomentLine>();
                    // Every child element of a scene must be a speaker line; text outside those
                    // elements is not read.
                    foreach (XmlElement line in scene.SelectNodes("*"))
                    {
                        if ((line.Name != "felix" && line.Name != "ravi") || line.InnerText.Trim().Length == 0) throw new InvalidOperationException("Moment " + id + " has a line without a speaker or words.");
                        lines.Add(new MomentLine { Who = line.Name, Text = line.InnerText.Trim() });
                    }
                    if (lines.Count == 0) throw new InvalidOperationException("Moment " + id + " has an empty scene.");
                    moment.Scenes.Add(lines.ToArray());
                }
                if (moment.Scenes.Count == 0) throw new InvalidOperationException("Moment " + id + " has no scenes.");
                found[id - 1] = moment;
            }
            for (int i = 0; i < 10; i++) if (found[i] == null) throw new InvalidOperationException("Moment " + (i + 1) + " is missing from the moments file.");
            Items.AddRange(found);
        }
        /// <summary>
        /// Ids run from 1 to 10; a constructed book holds ten moments, so Items.Count is 10.
        /// </summary>
        internal Moment Get(int id)
        {
            if (id < 1 || id > Items.Count) throw new ArgumentException("Choose a moment from 1 to 10.");
            return Items[id - 1];
        }
    }
}
