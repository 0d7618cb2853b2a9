/*
 * Loads built-in reaction rules from an XML file, then appends the user's saved custom rules after
 * them. Match scans from the end, so later rules take precedence. Add puts its rule last, which
 * lets custom entries override built-ins for the same executable. ActiveApp reports the normalized
 * foreground process name only when it differs from the previous one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml;

namespace ZalveRia {
	internal sealed class ReactionBook {
		internal readonly List<ReactionRule> Items = new List<ReactionRule>();
		internal readonly CustomReactions Custom;
		private readonly string savedPath;
		internal ReactionBook(string source, string saved) {
			savedPath = saved;
			var doc = new XmlDocument();
			// DTDs are prohibited and external resolution is disabled for this file.
			doc.XmlResolver = null;
			var settings = new XmlReaderSettings {
				DtdProcessing = DtdProcessing.Prohibit,
				XmlResolver = null
			};
			using (var reader = XmlReader.Create(source, settings)) doc.Load(reader);
			// Every reaction element needs felix and ravi children; a missing one makes the
			// indexer return null and loading throws.
			foreach (XmlElement e in doc.DocumentElement.SelectNodes("reaction")) Items.Add(new ReactionRule {
				Id = e.GetAttribute("id"), Label = e.GetAttribute("label"), Desktop = e.GetAttribute("desktop"), Android = e.GetAttribute("android"),
				Felix = e["felix"].InnerText, Ravi = e["ravi"].InnerText, Pose = e.GetAttribute("mood") });
			Custom = Storage.Read<CustomReactions>(saved);
			foreach (ReactionRule r in Custom.Items) Items.Add(r);
		}
		internal ReactionRule Match(string executable) {
			// Desktop holds comma-separated names, so "Code.exe" matches an entry "code" after
			// normalizing.
			for (int i=Items.Count-1;i>=0;i--) foreach (string d in Items[i].Desktop.Split(',')) if (Normalize(d)==Normalize(executable)) return Items[i];
			return null;
		}
		internal static string Normalize(string id) { id=(id??"").Trim().ToLowerInvariant(); return id.EndsWith(".exe")?id.Substring(0,id.Length-4):id; }
		internal static bool Valid(string id,string a,string b) {
			// Commas are rejected because Desktop is split on them in Match.
			if (string.IsNullOrWhiteSpace(id)||id.Length>100||id.IndexOfAny(new[]{'\\','/',':',','})>=0) return false;
			return !string.IsNullOrWhiteSpace(a)&&!string.IsNullOrWhiteSpace(b)&&a.Length<=40&&b.Length<=40;
		}
		internal void Add(string executable,string a,string b) {
			string id=Normalize(executable);
			var rule=new ReactionRule{Id="custom-"+id,Label=id+" (custom)",Desktop=id,Felix=a.Trim(),Ravi=b.Trim(),Pose="Wave"};
			// Any older rule with the same id is removed from both lists first, then the new rule
			// is appended, so it ends up last and matches first.
			Items.RemoveAll(r=>r.Id==rule.Id);Custom.Items.RemoveAll(r=>r.Id==rule.Id);Custom.Items.Add(rule);Items.Add(rule);Save();
		}
		internal void Remove(ReactionRule item) {
			// Built-in rules cannot be removed.
			if (!item.Id.StartsWith("custom-")) return;
			Custom.Items.RemoveAll(r=>r.Id==item.Id);Items.Remove(item);Save();
		}
		private void Save() { Storage.Write(savedPath,Custom); }
	}

	internal sealed class ActiveApp {
		[DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
		[DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window,out uint process);
		private string last="";
		internal string Changed() {
			try {
				IntPtr window=GetForegroundWindow();if (window==IntPtr.Zero) return null;
				uint pid;GetWindowThreadProcessId(window,out pid);
				using (System.Diagnostics.Process p=System.Diagnostics.Process.GetProcessById((int)pid)) {
					string id=ReactionBook.Normalize(p.ProcessName);
					// Repeated polls of the same app return null. Only a change updates last and
					// reports the new id.
					if (id==last) return null; last=id; return id;
				}
			} catch (System.ComponentModel.Win32Exception) { return null; } catch (ArgumentException) { return null; } catch (InvalidOperationException) { return null; }
		}
	}
}
