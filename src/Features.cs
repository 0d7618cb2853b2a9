/*
 * Holds the theme palette and two settings dialogs. SoftTheme derives every color from two static
 * switches, Halloween and Dark. Its Apply walks a control tree, recoloring forms, panels, text and
 * inputs, and flattens buttons with a frame painter attached once per button. ComfortPanel edits
 * each companion's size and pin plus two animation switches, writes them through
 * pair.Economy.SetComfort, then has the pair apply them. SaveTransferPanel exports the economy
 * snapshot as a .frsave file and imports either a file or the pre-import backup, confirming first
 * and asking for the owner PIN when one is configured.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ZalveRia {
    internal static class SoftTheme
    {
        /// <summary>
        /// Every color getter reads these switches, so existing controls keep their old colors
        /// until Apply runs on them again.
        /// </summary>
        internal static bool Halloween;
        internal static bool Dark;
        /// <summary>
        /// Buttons that already carry the frame Paint handler, so repeated Apply calls do not stack
        /// handlers; each button removes itself when disposed.
        /// </summary>
        private static readonly HashSet<Button> styledButtons = new HashSet<Button>();

        /// <summary>
        /// Parses on every property read, so each getter returns a new Color value.
        /// </summary>
        private static Color Hex(string value)
        {
            return ColorTranslator.FromHtml(value);
        }

        internal static Color Paper
        {
            // Halloween wins over Dark in every getter here, and Title, TitleEnd and HeaderText
            // ignore Dark.
            get { return Hex(Halloween ? (Dark ? "#111016" : "#20181E") : (Dark ? "#20252E" : "#C0C0C0")); }
        }

        internal static Color Surface
        {
            get { return Hex(Halloween ? (Dark ? "#21191F" : "#2B2026") : (Dark ? "#2C323D" : "#C0C0C0")); }
        }

        internal static Color Input
        {
            get { return Hex(Halloween ? "#100E13" : Dark ? "#151B25" : "#FFFFFF"); }
        }

        internal static Color Ink
        {
            get { return Hex(Halloween ? "#F4E7CB" : Dark ? "#F4F4F4" : "#111111"); }
        }

        internal static Color Muted
        {
            get { return Hex(Halloween ? "#C9B697" : Dark ? "#C0C7D2" : "#3F4248"); }
        }

        internal static Color Tint
        {
            get { return Hex(Halloween ? "#45232D" : Dark ? "#333E51" : "#D0D7E0"); }
        }

        internal static Color Accent
        {
            get { return Hex(Halloween ? "#E8C278" : Dark ? "#AAC9FF" : "#000080"); }
        }

        internal static Color Title
        {
            get { return Hex(Halloween ? "#681F2C" : "#000080"); }
        }

        internal static Color TitleEnd
        {
            get { return Hex(Halloween ? "#9E3041" : "#2459B0"); }
        }

        internal static Color HeaderText
        {
            get { return Halloween ? Hex("#F5D889") : Color.White; }
        }

        internal static Color Highlight
        {
            get { return Hex(Halloween ? "#B58C4F" : Dark ? "#7B8494" : "#FFFFFF"); }
        }

        internal static Color LightEdge
        {
            get { return Hex(Halloween ? "#725238" : Dark ? "#505B6F" : "#DFDFDF"); }
        }

        internal static Color Shadow
        {
            get { return Hex(Halloween ? "#0C0B0F" : Dark ? "#11151C" : "#808080"); }
        }

        internal static Color Deep
        {
            get { return Hex(Halloween ? "#050408" : Dark ? "#05070B" : "#202020"); }
        }

        internal static Color Line
        {
            get { return Shadow; }
        }

        internal static Color OnAccent
        {
            get { return Hex(Halloween ? "#171117" : Dark ? "#14263D" : "#FFFFFF"); }
        }

        internal static void Apply(Control c)
        {
            if (c is Form)
            {
                c.BackColor = Paper;
            }
            // Overview cards, classic title bars and panels set to Transparent keep their own
            // background.
            if (c is Panel && !(c is OverviewCard) && !(c is ClassicTitle) && c.BackColor != Color.Transparent)
            {
                c.BackColor = Paper;
            }
            if (c is TabPage)
            {
                c.BackColor = Paper;
            }
            if (c is PictureBox)
            {
                c.BackColor = Color.Transparent;
            }
            if (c is Label || c is CheckBox || c is RadioButton)
            {
                // Labels on the title color or inside a ClassicTitle get HeaderText. Color
                // equality also compares known-color names, so Color.Navy does not match
                // Hex("#000080") here.
                if (c.BackColor == Title || c.Parent is ClassicTitle)
                {
                    c.ForeColor = HeaderText;
                }
                else if (c.ForeColor != Muted && c.ForeColor != Accent)
                {
                    c.ForeColor = Ink;
                }
            }
            if (c is TextBoxBase || c is ListBox || c is ComboBox || c is NumericUpDown)
            {
                c.BackColor = Input;
                c.ForeColor = Ink;
            }
            Button button = c as Button;
            // OverviewButton instances are skipped and draw themselves.
            if (button != null && !(button is OverviewButton))
            {
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderSize = 0;
                button.UseVisualStyleBackColor = false;
                button.BackColor = Surface;
                button.ForeColor = Ink;
                button.Cursor = Cursors.Hand;
                // HashSet.Add returns false for a button that is already styled, so each button
                // gets exactly one Paint handler.
                if (styledButtons.Add(button))
                {
                    button.Paint += (sender, e) =>
                    {
                        Button painted = (Button)sender;
                        // The frame draws pressed only while this button holds the mouse capture
                        // and the left button is down.
                        ClassicUI.Frame(e.Graphics, painted.ClientRectangle, painted.Capture && Control.MouseButtons == MouseButtons.Left, false);
                    };
                    button.Disposed += (sender, e) => styledButtons.Remove(button);
                }
            }
            // Recurses into every descendant, so one call on a form restyles the whole tree.
            foreach (Control child in c.Controls)
            {
                Apply(child);
            }
        }
    }

    internal sealed class ComfortPanel : Form
    {
        internal ComfortPanel(PairContext pair)
        {
            Text = "How they keep you company · 2.1.0";
            Font = new Font("Tahoma", 10f);
            ClientSize = new Size(560, 650);
            MinimumSize = new Size(440, 430);
            StartPosition = FormStartPosition.CenterParent;
            ShowIcon = false;
            TopMost = true;

            FlowLayoutPanel body = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(24)
            };
            Controls.Add(body);

            // Each note is a fixed-size 480-pixel label whose height the caller chooses.
            Action<string, int> addNote = (value, height) =>
                body.Controls.Add(new Label { Text = value, Width = 480, Height = height, Margin = new Padding(0, 9, 0, 5) });

            addNote("A little company, your way.", 35);
            addNote("Size each companion separately. Stay near a spot lets them visit each other, then return home. Dragging a pinned companion moves its spot.", 65);

            // The controls start from a snapshot taken when the dialog opens; the save handler
            // takes a fresh snapshot for the pins.
            LifeState life = pair.Economy.Snapshot().Life;
            TrackBar[] sizes = new TrackBar[2];
            CheckBox[] pins = new CheckBox[2];
            Label[] labels = new Label[2];
            for (int i = 0; i < 2; i++)
            {
                // id copies the loop variable, because a for loop shares one variable, so each
                // ValueChanged lambda updates its own label.
                int id = i;
                string name = i == 0 ? "Felix" : "Ravi";
                int size = i == 0 ? life.FelixSize : life.RaviSize;
                labels[i] = new Label { Text = name + " · " + size + "%", Width = 480, Height = 28 };
                body.Controls.Add(labels[i]);
                // Setting Value outside 60–140 throws ArgumentOutOfRangeException while the dialog
                // is being built.
                sizes[i] = new TrackBar
                {
                    Minimum = 60,
                    Maximum = 140,
                    Value = size,
                    Width = 480,
                    Height = 42,
                    TickFrequency = 20,
                    SmallChange = 5,
                    LargeChange = 10
                };
                body.Controls.Add(sizes[i]);
                sizes[i].ValueChanged += (sender, e) =>
                    labels[id].Text = (id == 0 ? "Felix" : "Ravi") + " · " + sizes[id].Value + "%";
                pins[i] = new CheckBox
                {
                    Text = "Keep " + name + " near this spot",
                    Checked = i == 0 ? life.PinFelix : life.PinRavi,
                    Width = 480,
                    Height = 36
                };
                body.Controls.Add(pins[i]);
            }

            CheckBox quiet = new CheckBox { Text = "Quieter animations · fewer movements and effects", Checked = life.QuietAnimations, Width = 480, Height = 42 };
            CheckBox routines = new CheckBox { Text = "Little routines · blankets, collars, and saved seats", Checked = life.Routines, Width = 480, Height = 42 };
            body.Controls.Add(quiet);
            body.Controls.Add(routines);
            addNote("Automatic routines also follow Meet automatically. You can always choose room actions yourself.", 48);

            OverviewButton save = new OverviewButton { Text = "Save their comfort settings", Filled = true, Width = 480, Height = 48 };
            body.Controls.Add(save);
            save.Click += (sender, e) =>
            {
                try
                {
                    // AnchorFor gives X at index 0 and Y at index 1, taken at the moment Save is
                    // clicked.
                    int[] felixAnchor = pair.AnchorFor(pair.Felix);
                    int[] raviAnchor = pair.AnchorFor(pair.Ravi);
                    LifeState current = pair.Economy.Snapshot().Life;
                    // A companion that was pinned and stays checked keeps its stored anchor; a
                    // newly pinned one, or an unpinned one, takes its current spot. With PinFelix
                    // stored true and the box still checked, FelixAnchorX/Y are kept; with the box
                    // newly checked, felixAnchor[0] and [1] are used.
                    bool keepFelix = current.PinFelix && pins[0].Checked;
                    bool keepRavi = current.PinRavi && pins[1].Checked;
                    pair.Economy.SetComfort(
                        sizes[0].Value, sizes[1].Value,
                        quiet.Checked, routines.Checked,
                        pins[0].Checked, pins[1].Checked,
                        keepFelix ? current.FelixAnchorX : felixAnchor[0],
                        keepFelix ? current.FelixAnchorY : felixAnchor[1],
                        keepRavi ? current.RaviAnchorX : raviAnchor[0],
                        keepRavi ? current.RaviAnchorY : raviAnchor[1]);
                    // Runs only after SetComfort succeeds; any exception keeps the dialog open and
                    // shows its message.
                    pair.ApplyLivingControls();
                    Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "Comfort settings");
                }
            };

            // Runs once the handle exists. A dialog taller than the working area minus 24 pixels
            // is shrunk: a 700-pixel area gives a height of 676 with Top at area.Top + 12.
            Shown += (sender, e) =>
            {
                Native.StyleWindow(Handle);
                Rectangle area = Screen.FromControl(this).WorkingArea;
                if (Height > area.Height - 24)
                {
                    Height = area.Height - 24;
                    Top = area.Top + 12;
                }
            };
        }
    }

    internal static class SaveTransferPanel
    {
        internal static void Show(Form owner, PairContext pair)
        {
            // The using block disposes the form once ShowDialog returns.
            using (Form form = new Form
            {
                Text = "Move / back up progress",
                Font = new Font("Tahoma", 10f),
                ClientSize = new Size(550, 410),
                StartPosition = FormStartPosition.CenterParent,
                ShowIcon = false,
                TopMost = true
            })
            {
                FlowLayoutPanel body = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    Padding = new Padding(24),
                    FlowDirection = FlowDirection.TopDown,
                    WrapContents = false
                };
                form.Controls.Add(body);
                body.Controls.Add(new Label { Text = "Take their little life with you.", Font = new Font("Tahoma", 18f, FontStyle.Bold), Width = 490, Height = 42 });
                body.Controls.Add(new Label
                {
                    Text = "Export a .frsave file, move it to Android or PC, then import it there. Import replaces progress; it does not merge two wallets. A local backup is made first. Permissions, app reactions, and owner PINs stay on each device.",
                    Width = 490,
                    Height = 102
                });

                // Each action's exceptions are shown in a message box instead of leaving the click
                // handler, so file, decode and PIN errors reach the user.
                Action<string, Action> addAction = (label, action) =>
                {
                    OverviewButton button = new OverviewButton { Text = label, Width = 490, Height = 46, Margin = new Padding(0, 6, 0, 2) };
                    body.Controls.Add(button);
                    button.Click += (sender, e) =>
                    {
                        try
                        {
                            action();
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(form, ex.Message, "Move progress");
                        }
                    };
                };

                addAction("Export a save file", () =>
                {
                    using (SaveFileDialog dialog = new SaveFileDialog
                    {
                        Filter = "Felix + Ravi save (*.frsave)|*.frsave",
                        DefaultExt = "frsave",
                        FileName = "Felix-Ravi-save-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".frsave"
                    })
                    {
                        if (dialog.ShowDialog(form) == DialogResult.OK)
                        {
                            // Written as UTF-8 without a byte-order mark, with "Desktop" recorded
                            // as the platform in the encoded save.
                            File.WriteAllText(dialog.FileName, PortableSave.Encode(pair.Economy.Snapshot(), "Desktop"), new UTF8Encoding(false));
                            MessageBox.Show(form, "Save exported. Send the actual .frsave file to your other device.", "Move progress");
                        }
                    }
                });

                // Shared by file import and backup restore: confirm with a summary of the incoming
                // save, then ask for the owner PIN only when one is configured; a null PIN from a
                // cancelled prompt aborts.
                Action<EconomyState> import = next =>
                {
                    if (MessageBox.Show(form,
                            "Replace this device's progress with:\r\n\r\n" + PortableSave.Summary(next) + "\r\n\r\nYour current progress will be backed up first. This is a manual transfer, not automatic sync.",
                            "Import this save?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    {
                        return;
                    }
                    string pin = null;
                    try
                    {
                        if (pair.Economy.Owner.Configured)
                        {
                            pin = OwnerPinPrompt.Ask(form, pair.Economy.Owner, null);
                            if (pin == null)
                            {
                                return;
                            }
                        }
                        // The economy takes the new state first, and the pair reloads from it
                        // afterward.
                        pair.Economy.ImportSave(next, pin);
                        pair.ReloadImportedSave();
                        MessageBox.Show(form, "Progress imported. Their little life is here with you.", "Welcome back");
                    }
                    finally
                    {
                        // Locks the owner state on every exit after the confirmation, whether the
                        // import is cancelled, fails or succeeds.
                        pair.Economy.Owner.Lock();
                    }
                };

                addAction("Import a save from Android or PC", () =>
                {
                    using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Felix + Ravi save (*.frsave)|*.frsave|All files (*.*)|*.*" })
                    {
                        // A failure in ReadFile or Decode throws into the action's handler before
                        // any confirmation appears.
                        if (dialog.ShowDialog(form) == DialogResult.OK)
                        {
                            import(PortableSave.Decode(PortableSave.ReadFile(dialog.FileName)));
                        }
                    }
                });

                addAction("Restore the progress from before the last import", () =>
                {
                    // Without a backup the import path is not entered at all.
                    if (!pair.Economy.HasBackup)
                    {
                        MessageBox.Show(form, "A backup appears after your first import.", "Move progress");
                        return;
                    }
                    import(pair.Economy.ReadBackup());
                });

                // Styling waits for Shown so the form's handle exists.
                form.Shown += (sender, e) => Native.StyleWindow(form.Handle);
                // Modal over owner; the using block disposes the form once it closes.
                form.ShowDialog(owner);
            }
        }
    }
}
