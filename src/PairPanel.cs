/*
 * Builds the App reactions dialog. A top switch turns reactions on or off. One row per rule
 * carries a mute switch, a preview button and, for custom rules only, a remove button. A form adds
 * custom rules. Every switch and button writes to the shared PairContext and calls Save at once,
 * so nothing waits for the dialog to close. Add, Mute and Remove are static and take the book and
 * settings as arguments, so they can run without a form. Fill rebuilds the rule rows after any
 * change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalveRia
{
    /// <summary>
    /// The App reactions screen: reactions on or off, a mute switch and a preview per rule, and
    /// adding or removing custom reactions. PreviewStarted tells the opener a preview is playing.
    /// </summary>
    internal sealed class PairPanel : Form
    {
        internal bool PreviewStarted;
        private readonly PairContext pair;
        private readonly TableLayoutPanel rules;
        private readonly Label status;

        /// <summary>
        /// The form is built in a fixed order. The rules table is created before Fill and the
        /// status label before the add handler, because both handlers use them.
        /// </summary>
        internal PairPanel(PairContext context, bool reactions)
        {
            pair = context;
            Text = "App reactions";
            Font = new Font("Tahoma", 10);
            ClientSize = new Size(640, 700);
            MinimumSize = new Size(500, 440);
            StartPosition = FormStartPosition.CenterParent;
            ShowIcon = false;
            TopMost = true;
            Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 1, AutoSize = true, Padding = new Padding(18) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); scroll.Controls.Add(root); Controls.Add(scroll);
            // Appends the control as a new auto-sized row in the single column, so the order of
            // the calls below is the order on screen.
            Action<Control> add = delegate(Control c) { c.Dock = DockStyle.Fill; c.Margin = new Padding(0, 4, 0, 8); int row = root.RowCount++; root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.Controls.Add(c, 0, row); };
            Action<string> words = delegate(string text) { add(new Label { Text = text, AutoSize = true }); };
            words("When you bring an app to the front, Felix and Ravi may say a little something about it. Nothing about the app is saved or sent.");
            CheckBox enabled = new CheckBox { Text = "React to the app in front", Checked = pair.Settings.Reactions, AutoSize = true }; add(enabled);
            // Saved as soon as the box changes, not when the dialog closes.
            enabled.CheckedChanged += delegate { pair.Settings.Reactions = enabled.Checked; pair.Save(); };
            // Four columns hold the rule text, mute, preview and remove. Only the text column
            // stretches.
            rules = new TableLayoutPanel { ColumnCount = 4, AutoSize = true };
            rules.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < 3; i++) rules.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            add(rules);
            words("Add your own reaction · a program name (like notepad.exe) and a line of up to 40 characters for each of them.");
            TextBox program = new TextBox(), felix = new TextBox { MaxLength = 40 }, ravi = new TextBox { MaxLength = 40 };
            add(new Label { Text = "Program", AutoSize = true }); add(program);
            add(new Label { Text = "Felix says", AutoSize = true }); add(felix);
            add(new Label { Text = "Ravi answers", AutoSize = true }); add(ravi);
            OverviewButton create = new OverviewButton { Text = "Add this reaction", Filled = true, Height = 44 }; add(create);
            // Outside the scrolling area, so the outcome of an add or remove stays in view.
            status = new Label { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(18, 0, 18, 6), ForeColor = SoftTheme.Muted }; Controls.Add(status);
            // The status message is built from program.Text before the fields are cleared, so it
            // still names the program that was added. The table is only refilled on success.
            create.Click += delegate
            {
                try
                {
                    string problem = Add(pair.Reactions, program.Text, felix.Text, ravi.Text);
                    status.Text = problem ?? "Added a reaction for " + ReactionBook.Normalize(program.Text) + ".";
                    if (problem == null) { program.Text = felix.Text = ravi.Text = ""; Fill(); }
                }
                catch (Exception ex) { status.Text = "Couldn't save this reaction: " + ex.Message; }
            };
            Fill();
            // The handle exists by Shown. A window taller than the working area minus 24 px is
            // shrunk and placed 12 px below its top.
            Shown += delegate
            {
                Native.StyleWindow(Handle);
                Rectangle area = Screen.FromControl(this).WorkingArea;
                if (Height > area.Height - 24) { Height = area.Height - 24; Top = area.Top + 12; }
            };
        }

        /// <summary>
        /// One row per rule, built-in first: its name and lines, a mute switch, a preview, and a
        /// remove button for custom rules only.
        /// </summary>
        private void Fill()
        {
            // Disposing a child removes it from rules.Controls, so the loop ends when the table is
            // empty. Clearing the row styles and setting RowCount to 0 keeps new rows from
            // stacking under stale ones.
            rules.SuspendLayout();
            while (rules.Controls.Count > 0) rules.Controls[0].Dispose();
            rules.RowStyles.Clear(); rules.RowCount = 0;
            foreach (ReactionRule item in pair.Reactions.Items)
            {
                // Each iteration's rule is copied to a local, so every handler below acts on its
                // own rule.
                ReactionRule rule = item;
                int row = rules.RowCount++;
                rules.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                rules.Controls.Add(new Label { Text = rule.Label + "\nFelix: " + rule.Felix + "\nRavi: " + rule.Ravi, AutoSize = true, Margin = new Padding(0, 6, 6, 6) }, 0, row);
                // The switch starts checked when the rule's Id appears in MutedApps.
                CheckBox mute = new CheckBox { Text = "Mute", AutoSize = true, Checked = Array.IndexOf(pair.Settings.MutedApps, rule.Id) >= 0, Anchor = AnchorStyles.Left };
                mute.CheckedChanged += delegate { Mute(pair.Settings, rule.Id, mute.Checked); pair.Save(); };
                rules.Controls.Add(mute, 1, row);
                OverviewButton preview = new OverviewButton { Text = "Preview", Width = 96, Height = 36, Anchor = AnchorStyles.Left };
                // A preview plays the reaction, sets PreviewStarted for the opener and closes the
                // dialog.
                preview.Click += delegate { pair.PlayReaction(rule, true); PreviewStarted = true; Close(); };
                rules.Controls.Add(preview, 2, row);
                // Only ids with the custom- prefix get a remove button, so their rows have three
                // cells and built-in rows have four columns with the last one empty.
                if (!rule.Id.StartsWith("custom-")) continue;
                OverviewButton remove = new OverviewButton { Text = "Remove", Width = 96, Height = 36, Anchor = AnchorStyles.Left };
                remove.Click += delegate
                {
                    try { Remove(pair.Reactions, pair.Settings, rule); pair.Save(); status.Text = "Removed " + rule.Label + "."; }
                    catch (Exception ex) { status.Text = "Couldn't remove this reaction: " + ex.Message; }
                    // Deferred: the clicked button is disposed by Fill.
                    BeginInvoke(new Action(Fill));
                };
                rules.Controls.Add(remove, 3, row);
            }
            rules.ResumeLayout();
            // On the constructor's call the handle does not exist yet, so the new rows are only
            // themed on later refills.
            if (IsHandleCreated) SoftTheme.Apply(rules);
        }

        /// <summary>
        /// Returns why the reaction can't be added, or null once it is saved.
        /// </summary>
        internal static string Add(ReactionBook book, string program, string felix, string ravi)
        {
            // Rejected when ReactionBook.Valid fails or the program name normalizes to an empty
            // string. The book is untouched in that case.
            if (!ReactionBook.Valid(program, felix, ravi) || ReactionBook.Normalize(program) == "")
                return "Enter a program name without \\ / : or commas, and a line of 1 to 40 characters for each of them.";
            book.Add(program, felix, ravi);
            return null;
        }

        internal static void Mute(PairSettings settings, string id, bool muted)
        {
            // A null MutedApps counts as empty. RemoveAll drops every copy of the id, and at most
            // one is added back. Muting twice leaves one entry, and unmuting removes duplicates.
            List<string> list = new List<string>(settings.MutedApps ?? new string[0]);
            list.RemoveAll(value => value == id);
            if (muted) list.Add(id);
            settings.MutedApps = list.ToArray();
        }

        /// <summary>
        /// Built-in rules stay. A removed custom rule is also unmuted, so adding the program again
        /// starts unmuted.
        /// </summary>
        internal static bool Remove(ReactionBook book, PairSettings settings, ReactionRule rule)
        {
            // Returns false for built-in rules and changes nothing. For custom rules the rule
            // leaves the book and is unmuted. Saving is left to the caller.
            if (!rule.Id.StartsWith("custom-")) return false;
            book.Remove(rule);
            Mute(settings, rule.Id, false);
            return true;
        }
    }
}
