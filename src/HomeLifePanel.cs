/*
 * Shows a dialog that either lists the five home memories or plays the fifteen-page cushion
 * episode, depending on the story flag. Both modes read state only through
 * pair.Economy.Snapshot(). The journal re-reads it on each Ask click. Story mode sends each button
 * press to AdvanceStory, then rebuilds the page from a fresh snapshot. StoryCast is the drawing
 * surface in the story view: RefreshStory sets its State, Actor and Face, and it paints both
 * characters from cached atlas bitmaps.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZalveRia {

internal sealed class HomeLifePanel : Form {
    private readonly PairContext pair;
    private readonly bool episode;
    private readonly FlowLayoutPanel body;
    /// <summary>
    /// Only BuildStory creates these four controls, so they stay null in journal mode, and the
    /// SizeChanged comparison with choices never matches there.
    /// </summary>
    private StoryCast cast;
    private SpeechLabel speech;
    private Label progress;
    private FlowLayoutPanel choices;

    internal HomeLifePanel(PairContext p, bool story) {
        pair = p;
        episode = story;
        Text = story ? "Episode 1 · The Last Cushion" : "Their little memories";
        Font = new Font("Tahoma", 11F);
        ClientSize = new Size(640, 670);
        MinimumSize = new Size(460, 430);
        TopMost = true;
        StartPosition = FormStartPosition.CenterParent;
        ShowIcon = false;
        body = new FlowLayoutPanel {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(18),
            BackColor = SoftTheme.Paper
        };
        Controls.Add(body);
        // StartStory runs before BuildStory so that the snapshot RefreshStory takes at the end of
        // BuildStory already reflects the started episode.
        if (story) {
            pair.Economy.StartStory();
            BuildStory();
        } else BuildJournal();
        // Runs once the window handle exists. A form taller than the working area less 20 pixels
        // is shrunk to that height and placed 10 pixels below the top, and body's AutoScroll
        // reaches the rest.
        Shown += delegate {
            Native.StyleWindow(Handle);
            Rectangle work = Screen.FromControl(this).WorkingArea;
            if (Height > work.Height - 20) {
                Height = work.Height - 20;
                Top = work.Top + 10;
            }
        };
        // Each child of body gets the panel width less 58 pixels, at least 280. Buttons inside
        // choices get 12 less, at least 268, matching Button. Example: client width 600 gives
        // children 542 and choice buttons 530.
        body.SizeChanged += delegate {
            foreach (Control c in body.Controls) {
                c.Width = Math.Max(280, body.ClientSize.Width - 58);
                if (c == choices) {
                    foreach (Control b in choices.Controls) b.Width = Math.Max(268, c.Width - 12);
                }
            }
        };
    }

    /// <summary>
    /// Always appends to body, so the order of Words and Button calls is the on-screen order;
    /// callers keep the returned label to restyle or update it, as with progress.
    /// </summary>
    private Label Words(string text, int height) {
        var l = new Label {
            Text = text,
            Width = 570,
            Height = height,
            ForeColor = SoftTheme.Ink,
            Margin = new Padding(3, 7, 3, 7)
        };
        body.Controls.Add(l);
        return l;
    }

    /// <summary>
    /// Width comes from the parent's current client width, so the button fits before the next
    /// SizeChanged pass.
    /// </summary>
    private Button Button(string text, Action action, Control parent) {
        var b = new OverviewButton {
            Text = text,
            Width = Math.Max(268, parent.ClientSize.Width - 12),
            Height = 46,
            Margin = new Padding(3, 5, 3, 5)
        };
        parent.Controls.Add(b);
        b.Click += delegate { action(); };
        return b;
    }

    private void BuildJournal() {
        var title = Words("Memories they keep", 34);
        title.Font = new Font("Tahoma", 17F, FontStyle.Bold);
        Words("First moments stay here. They can remember them during idle chatter, with either character speaking.", 64);
        LifeState life = pair.Economy.Snapshot().Life;
        for (int i = 0; i < 5; i++) {
            Words(HomeLifeRules.MemoryNames[i], 28).Font = new Font("Tahoma", 11F, FontStyle.Bold);
            Words(HomeLifeRules.Journal(life, i), i == 4 ? 110 : 48);
            // Only memories whose bit is set in KeptMemories get a speech line and the two ask
            // buttons; unkept ones show just the Journal placeholder.
            if ((life.KeptMemories & (1 << i)) != 0) {
                SpeechLabel line = new SpeechLabel { Width = 570, Height = 100, Font = new Font("Tahoma", 11F), Text = "Ask either of them about this memory." };
                body.Controls.Add(line);
                // Copies the loop index so each pair of handlers keeps its own memory; capturing i
                // directly would leave every handler seeing 5.
                int memory = i;
                // Each click takes a new snapshot; actor 0 gives Felix's line and 1 gives Ravi's.
                Button("Ask Felix about this", delegate { line.Text = "Felix: " + HomeLifeRules.RecallText(pair.Economy.Snapshot().Life, memory, 0); }, body);
                Button("Ask Ravi about this", delegate { line.Text = "Ravi: " + HomeLifeRules.RecallText(pair.Economy.Snapshot().Life, memory, 1); }, body);
            }
        }
        Words("Keep memories by rearranging furniture, finishing cookies, saving a seat, sharing a blanket and finishing Episode 1. No currency is spent here.", 80);
        Button("Done", Close, body);
    }

    private void BuildStory() {
        Words("The Last Cushion", 36).Font = new Font("Tahoma", 18F, FontStyle.Bold);
        progress = Words("", 29);
        cast = new StoryCast(pair) { Width = 570, Height = 170 };
        body.Controls.Add(cast);
        speech = new SpeechLabel { Width = 570, Height = 160, Font = new Font("Tahoma", 12F), Margin = new Padding(3, 8, 3, 8) };
        body.Controls.Add(speech);
        choices = new FlowLayoutPanel { Width = 570, Height = 190, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true };
        body.Controls.Add(choices);
        Words("Each page saves automatically. Close to pause; reopen to continue. This story gives a keepsake, not currency.", 65);
        Button("Close + keep my place", Close, body);
        RefreshStory();
    }

    private void RefreshStory() {
        LifeState life = pair.Economy.Snapshot().Life;
        while (choices.Controls.Count > 0) choices.Controls[0].Dispose();
        cast.State = pair.Economy.Snapshot();
        // A negative StoryNode means no episode is in progress, so the finished view is shown
        // instead of calling Page, which would throw. Example: StoryRuns 1 reads "1 completed
        // playthrough", 2 reads "2 completed playthroughs".
        if (life.StoryNode < 0) {
            progress.Text = "Memory kept · " + life.StoryRuns + " completed playthrough" + (life.StoryRuns == 1L ? "" : "s");
            speech.Text = "The little star cushion is theirs now. Your first choices stay in their memories.";
            cast.Actor = -1; cast.Face = 1;
            Button("Replay · let the other one begin", delegate {
                // If the restart is refused, a message is shown and the finished view stays.
                try { pair.Economy.StartStory(); RefreshStory(); }
                catch (Exception e) { MessageBox.Show(this, e.Message, "Story"); }
            }, choices);
            Button("Done", Close, choices);
            return;
        }
        StoryPage page = HomeLifeRules.Page(life);
        // Nodes 0 to 14 are shown as pages 1 to 15.
        progress.Text = "Page " + (life.StoryNode + 1) + " of 15 · " + (life.StoryRuns == 0L ? "first visit" : "replay; first memory stays");
        // Actors 0 and 1 get a speaker prefix; 2 marks narration.
        speech.Text = (page.Actor < 2 ? (page.Actor == 0 ? "Felix: " : "Ravi: ") : "") + page.Text;
        cast.Actor = page.Actor; cast.Face = page.Face;
        // The node this page was built for is captured so AdvanceStory can reject a click from a
        // page that is no longer current.
        int expected = life.StoryNode;
        // Pages without choices advance with choice -1; node 14 is the final page, whose button
        // keeps the memory.
        if (page.Choices.Length == 0) Button(expected == 14 ? "Keep this memory" : "Continue", delegate { Advance(expected, -1); }, choices);
        else for (int i = 0; i < page.Choices.Length; i++) {
            int choice = i;
            Button(page.Choices[i], delegate { Advance(expected, choice); }, choices);
        }
        cast.Invalidate();
    }

    private void Advance(int expected, int choice) {
        // RefreshStory runs only after a successful save, so on failure the same page and buttons
        // remain.
        try { pair.Economy.AdvanceStory(expected, choice); RefreshStory(); }
        catch (Exception e) { MessageBox.Show(this, e.Message, "Couldn't save this page"); }
    }
}

internal sealed class StoryCast : Control {
    private readonly PairContext pair;
    internal EconomyState State;
    internal int Actor = -1;
    internal int Face;
    /// <summary>
    /// Atlas bitmaps keyed by file path, loaded on first use and owned by this control until
    /// Dispose.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, Bitmap> images = new System.Collections.Generic.Dictionary<string, Bitmap>();

    internal StoryCast(PairContext p) {
        pair = p;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        AccessibleName = "Felix and Ravi in the story";
    }

    private Bitmap Load(string path) {
        Bitmap b;
        if (!images.TryGetValue(path, out b)) { b = new Bitmap(path); images.Add(path, b); }
        return b;
    }

    protected override void OnPaint(PaintEventArgs e) {
        // Nothing is drawn until RefreshStory supplies a snapshot.
        if (State == null) return;
        Graphics g = e.Graphics;
        g.Clear(SoftTheme.Surface);
        PixelArt.Configure(g);
        // Each figure is a square of side size with a 38-pixel gap between them, centred
        // horizontally. Example: Width 570 and Height 170 give size 155 and firstX (570 - 310 -
        // 38) / 2 = 111, so Ravi starts at 304.
        float size = Math.Min(155F, Height - 14F);
        float firstX = (Width - size * 2F - 38F) / 2F;
        for (int i = 0; i < 2; i++) {
            string who = i == 0 ? "felix" : "ravi";
            string outfit = i == 0 ? State.FelixOutfit : State.RaviOutfit;
            string accessory = i == 0 ? State.FelixAccessory : State.RaviAccessory;
            int costume = i == 0 ? State.Life.FelixCostume : State.Life.RaviCostume;
            // Saving and restoring keeps the first figure's transform from carrying into the
            // second.
            GraphicsState st = g.Save();
            g.TranslateTransform(firstX + i * (size + 38F), 4F);
            // Ravi is mirrored by shifting right by size and then flipping x, so he still draws
            // into the same 0..size box.
            if (i == 1) { g.TranslateTransform(size, 0F); g.ScaleTransform(-1F, 1F); }
            RectangleF dst = new RectangleF(0F, 0F, size, size);
            // Every layer takes the third row of 256-pixel cells from its atlas.
            Rectangle body = new Rectangle(0, 2 * 256, 256, 256);
            g.DrawImage(Load(Wardrobe.Atlas(who, outfit)), dst, body, GraphicsUnit.Pixel);
            // Layers go outfit, face, costume, accessory. Only the current actor gets Face; with
            // Actor -1 both use face 0.
            ExpressionArt.Draw(g, who, Actor == i ? Face : 0, 2, 0, dst);
            if (costume > 0) g.DrawImage(Load(Wardrobe.CostumeAtlas(who, costume)), dst, body, GraphicsUnit.Pixel);
            if (accessory != "none") g.DrawImage(Load(Wardrobe.AccessoryAtlas(who, accessory)), dst, body, GraphicsUnit.Pixel);
            g.Restore(st);
        }
    }

    protected override void Dispose(bool disposing) {
        // The cached bitmaps are freed together with the control.
        if (disposing) foreach (Bitmap b in images.Values) b.Dispose();
        base.Dispose(disposing);
    }
}
}
