using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalveRia
{
    internal sealed class HalloweenPanel : Form
    {
        private readonly PairContext pair;
        private readonly Label wallet = new Label { Width = 550, Height = 35, Font = new Font("Tahoma", 17, FontStyle.Bold) };
        private readonly Label price = new Label { Width = 550, Height = 42 };
        private readonly PictureBox preview = new PixelPictureBox { Width = 550, Height = 220, SizeMode = PictureBoxSizeMode.Zoom };
        private readonly ComboBox actor = Choice(new[] { "Felix", "Ravi" }, 0), costume;
        private readonly ComboBox mood;
        private readonly Button buy;
        private readonly Button daily;
        private readonly CheckBox theme = new CheckBox { Text = "Halloween theme · on / off", Width = 550, Height = 42 };
        private int shownPrice;
        internal HalloweenPanel(PairContext context)
        {
            pair = context;
            Text = "Candlelit Secrets · 2.2.0";
            Font = new Font("Tahoma", 10);
            ClientSize = new Size(630, 780);
            MinimumSize = new Size(500, 500);
            StartPosition = FormStartPosition.CenterParent;
            TopMost = true;
            ShowIcon = false;
            var root = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(22) };
            Controls.Add(root);
            root.SizeChanged += (a, b) => { foreach (Control c in root.Controls) c.Width = Math.Max(280, root.ClientSize.Width - 58); };
            Action<string, int> text = (s, h) => root.Controls.Add(new Label { Text = s, Width = 550, Height = h, Margin = new Padding(0, 6, 0, 4) });
            text("The house has kept a light for you.", 36);
            text("Black, crimson and candlelight gold. Quiet mysteries, without jump scares. Your Halloween theme is still a toggle.", 52);
            root.Controls.Add(wallet);
            LifeState state = pair.Economy.Snapshot().Life;
            theme.Checked = state.HalloweenEnabled;
            root.Controls.Add(theme);
            text("Seasonal mood reactions (with the theme on)", 27);
            mood = Choice(FestivalRules.MoodNames, state.EventMood);
            root.Controls.Add(mood);
            Action save = () =>
            {
                try
                {
                    pair.Economy.SetEvent(theme.Checked, mood.SelectedIndex);
                    pair.RefreshLife();
                    SoftTheme.Apply(this);
                    RefreshEvent();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "Halloween");
                }
            };
            theme.CheckedChanged += (a, b) => save();
            mood.SelectedIndexChanged += (a, b) => save();
            Button arcade = Button("Play minigames", () =>
            {
                pair.OpenArcade();
                RefreshEvent();
            });
            root.Controls.Add(arcade);
            root.Controls.Add(Button("Candlelit Secrets · quests, clues + decor", () =>
            {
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
                    long earned = pair.Economy.ClaimCandy();
                    RefreshEvent();
                    MessageBox.Show(this, earned < 0 ? "Already claimed for this local day." : "A little treat: +" + earned + " Candy.", "Daily candy");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "Candy");
                }
            });
            root.Controls.Add(daily);
            root.Controls.Add(preview);
            text("Dress a companion · one unlock covers both", 27);
            costume = Choice(FestivalRules.CostumeNames, state.FelixCostume);
            root.Controls.Add(actor);
            root.Controls.Add(costume);
            root.Controls.Add(price);
            buy = Button("", () =>
            {
                try
                {
                    pair.Economy.WearCostume(actor.SelectedIndex, costume.SelectedIndex, shownPrice);
                    pair.RefreshLife();
                    RefreshEvent();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "Costume collection");
                }
            });
            root.Controls.Add(buy);
            actor.SelectedIndexChanged += (a, b) =>
            {
                LifeState current = pair.Economy.Snapshot().Life;
                costume.SelectedIndex = actor.SelectedIndex == 0 ? current.FelixCostume : current.RaviCostume;
                RefreshEvent();
            };
            costume.SelectedIndexChanged += (a, b) => RefreshEvent();
            text("New: Crimson Regent, Candlekeeper and Moth Masquerade. Earn Candy through clues, quests and four arcade games. The costume layer sits over your everyday outfit.", 70);
            root.Controls.Add(Button("Candy + costume owner controls · PIN", OpenOwnerControls));
            RefreshEvent();
            Shown += (a, b) =>
            {
                Native.StyleWindow(Handle);
                Rectangle area = Screen.FromControl(this).WorkingArea;
                if (Height > area.Height - 20) { Height = area.Height - 20; Top = area.Top + 10; }
            };
            FormClosed += (a, b) => { if (preview.Image != null) preview.Image.Dispose(); pair.Economy.Owner.Lock(); };
        }

        private static ComboBox Choice(string[] labels, int selected)
        {
            ComboBox combo = new ComboBox { Width = 550, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 5, 0, 8) };
            combo.Items.AddRange(labels);
            combo.SelectedIndex = selected;
            return combo;
        }

        private static Button Button(string label, Action action)
        {
            OverviewButton button = new OverviewButton { Text = label, Width = 550, Height = 45, Margin = new Padding(0, 5, 0, 5) };
            button.Click += (a, b) => action();
            return button;
        }

        private void RefreshEvent()
        {
            LifeState life = pair.Economy.Snapshot().Life;
            wallet.Text = life.Candy.ToString("N0") + " Candy · " + life.GamesCompleted + " rounds finished";
            bool canClaim = FestivalRules.CanClaim(life, EconomyStore.Today);
            daily.Enabled = canClaim;
            daily.Text = canClaim ? "Claim daily +" + life.CandyDailyReward + " Candy" : "Daily candy claimed";
            int selected = costume.SelectedIndex;
            shownPrice = life.EventPrices[selected];
            bool owned = (life.EventOwned & (1 << selected)) != 0;
            bool available = (life.EventAvailable & (1 << selected)) != 0;
            price.Text = owned ? "Unlocked for both companions" : available ? shownPrice + " Candy · One unlock for both" : "Currently unavailable · Preview only";
            buy.Enabled = owned || available;
            buy.Text = owned ? "Wear this costume" : available ? "Unlock + wear" : "Unavailable";
            Image previous = preview.Image;
            preview.Image = FestivalArt.Preview(pair.Economy.Snapshot(), actor.SelectedIndex, selected);
            if (previous != null) previous.Dispose();
        }

        private void OpenOwnerControls()
        {
            string token = OwnerPinPrompt.Ask(this, pair.Economy.Owner, null);
            if (token == null) return;
            try
            {
                using (Form owner = new Form { Text = "Halloween owner controls", Font = Font, ClientSize = new Size(570, 700), StartPosition = FormStartPosition.CenterParent, TopMost = true })
                {
                    FlowLayoutPanel root = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
                    owner.Controls.Add(root);
                    LifeState state = pair.Economy.Snapshot().Life;
                    Func<string, decimal, decimal, NumericUpDown> add = (label, value, max) =>
                    {
                        root.Controls.Add(new Label { Text = label, Width = 490, Height = 29 });
                        NumericUpDown number = new NumericUpDown { Minimum = 0, Maximum = max, Value = value, Width = 490, ThousandsSeparator = true };
                        root.Controls.Add(number);
                        return number;
                    };
                    NumericUpDown balance = add("Candy balance", state.Candy, 1000000000000m);
                    NumericUpDown dailyReward = add("Daily Candy reward", state.CandyDailyReward, 1000000m);
                    NumericUpDown[] prices = new NumericUpDown[5], decorPrices = new NumericUpDown[3];
                    CheckBox[] available = new CheckBox[5], grant = new CheckBox[5], decorAvailable = new CheckBox[3], decorGrant = new CheckBox[3];
                    for (int i = 0; i < 5; i++)
                    {
                        int k = i + 3;
                        prices[i] = add(FestivalRules.CostumeNames[k] + " price", state.EventPrices[k], 1000000m);
                        available[i] = new CheckBox { Text = "Available", Checked = (state.EventAvailable & (1 << k)) != 0, Width = 490, Height = 30 };
                        grant[i] = new CheckBox { Text = "Unlock for both companions", Checked = (state.EventOwned & (1 << k)) != 0, Width = 490, Height = 30 };
                        root.Controls.Add(available[i]); root.Controls.Add(grant[i]);
                    }
                    for (int i = 0; i < 3; i++)
                    {
                        decorPrices[i] = add(NightRules.DecorNames[i] + " price", state.NightDecorPrices[i], 1000000m);
                        decorAvailable[i] = new CheckBox { Text = "Available", Checked = (state.NightDecorAvailable & (1 << i)) != 0, Width = 490, Height = 30 };
                        decorGrant[i] = new CheckBox { Text = "Unlock decoration", Checked = (state.NightDecorOwned & (1 << i)) != 0, Width = 490, Height = 30 };
                        root.Controls.Add(decorAvailable[i]); root.Controls.Add(decorGrant[i]);
                    }
                    root.Controls.Add(Button("Save everything + lock", () =>
                    {
                        try
                        {
                            int availableMask = 7, grantMask = 7, decorMaskAvailable = 0, decorMaskGrant = 0;
                            int[] updatedPrices = new int[8];
                            int[] decorPrice = new int[3];
                            for (int i = 0; i < 5; i++)
                            {
                                updatedPrices[i + 3] = (int)prices[i].Value;
                                if (available[i].Checked) availableMask |= (1 << (i + 3));
                                if (grant[i].Checked) grantMask |= (1 << (i + 3));
                            }
                            for (int i = 0; i < 3; i++)
                            {
                                decorPrice[i] = (int)decorPrices[i].Value;
                                if (decorAvailable[i].Checked) decorMaskAvailable |= (1 << i);
                                if (decorGrant[i].Checked) decorMaskGrant |= (1 << i);
                            }
                            pair.Economy.ConfigureHalloween(token, (long)balance.Value, (int)dailyReward.Value, updatedPrices,
                                availableMask, grantMask, decorPrice, decorMaskAvailable, decorMaskGrant);
                            owner.Close();
                        }
                        catch (Exception ex) { MessageBox.Show(owner, ex.Message, "Owner controls"); }
                    }));
                    owner.Shown += (a, b) =>
                    {
                        Native.StyleWindow(owner.Handle);
                        Rectangle area = Screen.FromControl(owner).WorkingArea;
                        if (owner.Height > area.Height - 20) { owner.Height = area.Height - 20; owner.Top = area.Top + 10; }
                    };
                    owner.ShowDialog(this);
                }
            }
            finally
            {
                pair.Economy.Owner.Lock();
                RefreshEvent();
            }
        }
    }
}
