using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalveRia
{
    internal sealed class HalloweenPanel : Form
    {
        private readonly PairContext pair;
        private readonly Label wallet, price;
        private readonly PictureBox preview;
        private readonly ComboBox actor, costume, mood;
        private readonly Button buy, daily;
        private readonly CheckBox theme;
        private int shownPrice;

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
            LifeState s0 = pair.Economy.Snapshot().Life;
            theme = new CheckBox { Text = "Halloween theme · on / off", Checked = s0.HalloweenEnabled,
                Width = 550, Height = 42 };
            root.Controls.Add(theme);
            addText("Seasonal mood reactions (with the theme on)", 27);
            mood = Choice(FestivalRules.MoodNames, s0.EventMood);
            root.Controls.Add(mood);
            Action save = () =>
            {
                // The economy stores the choice first. Life state and theme are then reapplied
                // from it, and any failure leaves the stored state as the source of truth.
                try { pair.Economy.SetEvent(theme.Checked, mood.SelectedIndex); pair.RefreshLife();
                    SoftTheme.Apply(this); RefreshEvent(); }
                catch (Exception e) { MessageBox.Show(this, e.Message, "Halloween"); }
            };
            theme.CheckedChanged += (a, b) => save();
            mood.SelectedIndexChanged += (a, b) => save();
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
            actor = Choice(new[] { "Felix", "Ravi" }, 0);
            costume = Choice(FestivalRules.CostumeNames, s0.FelixCostume);
            root.Controls.Add(actor); root.Controls.Add(costume);
            price = new Label { Width = 550, Height = 42 };
            root.Controls.Add(price);
            buy = Button("", () =>
            {
                // The price the user was shown is passed along, so the economy can compare it with
                // its own current price for that slot.
                try { pair.Economy.WearCostume(actor.SelectedIndex, costume.SelectedIndex, shownPrice);
                    pair.RefreshLife(); RefreshEvent(); }
                catch (Exception e) { MessageBox.Show(this, e.Message, "Costume collection"); }
            });
            root.Controls.Add(buy);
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

        private static ComboBox Choice(string[] labels, int selected)
        {
            ComboBox box = new ComboBox { Width = 550, DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(0, 5, 0, 8) };
            // The index must fit the label list, or the assignment throws.
            box.Items.AddRange(labels); box.SelectedIndex = selected;
            return box;
        }

        private static Button Button(string label, Action action)
        {
            OverviewButton b = new OverviewButton { Text = label, Width = 550, Height = 45,
                Margin = new Padding(0, 5, 0, 5) };
            b.Click += (a, c) => action();
            return b;
        }

        private void RefreshEvent()
        {
            LifeState s = pair.Economy.Snapshot().Life;
            wallet.Text = s.Candy.ToString("N0") + " Candy · " + s.GamesCompleted + " rounds finished";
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
            preview.Image = FestivalArt.Preview(pair.Economy.Snapshot(), actor.SelectedIndex, index);
            if (old != null) old.Dispose();
        }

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
                    Func<string, decimal, decimal, NumericUpDown> number = (label, value, max) =>
                    {
                        root.Controls.Add(new Label { Text = label, Width = 490, Height = 29 });
                        NumericUpDown n = new NumericUpDown { Minimum = 0, Maximum = max,
                            Value = value, Width = 490, ThousandsSeparator = true };
                        root.Controls.Add(n); return n;
                    };
                    NumericUpDown balance = number("Candy balance", s.Candy, 1000000000000L);
                    NumericUpDown dailyReward = number("Daily Candy reward", s.CandyDailyReward, 1000000);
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
                            int[] ps = new int[8];
                            int[] ds = new int[3];
                            for (int i = 0; i < 5; i++)
                            {
                                // Only slots 3-7 get a price here. ps[0..2] stay 0 because this
                                // dialog never edits those slots.
                                int slot = i + 3; ps[slot] = (int)prices[i].Value;
                                if (available[i].Checked) avail |= 1 << slot;
                                if (grant[i].Checked) grants |= 1 << slot;
                            }
                            for (int i = 0; i < 3; i++)
                            {
                                ds[i] = (int)decorPrices[i].Value;
                                if (decorAvailable[i].Checked) decoAvail |= 1 << i;
                                if (decorGrant[i].Checked) decoGrant |= 1 << i;
                            }
                            pair.Economy.ConfigureHalloween(token, (long)balance.Value,
                                (int)dailyReward.Value, ps, avail, grants, ds, decoAvail, decoGrant);
                            f.Close();
                        }
                        catch (Exception e) { MessageBox.Show(f, e.Message, "Owner controls"); }
                    }));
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

    internal sealed class StoryPage
    {
        internal int Actor, Face;
        internal string Text;
        internal string[] Choices;
    }

    internal static class HomeLifeRules
    {
        internal static readonly string[] Fields = new[] { "RoomX", "RoomY", "KeptMemories", "KeptDays",
            "StoryNode", "StorySeat", "StoryPlan", "StoryStarter", "StoryFirstSeat", "StoryFirstPlan", "StoryRuns", "StoryDay" };
        internal static readonly int[] DefaultX = { 7880, 5488, 8976, 9617 };
        internal static readonly int[] DefaultY = { 7333, 4952, 5381, 4143 };
        internal static readonly int[] Widths = { 434, 146, 260, 88 };
        internal static readonly int[] Heights = { 86, 116, 116, 212 };
        internal static readonly string[] MemoryNames = { "A room arranged with care", "Cookies at our table",
            "A seat saved for you", "Our first shared blanket", "The Last Cushion" };

        internal static bool Day(string value)
        {
            DateTime parsed;
            // The regex demands exactly four, two and two digits. TryParseExact then rejects
            // impossible dates such as 2023-02-30.
            return value != null && System.Text.RegularExpressions.Regex.IsMatch(value, "^[0-9]{4}-[0-9]{2}-[0-9]{2}$")
                && DateTime.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out parsed);
        }

        internal static void Validate(LifeState s)
        {
            // Room arrays must hold 4 items, days 5 entries, and the memory mask fits 5 bits
            // (0-31).
            if (s.RoomX == null || s.RoomY == null || s.RoomX.Length != 4 || s.RoomY.Length != 4 ||
                s.KeptDays == null || s.KeptDays.Length != 5 || s.KeptMemories < 0 || s.KeptMemories > 31)
                throw new ArgumentException("Check the saved room and memories.");
            for (int i = 0; i < 4; i++)
                if (s.RoomX[i] < 0 || s.RoomX[i] > 10000 || s.RoomY[i] < 0 || s.RoomY[i] > 10000)
                    throw new ArgumentException("A room item is outside its saved range.");
            for (int i = 0; i < 5; i++)
            {
                // A null day is normalised to "" in place, so validation also repairs the saved
                // state.
                if (s.KeptDays[i] == null) s.KeptDays[i] = "";
                // A memory bit must be set exactly when its day is a valid yyyy-MM-dd date. An
                // unset memory must have an empty day.
                if (((s.KeptMemories & (1 << i)) != 0) != Day(s.KeptDays[i]) ||
                    (s.KeptDays[i].Length > 0 && !Day(s.KeptDays[i])))
                    throw new ArgumentException("A kept memory has an invalid date.");
            }
            // -1 marks "not chosen" or "no page". Seat ranges 0-2 and plan 0-1, matching the
            // choices on pages 3 and 7.
            if (s.StoryNode < -1 || s.StoryNode > 14 || s.StorySeat < -1 || s.StorySeat > 2 ||
                s.StoryPlan < -1 || s.StoryPlan > 1 || s.StoryStarter < 0 || s.StoryStarter > 1 ||
                s.StoryRuns < 0 || s.StoryRuns > 1000000000000L ||
                s.StoryFirstSeat < -1 || s.StoryFirstSeat > 2 || s.StoryFirstPlan < -1 || s.StoryFirstPlan > 1)
                throw new ArgumentException("Check the saved story page.");
            if (s.StoryDay == null) s.StoryDay = "";
            // A seat choice exists only from page 4 on, after the choice on page 3. A plan exists
            // only from page 8 on, after the choice on page 7. Before those pages each must still
            // be -1.
            if (s.StoryNode >= 0 && ((s.StoryNode < 4 && s.StorySeat != -1) ||
                (s.StoryNode >= 4 && s.StorySeat < 0) || (s.StoryNode < 8 && s.StoryPlan != -1) ||
                (s.StoryNode >= 8 && s.StoryPlan < 0)))
                throw new ArgumentException("The story choices do not match this page.");
            // Bit 16 is memory 4, the story keepsake. It, the first seat, the first plan and
            // StoryDay must all be absent before the first finished run and all present
            // afterwards.
            if ((s.StoryRuns == 0 && (s.StoryFirstSeat != -1 || s.StoryFirstPlan != -1 || s.StoryDay.Length > 0 ||
                    (s.KeptMemories & 16) != 0)) ||
                (s.StoryRuns > 0 && (s.StoryFirstSeat < 0 || s.StoryFirstPlan < 0 || !Day(s.StoryDay) || (s.KeptMemories & 16) == 0)))
                throw new ArgumentException("The story keepsake is incomplete.");
        }

        /// <summary>
        /// Stored positions run 0-10000 across the free width. For item 0, which is 434 wide, 0
        /// maps to x 18 and 10000 maps to 18 + 490 = 508.
        /// </summary>
        internal static int X(int item, int value) { return 18 + (int)Math.Round((924 - Widths[item]) * value / 10000d); }
        /// <summary>
        /// The item's bottom edge sits between y 390 and 600. For item 0, which is 86 high, 0 maps
        /// to 304 and 10000 maps to 514.
        /// </summary>
        internal static int Y(int item, int value) { return 390 - Heights[item] + (int)Math.Round(210 * value / 10000d); }
        /// <summary>
        /// This is the inverse of X, clamped into 0-10000 so a drag past the edge still gives a
        /// valid stored value.
        /// </summary>
        internal static int NormalX(int item, double x) { return Math.Max(0, Math.Min(10000, (int)Math.Round((x - 18) * 10000 / (924 - Widths[item])))); }
        /// <summary>
        /// This is the inverse of Y, clamped into 0-10000 like NormalX.
        /// </summary>
        internal static int NormalY(int item, double y) { return Math.Max(0, Math.Min(10000, (int)Math.Round((y - 390 + Heights[item]) * 10000 / 210d))); }

        internal static void Keep(LifeState s, int memory, string day)
        {
            if (memory < 0 || memory > 4 || !Day(day))
                throw new ArgumentException("Choose a valid memory and date.");
            // Repeating a keepsake never overwrites its date, so the journal always shows the
            // first day.
            if ((s.KeptMemories & (1 << memory)) != 0) return;  // first keepsake keeps its first date
            s.KeptMemories |= 1 << memory;
            s.KeptDays[memory] = day;
        }

        internal static bool Move(LifeState s, int item, int x, int y, string day)
        {
            // Only placed items, with their bit set in HomePlaced, may move. Coordinates use the
            // same 0-10000 scale as the saved state.
            if (item < 0 || item > 3 || (s.HomePlaced & (1 << item)) == 0 ||
                x < 0 || x > 10000 || y < 0 || y > 10000 || !Day(day))
                throw new ArgumentException("Place an unlocked room item before moving it.");
            // An unchanged position returns false and does not count as arranging the room, so
            // memory 0 is not kept.
            if (s.RoomX[item] == x && s.RoomY[item] == y) return false;
            s.RoomX[item] = x; s.RoomY[item] = y; Keep(s, 0, day);
            return true;
        }

        internal static void Reset(LifeState s, string day)
        {
            if (!Day(day)) throw new ArgumentException("Invalid calendar day.");
            bool changed = false;
            for (int i = 0; i < 4; i++)
            {
                // Memory 0 is kept only if the reset actually moved something away from the
                // defaults.
                if (s.RoomX[i] != DefaultX[i] || s.RoomY[i] != DefaultY[i]) changed = true;
                s.RoomX[i] = DefaultX[i]; s.RoomY[i] = DefaultY[i];
            }
            if (changed) Keep(s, 0, day);
        }

        internal static void RoomDone(LifeState s, int kind, string day)
        {
            // Only kinds 1, 2, 4 and 5 keep a memory. Every other kind is ignored.
            if (kind == 1) Keep(s, 1, day);
            else if (kind == 4) Keep(s, 2, day);
            else if (kind == 2 || kind == 5) Keep(s, 3, day);
        }

        internal static int RecallId(LifeState s, int roll, int previous)
        {
            int[] ids = new int[5]; int count = 0;
            // previous is encoded as 1000 + memory id, so the memory just recalled is skipped when
            // another one is kept.
            for (int i = 0; i < 5; i++) if ((s.KeptMemories & (1 << i)) != 0 && 1000 + i != previous) ids[count++] = i;
            // The uint cast keeps a negative roll from giving a negative index. With no kept
            // memory the result is -1.
            return count == 0 ? -1 : ids[(uint)roll % (uint)count];
        }

        internal static string RecallText(LifeState s, int memory, int actor)
        {
            if (memory == 0) return actor != 0 ? "The room looks like us now. You helped with that." :
                "I still like the way you arranged our room.";
            if (memory == 1) return actor != 0 ? "I remember who saved me the bigger half." :
                "Remember our first cookies at the table?";
            if (memory == 2) return actor != 0 ? "Felix always leaves just enough room for me." :
                "That spot beside Ravi? Still my favorite.";
            if (memory == 3) return actor != 0 ? "I remember our first quiet little nap together." :
                "That first shared blanket was really warm.";
            // Memory 4 depends on the first finished run's seat choice. A value of 2 means the
            // cushion is shared.
            if (memory != 4) throw new ArgumentException("Choose a kept memory.");
            if (s.StoryFirstSeat == 0) return actor != 0 ? "Felix received the cushion. He still made room for me." :
                "You gave me the last cushion. I kept a spot for Ravi.";
            if (s.StoryFirstSeat == 1) return actor != 0 ? "You picked that cushion for me. Of course I kept it." :
                "Ravi got the cushion. Somehow I got a seat beside him.";
            return actor != 0 ? "Our cushion has a very strict sharing policy. Both of us." :
                "We decided the last cushion belonged to both of us.";
        }

        internal static string Journal(LifeState s, int memory)
        {
            if ((s.KeptMemories & (1 << memory)) == 0) return "Not kept yet. Spend a little time in their room.";
            string line = s.KeptDays[memory] + " · " + MemoryNames[memory];
            // Memory 4 also lists the first run's choices. Replays never change them.
            if (memory == 4) line += "\nFirst choice: " + (s.StoryFirstSeat == 0 ? "Felix's cushion" :
                s.StoryFirstSeat == 1 ? "Ravi's cushion" : "A shared cushion") + ". Then: " +
                (s.StoryFirstPlan == 0 ? "cookies together" : "one kind thing each") + ".\nKeepsake: the little star cushion in their room.";
            return line;
        }

        internal static void Start(LifeState s)
        {
            // An episode already in progress is left untouched, so reopening the story resumes it.
            if (s.StoryNode >= 0) return;
            s.StoryNode = 0; s.StorySeat = -1; s.StoryPlan = -1;
            // The starter alternates by run. The first run starts with 1, the second with 0, and
            // so on.
            s.StoryStarter = (int)((s.StoryRuns + 1) % 2);
        }

        internal static void Advance(LifeState s, int expected, int choice, string day)
        {
            // State is validated both before and after the step, so a bad save or a bad transition
            // throws rather than being stored.
            Validate(s);
            // expected must equal the current page. A stale window that was opened before another
            // advance is refused.
            if (!Day(day) || expected != s.StoryNode || expected < 0)
                throw new InvalidOperationException("This story page changed. Open it again.");
            if (expected == 3)
            {
                if (choice < 0 || choice > 2) throw new ArgumentException("Choose who gets the cushion.");
                s.StorySeat = choice;
            }
            else if (expected == 7)
            {
                if (choice < 0 || choice > 1) throw new ArgumentException("Choose their next little moment.");
                s.StoryPlan = choice;
            }
            else if (choice != -1) throw new ArgumentException("Continue this story page first.");
            // Page 14 ends the episode. Only the first finished run records the choices, the date
            // and the keepsake.
            if (expected == 14)
            {
                if (s.StoryRuns == 0)
                {
                    s.StoryFirstSeat = s.StorySeat;
                    s.StoryFirstPlan = s.StoryPlan;
                    s.StoryDay = day;
                    Keep(s, 4, day);
                }
                // Capped at the same limit that Validate allows.
                s.StoryRuns = Math.Min(1000000000000L, s.StoryRuns + 1);
                // Setting -1 marks no episode in progress, so Start can begin a new one.
                s.StoryNode = -1;
            }
            else s.StoryNode++;
            Validate(s);
        }

        internal static StoryPage Page(LifeState s)
        {
            if (s.StoryNode < 0) throw new InvalidOperationException("Start the episode first.");
            StoryPage p = new StoryPage();
            // Actor 2 with no text or choices is the narrator default for pages that set nothing
            // else.
            p.Actor = 2; p.Face = 0; p.Text = ""; p.Choices = new string[0];
            int n = s.StoryNode, starter = s.StoryStarter;
            if (n < 3)
            {
                // Pages 0-2 alternate speakers. The starter speaks on pages 0 and 2.
                p.Actor = n % 2 == 0 ? starter : 1 - starter;
                if (starter == 0) p.Text = n == 0 ? "I found the last cushion. It is really soft." :
                    n == 1 ? "Then it deserves a very thoughtful home." : "Will you help me pick, Ravi?";
                else p.Text = n == 0 ? "There is one cushion left. I think it needs company." :
                    n == 1 ? "Is it already reserved?" : "Maybe. Would you help me decide, Felix?";
                p.Face = n == 1 ? 1 : 0;
            }
            else if (n == 3) { p.Text = "Who should get the last cushion?"; p.Choices = new[] { "Give it to Felix", "Give it to Ravi", "Make it their shared cushion" }; }
            else if (n == 4)
            {
                // Page 4 is spoken by whoever received the cushion. A shared cushion falls back to
                // actor 0.
                p.Actor = s.StorySeat == 1 ? 1 : 0; p.Face = 3;
                p.Text = s.StorySeat == 0 ? "For me? Then I am saving the space beside it for Ravi." :
                    s.StorySeat == 1 ? "For me? Then Felix gets the place beside me." : "We can share. I can scoot over a little.";
            }
            else if (n == 5)
            {
                // Page 5 is spoken by the other companion.
                p.Actor = s.StorySeat != 1 ? 1 : 0; p.Face = 1;
                p.Text = s.StorySeat == 0 ? "I accept. A very exclusive invitation." :
                    s.StorySeat == 1 ? "I was hoping you would say that." : "A sensible arrangement. I get you as my neighbor.";
            }
            else if (n == 6) p.Text = "They settle in. The cushion is small; the room already feels a little more theirs.";
            else if (n == 7) { p.Text = "What should they do with their little moment?"; p.Choices = new[] { "Share cookies", "Say one kind thing about each other" }; }
            else if (n >= 8 && n <= 11)
            {
                // Pages 8-11 alternate speakers starting with the starter. Their text depends on
                // plan and starter, and page 10 uses face 3.
                int half = n - 8; p.Actor = (half + starter) % 2; p.Face = n == 10 ? 3 : 1;
                if (s.StoryPlan == 0) p.Text = starter == 0 ?
                    (half == 0 ? "I brought two cookies. That counts as planning ahead." : half == 1 ? "An excellent plan. I brought the napkin." : half == 2 ? "I saved you the bigger half again." : "Then I will save this moment in my memory.") :
                    (half == 0 ? "Two cookies, one cushion. I see no problem here." : half == 1 ? "I see a crumb situation in our future." : half == 2 ? "Then we will face it together, very bravely." : "Deal. But I get to keep the napkin.");
                else p.Text = starter == 0 ?
                    (half == 0 ? "You notice the little things, Ravi. Even when I do not say them." : half == 1 ? "You make ordinary places feel safe, Felix." : half == 2 ? "That is a really nice thing to say. I might need a second." : "Take your time. I am staying right here.") :
                    (half == 0 ? "Felix, you make it easy to be myself." : half == 1 ? "You do that for me too. Even on my quiet days." : half == 2 ? "Then we can have quiet days together." : "With this cushion. That part is very important.");
            }
            else if (n == 12) { p.Actor = 1 - starter; p.Face = 1; p.Text = s.StorySeat == 2 ? "We should keep it. A cushion for both of us." : "We should keep it. And always leave a little room for each other."; }
            else if (n == 13) { p.Actor = starter; p.Face = 1; p.Text = "I would like that. A little place for two."; }
            else p.Text = "Keep this memory? The star cushion will appear beside their beanbag. Replays keep your first choices and give no currency.";
            return p;
        }
    }
}
