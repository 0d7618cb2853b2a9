/*
 * Builds a window for one of two views, chosen by the story flag. One view is a quest page listing
 * clues, quest rewards and decorations; the other is a paged story with a character view, speech
 * text and choice buttons. Every action calls pair.Economy and then rebuilds the view from a fresh
 * Snapshot, so the text always follows the saved state rather than local copies. All labels and
 * buttons stack in one scrolling top-down panel, and Fit keeps their widths matched to it as it
 * resizes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalveRia {

/// <summary>
/// Candlelit Secrets: the quest page (clues, quests, decor) or the story "The Door That Waited",
/// chosen at construction. Every step goes through EconomyStore, which saves it.
/// </summary>
internal sealed class NightPanel : Form {
    private readonly PairContext pair;
    private readonly FlowLayoutPanel body;
    private StoryCast cast;
    private SpeechLabel speech;
    private Label progress, wallet;
    private FlowLayoutPanel choices;
    /// <summary>
    /// One entry per clue, quest and decoration, indexed by the same bit position as the matching
    /// LifeState mask.
    /// </summary>
    private readonly Label[] clues = new Label[3], quests = new Label[3], decor = new Label[3];
    private readonly Button[] claim = new Button[3], buy = new Button[3];
    /// <summary>
    /// Decoration prices as last displayed; a purchase sends them back so that a price changed
    /// since the page was drawn is refused.
    /// </summary>
    private readonly int[] shown = new int[3];

    internal NightPanel(PairContext p, bool story) {
        pair = p;
        Text = story ? "Halloween story · The Door That Waited" : "Candlelit Secrets";
        Font = new Font("Tahoma", 11F);
        ClientSize = new Size(640, 700);
        MinimumSize = new Size(460, 430);
        TopMost = true;
        StartPosition = FormStartPosition.CenterParent;
        ShowIcon = false;
        body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, Padding = new Padding(18), BackColor = SoftTheme.Paper };
        Controls.Add(body);
        // The story view asks the economy to start or resume a run before building, so the page it
        // reads is set.
        if (story) { pair.Economy.StartNightStory(); BuildStory(); } else BuildQuests();
        Shown += delegate {
            Native.StyleWindow(Handle);
            Rectangle work = Screen.FromControl(this).WorkingArea;
            // A window taller than the screen's working area is shrunk to leave 10 pixels above
            // and below; the panel scrolls for the rest.
            if (Height > work.Height - 20) { Height = work.Height - 20; Top = work.Top + 10; }
        };
        body.SizeChanged += delegate { Fit(); };
        Fit();
    }

    private void Fit() {
        foreach (Control c in body.Controls) {
            // Children fill the panel minus 58 pixels for padding and scrollbar, at least 280;
            // choice buttons sit 12 pixels narrower inside their own panel. A 640-wide panel gives
            // 582 and 570.
            c.Width = Math.Max(280, body.ClientSize.Width - 58);
            if (c == choices) foreach (Control b in choices.Controls) b.Width = Math.Max(268, c.Width - 12);
        }
    }

    private Label Words(string text, int height) {
        var l = new Label { Text = text, Width = 570, Height = height, ForeColor = SoftTheme.Ink, Margin = new Padding(3, 7, 3, 7) };
        body.Controls.Add(l);
        return l;
    }

    private Button Button(string text, Action action, Control parent) {
        // The 58 and 70 margins match Fit, so a new button already has the width Fit would give
        // it.
        var b = new OverviewButton { Text = text, Width = Math.Max(268, body.ClientSize.Width - (parent == body ? 58 : 70)), Height = 46, Margin = new Padding(3, 5, 3, 5) };
        parent.Controls.Add(b);
        b.Click += delegate { action(); };
        return b;
    }

    /// <summary>
    /// Runs one step through the economy, then redraws the quest page; a refusal is shown as is.
    /// </summary>
    private void Step(Func<string> action) {
        // The refresh comes before the message so the page behind the box is already updated, and
        // a null result means nothing is announced. A thrown refusal is shown by its message, and
        // the page is still refreshed.
        try { string done = action(); RefreshQuests(); if (done != null) MessageBox.Show(this, done, "Candlelit Secrets"); }
        catch (Exception e) { MessageBox.Show(this, e.Message, "Candlelit Secrets"); RefreshQuests(); }
    }

    private void BuildQuests() {
        Words("Candlelit Secrets", 36).Font = new Font("Tahoma", 17F, FontStyle.Bold);
        wallet = Words("", 30);
        wallet.Font = new Font("Tahoma", 13F, FontStyle.Bold);
        Words("Clues · in their room, inspect the window seal, read the shelf note and check the loose tile. Each clue gives " + NightRules.ClueReward + " Candy once.", 52);
        for (int i = 0; i < 3; i++) clues[i] = Words("", 26);
        Words("Quests", 30).Font = new Font("Tahoma", 13F, FontStyle.Bold);
        for (int i = 0; i < 3; i++) {
            // Copies the loop index so each handler keeps its own quest instead of the loop's
            // final value.
            int id = i;
            quests[i] = Words("", 28);
            claim[i] = Button("", delegate { Step(delegate { return "Quest complete: +" + pair.Economy.ClaimNightQuest(id) + " Candy."; }); }, body);
        }
        Words("Decorations", 30).Font = new Font("Tahoma", 13F, FontStyle.Bold);
        for (int i = 0; i < 3; i++) {
            int id = i;
            decor[i] = Words("", 28);
            buy[i] = Button("", delegate {
                Step(delegate {
                    // Ownership is read from a fresh snapshot at click time. An unowned decoration
                    // is bought at the displayed price; an owned one switches between placed and
                    // not placed, with no message.
                    if ((pair.Economy.Snapshot().Life.NightDecorOwned & (1 << id)) == 0) { pair.Economy.BuyNightDecor(id, shown[id]); return NightRules.DecorNames[id] + " unlocked. Place it in their room when you like."; }
                    pair.Economy.ToggleNightDecor(id); return null;
                });
            }, body);
        }
        Words("Placed decorations appear in their room while the Halloween theme is on.", 48);
        Button("Done", Close, body);
        RefreshQuests();
    }

    private void RefreshQuests() {
        LifeState s = pair.Economy.Snapshot().Life;
        wallet.Text = s.Candy.ToString("N0") + " Candy";
        for (int i = 0; i < 3; i++) {
            clues[i].Text = ((s.NightClues & (1 << i)) != 0 ? "Found · " : "Not found yet · ") + NightRules.ClueNames[i];
            // A quest is claimed, finished but unclaimed, or still in progress. Claim stays
            // enabled until the reward is claimed, so claiming an unfinished quest shows the
            // refusal.
            bool claimed = (s.NightQuests & (1 << i)) != 0, done = NightRules.QuestDone(s, i);
            quests[i].Text = NightRules.QuestNames[i] + " · " + (claimed ? "claimed" : done ? "finished" : "in progress");
            claim[i].Text = claimed ? "Reward claimed" : "Claim +" + NightRules.QuestRewards[i] + " Candy";
            claim[i].Enabled = !claimed;
            bool owned = (s.NightDecorOwned & (1 << i)) != 0, placed = (s.NightDecorPlaced & (1 << i)) != 0, available = (s.NightDecorAvailable & (1 << i)) != 0;
            shown[i] = s.NightDecorPrices[i];
            decor[i].Text = NightRules.DecorNames[i] + " · " + (owned ? (placed ? "placed in their room" : "owned") : available ? shown[i] + " Candy" : "currently unavailable");
            buy[i].Text = owned ? (placed ? "Take it away" : "Place in their room") : available ? "Buy · " + shown[i] + " Candy" : "Unavailable";
            // Owned decorations keep an enabled button so they can be placed or taken away even
            // when no longer on sale.
            buy[i].Enabled = owned || available;
        }
    }

    private void BuildStory() {
        Words("The Door That Waited", 36).Font = new Font("Tahoma", 18F, FontStyle.Bold);
        progress = Words("", 29);
        cast = new StoryCast(pair) { Width = 570, Height = 170 };
        body.Controls.Add(cast);
        speech = new SpeechLabel { Width = 570, Height = 160, Font = new Font("Tahoma", 12F), Margin = new Padding(3, 8, 3, 8) };
        body.Controls.Add(speech);
        choices = new FlowLayoutPanel { Width = 570, Height = 190, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true };
        body.Controls.Add(choices);
        Words("Each page saves automatically. Close to pause; reopen to continue. The story leaves a letter in their room; its quest pays Candy once.", 65);
        Button("Close + keep my place", Close, body);
        RefreshStory();
    }

    private void RefreshStory() {
        LifeState life = pair.Economy.Snapshot().Life;
        while (choices.Controls.Count > 0) choices.Controls[0].Dispose();
        cast.State = pair.Economy.Snapshot();
        // A negative page means the run has ended: the view summarises the first finished
        // playthrough and offers a replay.
        if (life.NightNode < 0) {
            progress.Text = "Letter kept · " + life.NightRuns + " completed playthrough" + (life.NightRuns == 1L ? "" : "s");
            speech.Text = "The letter rests on the shelf in their room. First visit, " + life.NightDay + ": " +
                (life.NightFirstChoice == 0 ? "Felix" : "Ravi") + " carried the candle, and they left " +
                (life.NightFirstGift == 0 ? "a gold-wrapped candy." : "their little candle, still lit.");
            cast.Actor = -1; cast.Face = 1;
            Button("Replay · let the other one begin", delegate {
                try { pair.Economy.StartNightStory(); RefreshStory(); }
                catch (Exception e) { MessageBox.Show(this, e.Message, "Story"); }
            }, choices);
            Button("Done", Close, choices);
            cast.Invalidate();
            return;
        }
        StoryPage page = NightRules.Page(life);
        progress.Text = "Page " + (life.NightNode + 1) + " of " + (NightRules.LastPage + 1) + " · " + (life.NightRuns == 0L ? "first visit" : "replay; first letter stays");
        speech.Text = (page.Actor < 2 ? (page.Actor == 0 ? "Felix: " : "Ravi: ") : "") + page.Text;
        cast.Actor = page.Actor; cast.Face = page.Face;
        // The page number is captured when the buttons are made; if the saved page moves on
        // meanwhile, the economy refuses the stale click.
        int expected = life.NightNode;
        // Pages without choices advance with -1, and the last page's button keeps the letter.
        if (page.Choices.Length == 0) Button(expected == NightRules.LastPage ? "Keep the letter" : "Continue", delegate { Advance(expected, -1); }, choices);
        else for (int i = 0; i < page.Choices.Length; i++) {
            int choice = i;
            Button(page.Choices[i], delegate { Advance(expected, choice); }, choices);
        }
        cast.Invalidate();
    }

    private void Advance(int expected, int choice) {
        // On failure the page is not redrawn, so the same buttons stay for another try.
        try { pair.Economy.AdvanceNightStory(expected, choice); RefreshStory(); }
        catch (Exception e) { MessageBox.Show(this, e.Message, "Couldn't save this page"); }
    }
}
}
