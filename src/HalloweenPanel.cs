/*
 * Shows the Halloween event screen: Candy balance, theme and mood toggles, entry points to the
 * arcade and to the quest and story dialogs, the daily Candy claim, and a costume preview with
 * unlock and wear. Every displayed value comes from pair.Economy.Snapshot(). Every change goes
 * through an Economy call followed by RefreshEvent, which rebuilds labels, button states and the
 * preview from a fresh snapshot. Owner controls sit behind a PIN prompt whose token is passed to
 * ConfigureHalloween, and the owner is locked again when that dialog ends and when this window
 * closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalveRia
{
    internal sealed class HalloweenPanel : Form
    {
        /// <summary>
        /// Shared context whose Economy supplies every value shown here and receives every change
        /// made here.
        /// </summary>
        private readonly PairContext pair;
        private readonly Label wallet, price;
        private readonly PictureBox preview;
        private readonly ComboBox actor, costume, mood;
        private readonly Button buy, daily;
        private readonly CheckBox theme;
        /// <summary>
        /// Price of the selected costume slot as last displayed, written by RefreshEvent and sent
        /// along with a purchase.
        /// </summary>
        private int shownPrice;

        /// <summary>
        /// RefreshEvent writes to daily, preview, price and buy, so all of them must exist before
        /// its first call near the end of this constructor.
        /// </summary>
        internal HalloweenPanel(PairContext context)
        {
            pair = context;
            this.Text = "Candlelit Secrets · 2.1.0";
            this.Font = new Font("Tahoma", 10);
            ClientSize = new Size(630, 780);
            MinimumSize = new Size(500, 500);
            StartPosition = FormStartPosition.CenterParent;
            TopMost = true;
            ShowIcon = false;
            FlowLayoutPanel root = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true,
                FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(22) };
            Controls.Add(root);
            // Children track the panel width minus padding and scrollbar room, and never drop
            // below 280 px.
            root.SizeChanged += (a, b) => { foreach (Control c in root.Controls) c.Width = Math.Max(280, root.ClientSize.Width - 58); };
            Action<string, int> addText = (s, h) => root.Controls.Add(new Label { Text = s, Width = 550, Height = h,
                Margin = new Padding(0, 6, 0, 4) });
            addText("The house has kept a light for you.", 36);
            addText("Black, crimson and candlelight gold. Quiet mysteries, without jump scares. " +
                "Your Halloween theme is still a toggle.", 52);
            wallet = new Label { Width = 550, Height = 35, Font = new Font("Tahoma", 17, FontStyle.Bold) };
            root.Controls.Add(wallet);
            // This snapshot only seeds the initial control values; every later read takes a new
            // snapshot.
            LifeState saved = pair.Economy.Snapshot().Life;
            theme = new CheckBox { Text = "Halloween theme · on / off", Checked = saved.HalloweenEnabled,
                Width = 550, Height = 42 };
            root.Controls.Add(theme);
            addText("Seasonal mood reactions (with the theme on)", 27);
            mood = Choice(FestivalRules.MoodNames, saved.EventMood);
            root.Controls.Add(mood);
            Action save = () =>
            {
                // The economy stores the choice first. Life state and theme are then reapplied
                // from it, and any failure leaves the stored state as the source of truth.
                try { pair.Economy.SetEvent(theme.Checked, mood.SelectedIndex); pair.RefreshLife();
                    SoftTheme.Apply(this); RefreshEvent(); }
                catch (Exception e) { MessageBox.Show(this, e.Message, "Halloween"); }
            };
            // Both handlers are attached after Checked and SelectedIndex were seeded, so building
            // the form does not trigger a save.
            theme.CheckedChanged += (a, b) => save();
            mood.SelectedIndexChanged += (a, b) => save();
            // Minigames can change Candy and rounds finished, which is why the panel refreshes
            // after the arcade returns.
            Button games = Button("Play minigames", () => { pair.OpenArcade(); RefreshEvent(); });
            root.Controls.Add(games);
            root.Controls.Add(Button("Candlelit Secrets · quests, clues + decor", () =>
            {
                // The same dialog opens in quest mode here (false) and in story mode below (true).
                // Both refresh Candy afterwards.
                using (NightPanel panel = new NightPanel(pair, false)) panel.ShowDialog(this);
                RefreshEvent();
            }));
            root.Controls.Add(Button("Halloween story · The Door That Waited", () =>
            {
                using (NightPanel panel = new NightPanel(pair, true)) panel.ShowDialog(this);
                RefreshEvent();
            }));
            // Text and Enabled are left to RefreshEvent, which sets them from whether today's
            // claim is still open.
            daily = Button("", () =>
            {
                try
                {
                    long added = pair.Economy.ClaimCandy();
                    RefreshEvent();
                    // A negative result from ClaimCandy means nothing was added today. It is not
                    // an error.
                    MessageBox.Show(this, added < 0 ? "Already claimed for this local day."
                        : "A little treat: +" + added + " Candy.", "Daily candy");
                }
                catch (Exception e) { MessageBox.Show(this, e.Message, "Candy"); }
            });
            root.Controls.Add(daily);
            preview = new PixelPictureBox { Width = 550, Height = 220, SizeMode = PictureBoxSizeMode.Zoom };
            root.Controls.Add(preview);
            addText("Dress a companion · one unlock covers both", 27);
            // Actor 0 reads FelixCostume and actor 1 reads RaviCostume, so the costume box starts
            // on FelixCostume to match the initial actor.
            actor = Choice(new[] { "Felix", "Ravi" }, 0);
            costume = Choice(FestivalRules.CostumeNames, saved.FelixCostume);
            root.Controls.Add(actor); root.Controls.Add(costume);
            price = new Label { Width = 550, Height = 42 };
            root.Controls.Add(price);
            // The label and Enabled state come from RefreshEvent, based on the owned and available
            // bits of the selected slot.
            buy = Button("", () =>
            {
                // The price the user was shown is passed along, so the economy can compare it with
                // its own current price for that slot.
                try { pair.Economy.WearCostume(actor.SelectedIndex, costume.SelectedIndex, shownPrice);
                    pair.RefreshLife(); RefreshEvent(); }
                catch (Exception e) { MessageBox.Show(this, e.Message, "Costume collection"); }
            });
            root.Controls.Add(buy);
            // Attached only after buy and price exist, because the costume handler it triggers
            // calls RefreshEvent.
            actor.SelectedIndexChanged += (a, b) =>
            {
                LifeState s = pair.Economy.Snapshot().Life;
                // Setting SelectedIndex fires the costume handler, which also calls RefreshEvent.
                // The call below repaints once more even when the index did not change.
                costume.SelectedIndex = actor.SelectedIndex == 0 ? s.FelixCostume : s.RaviCostume;
                RefreshEvent();
            };
            costume.SelectedIndexChanged += (a, b) => RefreshEvent();
            addText("New: Crimson Regent, Candlekeeper and Moth Masquerade. Earn Candy " +
                "through clues, quests and four arcade games. The costume layer sits over your everyday outfit.", 70);
            root.Controls.Add(Button("Candy + costume owner controls · PIN", OpenOwnerControls));
            RefreshEvent();
            // After showing, the window is shrunk to fit the working area with a 10 px margin top
            // and bottom.
            Shown += (a, b) => { Native.StyleWindow(this.Handle);
                System.Drawing.Rectangle area = Screen.FromControl(this).WorkingArea;
                if (Height > area.Height - 20) { Height = area.Height - 20; Top = area.Top + 10; } };
            // Closing the panel always re-locks owner controls, so an unlocked state never
            // outlives this window.
            FormClosed += (a, b) => { if (preview.Image != null) preview.Image.Dispose();
                pair.Economy.Owner.Lock(); };
        }

        /// <summary>
        /// DropDownList blocks typed text, so SelectedIndex always points at one of the given
        /// labels.
        /// </summary>
        private static ComboBox Choice(string[] labels, int selected)
        {
            ComboBox box = new ComboBox { Width = 550, DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(0, 5, 0, 8) };
            // The index must fit the label list, or the assignment throws.
            box.Items.AddRange(labels); box.SelectedIndex = selected;
            return box;
        }

        /// <summary>
        /// The fixed 550 px width is only a starting size; the root SizeChanged handler resizes
        /// every child afterwards.
        /// </summary>
        private static Button Button(string label, Action action)
        {
            OverviewButton b = new OverviewButton { Text = label, Width = 550, Height = 45,
                Margin = new Padding(0, 5, 0, 5) };
            b.Click += (a, c) => action();
            return b;
        }

        /// <summary>
        /// Called at construction and after every change. It assumes a costume is selected and that
        /// EventPrices has an entry for that index, or the lookup throws.
        /// </summary>
        private void RefreshEvent()
        {
            LifeState s = pair.Economy.Snapshot().Life;
            wallet.Text = s.Candy.ToString("N0") + " Candy · " + s.GamesCompleted + " rounds finished";
            // FestivalRules.CanClaim decides from the life state and EconomyStore.Today. When it
            // returns false, the button is disabled and relabelled, so a second claim today is not
            // offered.
            bool claimable = FestivalRules.CanClaim(s, EconomyStore.Today);
            daily.Enabled = claimable;
            daily.Text = claimable ? "Claim daily +" + s.CandyDailyReward + " Candy"
                : "Daily candy claimed";
            int index = costume.SelectedIndex;
            // Prices and both bitmasks are indexed by costume slot. With index 4, ownership is
            // read from bit 1 << 4 = 16.
            shownPrice = s.EventPrices[index];
            bool owned = (s.EventOwned & (1 << index)) != 0;
            bool available = (s.EventAvailable & (1 << index)) != 0;
            price.Text = owned ? "Unlocked for both companions" : available ?
                shownPrice + " Candy · One unlock for both" : "Currently unavailable · Preview only";
            // Owned costumes can always be worn. Unowned ones can only be bought while their
            // available bit is set.
            buy.Enabled = owned || available;
            buy.Text = owned ? "Wear this costume" : available ? "Unlock + wear" : "Unavailable";
            // The new preview is assigned before the old image is disposed, so the box never holds
            // a disposed image.
            Image old = preview.Image;
            // The preview depends on both the selected actor and the costume slot, so changing
            // either box redraws it through this call.
            preview.Image = FestivalArt.Preview(pair.Economy.Snapshot(), actor.SelectedIndex, index);
            if (old != null) old.Dispose();
        }

        /// <summary>
        /// Every exit path goes through the finally block, which locks the owner again and
        /// refreshes the panel from the stored state. This holds whether the dialog saved, was
        /// closed or threw.
        /// </summary>
        private void OpenOwnerControls()
        {
            // A null token means the PIN prompt was cancelled or failed, so no owner dialog opens.
            string token = OwnerPinPrompt.Ask(this, pair.Economy.Owner, null);
            if (token == null) return;
            try
            {
                using (Form f = new Form { Text = "Halloween owner controls", Font = this.Font,
                    ClientSize = new Size(570, 700), StartPosition = FormStartPosition.CenterParent, TopMost = true })
                {
                    FlowLayoutPanel root = new FlowLayoutPanel { Dock = DockStyle.Fill,
                        Padding = new Padding(20), AutoScroll = true, FlowDirection = FlowDirection.TopDown,
                        WrapContents = false };
                    f.Controls.Add(root);
                    LifeState s = pair.Economy.Snapshot().Life;
                    // Adds a caption and a NumericUpDown limited to 0..max. Value is assigned
                    // after Minimum and Maximum, so a stored value outside that range makes the
                    // assignment throw. The finally block still relocks.
                    Func<string, decimal, decimal, NumericUpDown> number = (label, value, max) =>
                    {
                        root.Controls.Add(new Label { Text = label, Width = 490, Height = 29 });
                        NumericUpDown n = new NumericUpDown { Minimum = 0, Maximum = max,
                            Value = value, Width = 490, ThousandsSeparator = true };
                        root.Controls.Add(n); return n;
                    };
                    NumericUpDown balance = number("Candy balance", s.Candy, EconomyLedger.Limit);
                    NumericUpDown dailyReward = number("Daily Candy reward", s.CandyDailyReward, 1000000);
                    // Five costume rows for slots 3 to 7 and three decoration rows. Each row has a
                    // price box, an Available box and a grant box.
                    NumericUpDown[] prices = new NumericUpDown[5];
                    NumericUpDown[] decorPrices = new NumericUpDown[3];
                    CheckBox[] available = new CheckBox[5], grant = new CheckBox[5];
                    CheckBox[] decorAvailable = new CheckBox[3], decorGrant = new CheckBox[3];
                    for (int i = 0; i < 5; i++)
                    {
                        // The editable rows map onto costume slots 3-7. Slots 0-2 are fixed, so
                        // every mask below shifts by slot, not by i.
                        int slot = i + 3;
                        prices[i] = number(FestivalRules.CostumeNames[slot] + " price", s.EventPrices[slot], 1000000);
                        available[i] = new CheckBox { Text = "Available", Checked = (s.EventAvailable & (1 << slot)) != 0, Width = 490, Height = 30 };
                        grant[i] = new CheckBox { Text = "Unlock for both companions", Checked = (s.EventOwned & (1 << slot)) != 0, Width = 490, Height = 30 };
                        root.Controls.Add(available[i]); root.Controls.Add(grant[i]);
                    }
                    for (int i = 0; i < 3; i++)
                    {
                        // Decorations use their row number directly as the bit, so row 2 reads bit
                        // 1 << 2 = 4.
                        decorPrices[i] = number(NightRules.DecorNames[i] + " price", s.NightDecorPrices[i], 1000000);
                        decorAvailable[i] = new CheckBox { Text = "Available", Checked = (s.NightDecorAvailable & (1 << i)) != 0, Width = 490, Height = 30 };
                        decorGrant[i] = new CheckBox { Text = "Unlock decoration", Checked = (s.NightDecorOwned & (1 << i)) != 0, Width = 490, Height = 30 };
                        root.Controls.Add(decorAvailable[i]); root.Controls.Add(decorGrant[i]);
                    }
                    root.Controls.Add(Button("Save everything + lock", () =>
                    {
                        try
                        {
                            // Bits 0-2 start set, so the first three costume slots are always
                            // saved as available and owned. Only slots 3-7 come from the
                            // checkboxes below.
                            int avail = 7, grants = 7, decoAvail = 0, decoGrant = 0;
                            // Eight entries cover every costume slot, so the array lines up with
                            // EventPrices by slot number.
                            int[] ps = new int[8];
                            int[] ds = new int[3];
                            for (int i = 0; i < 5; i++)
                            {
                                // Only slots 3-7 get a price here. ps[0..2] stay 0 because this
                                // dialog never edits those slots.
                                int slot = i + 3; ps[slot] = (int)prices[i].Value;
                                // With only the third row (slot 5) checked, avail becomes 7 | 1 <<
                                // 5 = 39.
                                if (available[i].Checked) avail |= 1 << slot;
                                if (grant[i].Checked) grants |= 1 << slot;
                            }
                            for (int i = 0; i < 3; i++)
                            {
                                ds[i] = (int)decorPrices[i].Value;
                                if (decorAvailable[i].Checked) decoAvail |= 1 << i;
                                if (decorGrant[i].Checked) decoGrant |= 1 << i;
                            }
                            // The price boxes are capped at 1000000, so the casts to int stay in
                            // range. The balance goes through as long, bounded by
                            // EconomyLedger.Limit.
                            pair.Economy.ConfigureHalloween(token, (long)balance.Value,
                                (int)dailyReward.Value, ps, avail, grants, ds, decoAvail, decoGrant);
                            // The dialog only closes after ConfigureHalloween returns. If it
                            // throws, the message is shown and the form stays open with the
                            // entered values.
                            f.Close();
                        }
                        catch (Exception e) { MessageBox.Show(f, e.Message, "Owner controls"); }
                    }));
                    // The same fit to the working area as the main panel, with a 10 px margin.
                    f.Shown += (a, b) => { Native.StyleWindow(f.Handle);
                        System.Drawing.Rectangle area = Screen.FromControl(f).WorkingArea;
                        if (f.Height > area.Height - 20) { f.Height = area.Height - 20;
                            f.Top = area.Top + 10; } };
                    f.ShowDialog(this);
                }
            }
            finally { pair.Economy.Owner.Lock(); RefreshEvent(); }
        }
    }
}
