/*
 * Provides the settings window for the pair's shared life and the floating home-corner window.
 * LifePanel reads a snapshot from pair.Economy and writes each change back through SetLife,
 * SetHome or BuyHome. It then calls pair.RefreshLife so the rest of the program follows, and
 * RefreshHome re-reads the snapshot to update the home tab's controls and preview. HomeCorner
 * draws the placed furniture in a layered window on Felix's screen, lets the user drag it, and
 * stores its position as a 0–10000 fraction of the free travel across the working area. Errors
 * from the economy calls are shown in message boxes rather than thrown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalveRia
{
    internal sealed class LifePanel : Form
    {
        /// <summary>
        /// Set just before each Close the panel makes itself, so a caller can tell a deliberate
        /// return from the window being closed another way.
        /// </summary>
        internal bool ReturnToPair;
        private readonly PairContext pair;
        private readonly FlowLayoutPanel homePage;
        private PictureBox preview;
        private ComboBox homeItem;
        private Label price;
        private Button purchase;
        private CheckBox showHome;
        private readonly CheckBox[] placed = new CheckBox[4];
        private readonly Label[] moodLabels = new Label[2];
        /// <summary>
        /// True while RefreshHome sets checkboxes from stored state, so the CheckedChanged handlers
        /// don't write those values straight back.
        /// </summary>
        private bool syncing;
        /// <summary>
        /// The price shown by the last RefreshHome; BuyHome passes it on so a changed price can be
        /// detected.
        /// </summary>
        private int displayedPrice;

        private static Label Label(string text, int height)
        {
            return new Label { Text = text, Width = 580, Height = height, Margin = new Padding(4, 8, 4, 3), ForeColor = Color.FromArgb(76, 56, 93) };
        }

        private static Button Button(string text, Action action)
        {
            var button = new OverviewButton { Text = text, Width = 570, Height = 43, Margin = new Padding(4, 5, 4, 5) };
            button.Click += delegate { action(); };
            return button;
        }

        private static FlowLayoutPanel Page()
        {
            return new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(18),
                BackColor = Color.FromArgb(248, 245, 251)
            };
        }

        private static ComboBox Choice(string[] values, int selected)
        {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 570, Margin = new Padding(4, 4, 4, 8) };
            c.Items.AddRange(values); c.SelectedIndex = selected; return c;
        }

        /// <summary>
        /// When home is true, the Home corner tab is selected on opening instead of Bond + moods.
        /// </summary>
        internal LifePanel(PairContext context, bool home)
        {
            pair = context;
            Text = "Their little life · 2.1.0";
            Font = new Font("Tahoma", 10f);
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(650, 710);
            MinimumSize = new Size(540, 450);
            TopMost = true;
            ShowIcon = false;

            var tabs = new TabControl { Dock = DockStyle.Fill };
            Controls.Add(tabs);
            var bond = new TabPage("Bond + moods");
            var homeTab = new TabPage("Home corner");
            tabs.TabPages.Add(bond);
            tabs.TabPages.Add(homeTab);

            FlowLayoutPanel page = Page();
            bond.Controls.Add(page);
            homePage = Page();
            homeTab.Controls.Add(homePage);

            EconomyState economy = pair.Economy.Snapshot();
            int level = LifeRules.Level(economy.Interactions);
            var title = Label("Level " + level + " · " + LifeRules.LevelNames[level - 1], 39);
            title.Font = new Font("Tahoma", 19f, FontStyle.Bold);
            page.Controls.Add(title);
            page.Controls.Add(Label(economy.Interactions.ToString("N0") + " completed moments · Progress stays when you take a break.", 42));
            // The bar spans from the current level's threshold to the next one. Level 5 is treated
            // as the top: end equals start there, and the bar is set to 1000 directly so the zero
            // span is never divided by. With thresholds 100 and 300 and 150 interactions, the
            // value is 50 × 1000 / 200 = 250.
            long start = LifeRules.Thresholds[level - 1];
            long end = level < 5 ? LifeRules.Thresholds[level] : start;
            var progress = new ProgressBar { Width = 570, Height = 16, Maximum = 1000, Value = level == 5 ? 1000 : (int)Math.Min(1000L, ((economy.Interactions - start) * 1000L) / (end - start)) };
            page.Controls.Add(progress);
            page.Controls.Add(Label(level == 5 ? "Home with you: familiar greetings and all affection scenes unlocked." : (end - economy.Interactions) + " more completed moments to level " + (level + 1) + ".", 34));

            for (int who = 0; who < 2; who++)
            {
                var moodTitle = Label((who == 0 ? "Felix" : "Ravi") + " · " + LifeRules.Modes[LifeRules.Mood(economy.Life, who, DateTime.Now.Hour, economy.Interactions)], 31);
                moodTitle.Font = new Font("Tahoma", 13f, FontStyle.Bold);
                moodLabels[who] = moodTitle;
                page.Controls.Add(moodTitle);
                page.Controls.Add(Label(LifeRules.PreferenceSummary(economy.Life, who), 76));
            }
            page.Controls.Add(Label("Favorites grow from choices made in this update. Matching a known favorite gets special dialogue.", 43));
            page.Controls.Add(Label("Felix's mood", 25));
            ComboBox felixMode = Choice(LifeRules.Modes, economy.Life.FelixMode);
            page.Controls.Add(felixMode);
            page.Controls.Add(Label("Ravi's mood", 25));
            ComboBox raviMode = Choice(LifeRules.Modes, economy.Life.RaviMode);
            page.Controls.Add(raviMode);
            var spontaneous = new CheckBox { Text = "Let them choose unlocked affection moments automatically", Checked = economy.Life.Spontaneous, Width = 575, Height = 40 };
            page.Controls.Add(spontaneous);
            page.Controls.Add(Label("Cookie flavor to share", 25));
            ComboBox snack = Choice(LifeRules.SnackNames, economy.Life.SnackKind);
            page.Controls.Add(snack);
            // A change to any of the four controls saves all four together, then rewrites the mood
            // headings from pair.MoodFor.
            Action save = delegate
            {
                try
                {
                    pair.Economy.SetLife(felixMode.SelectedIndex, raviMode.SelectedIndex, snack.SelectedIndex, spontaneous.Checked);
                    pair.RefreshLife();
                    for (int who = 0; who < 2; who++)
                        moodLabels[who].Text = (who == 0 ? "Felix" : "Ravi") + " · " + LifeRules.Modes[pair.MoodFor(who == 0 ? pair.Felix : pair.Ravi)];
                }
                catch (Exception error) { MessageBox.Show(this, error.Message, "Their little life"); }
            };
            felixMode.SelectedIndexChanged += delegate { save(); };
            raviMode.SelectedIndexChanged += delegate { save(); };
            snack.SelectedIndexChanged += delegate { save(); };
            spontaneous.CheckedChanged += delegate { save(); };
            page.Controls.Add(Button("Share this cookie", delegate { Play(2); }));
            // Moments 8–10 get buttons. A locked one is shown disabled with the level it needs,
            // and Play checks the lock again.
            for (int id = 8; id <= 10; id++)
            {
                // Each delegate needs its own copy, because the for-loop variable is shared and
                // would be 11 by the time any button is clicked.
                int capture = id;
                bool unlocked = LifeRules.Unlocked(economy.Interactions, id);
                var moment = Button(LifeRules.MomentNames[id - 1] + (unlocked ? "" : " · unlocks at bond level " + LifeRules.Required(id)), delegate { Play(capture); });
                moment.Enabled = unlocked;
                page.Controls.Add(moment);
            }
            page.Controls.Add(Button("Back to the pair", delegate { ReturnToPair = true; Close(); }));

            var header = Label("A little place for them.", 37);
            header.Font = new Font("Tahoma", 19f, FontStyle.Bold);
            homePage.Controls.Add(header);
            homePage.Controls.Add(Label("Preview freely. Purchased furniture uses your wallet and stays unlocked. Drag the floating corner to place it on Felix's screen.", 52));
            preview = new PixelPictureBox { Width = 570, Height = 260, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(244, 238, 249) };
            homePage.Controls.Add(preview);
            homeItem = Choice(LifeRules.HomeNames, 0);
            homePage.Controls.Add(homeItem);
            price = Label("", 48);
            homePage.Controls.Add(price);
            // The button's text and enabled state come from RefreshHome, which runs at the end of
            // the constructor.
            purchase = Button("", BuyHome);
            homePage.Controls.Add(purchase);
            homeItem.SelectedIndexChanged += delegate { RefreshHome(); };
            showHome = new CheckBox { Text = "Show their home corner", Width = 570, Height = 34 };
            homePage.Controls.Add(showHome);
            showHome.CheckedChanged += delegate { SaveHome(); };
            for (int i = 0; i < 4; i++)
            {
                var item = new CheckBox { Text = LifeRules.HomeNames[i], Width = 570, Height = 31 };
                placed[i] = item; homePage.Controls.Add(item);
                // Checking or unchecking any furniture box rebuilds the whole placed mask in
                // SaveHome.
                item.CheckedChanged += delegate { SaveHome(); };
            }
            homePage.Controls.Add(Label("Home size", 25));
            // The stored HomeSize maps to a choice by the thresholds 85 and 120, while choosing
            // writes 70, 100 or 140; a stored 100 shows as Cozy.
            ComboBox size = Choice(new[] { "Small", "Cozy", "Roomy" }, economy.Life.HomeSize < 85 ? 0 : economy.Life.HomeSize < 120 ? 1 : 2);
            homePage.Controls.Add(size);
            size.SelectedIndexChanged += delegate
            {
                try
                {
                    // Re-reads the snapshot so visibility, placement and position stay as stored
                    // and only the size changes.
                    LifeState now = pair.Economy.Snapshot().Life;
                    pair.Economy.SetHome(now.HomeVisible, now.HomePlaced, now.HomeX, now.HomeY, new[] { 70, 100, 140 }[size.SelectedIndex]);
                    pair.RefreshLife();
                }
                catch (Exception error) { MessageBox.Show(this, error.Message, "Home corner"); }
            };
            homePage.Controls.Add(Button("Bring the corner back on screen", delegate
            {
                try
                {
                    LifeState now = pair.Economy.Snapshot().Life;
                    // Shows the corner again at 700, 9000 on the same 0–10000 scale that
                    // HomeCorner.Persist writes, keeping placement and size.
                    pair.Economy.SetHome(true, now.HomePlaced, 700, 9000, now.HomeSize);
                    pair.RefreshLife(); RefreshHome();
                }
                catch (Exception error) { MessageBox.Show(this, error.Message, "Home corner"); }
            }));
            homePage.Controls.Add(Button("Visit their home", delegate
            {
                LifeState now = pair.Economy.Snapshot().Life;
                // Needs a visible corner with at least one placed item; moment 4 plays when item 2
                // is placed, otherwise moment 3.
                if (!now.HomeVisible || now.HomePlaced == 0) { MessageBox.Show(this, "Show the corner and place an item first.", "Home corner"); return; }
                Play((now.HomePlaced & 4) != 0 ? 4 : 3);
            }));
            homePage.Controls.Add(Button("Back to the pair", delegate { ReturnToPair = true; Close(); }));
            // Fills the home controls once before the window is shown; syncing keeps this from
            // saving anything.
            RefreshHome();
            tabs.SelectedIndex = home ? 1 : 0;
            // The preview holds the last bitmap from HomeArt.Create, so that bitmap is disposed
            // with the form.
            FormClosed += delegate { if (preview.Image != null) preview.Image.Dispose(); };
            Shown += delegate
            {
                Native.StyleWindow(Handle);
                Rectangle area = Screen.FromControl(this).WorkingArea;
                // A window taller than the working area minus 20 pixels is shrunk to fit and moved
                // to 10 pixels below the top.
                if (Height > area.Height - 20) { Height = area.Height - 20; Top = area.Top + 10; }
            };
        }

        /// <summary>
        /// Checks the unlock against a fresh snapshot, starts the moment on the screen where Felix
        /// is, and closes the panel. A locked moment does nothing, and the panel stays open.
        /// </summary>
        private void Play(int id)
        {
            if (!LifeRules.Unlocked(pair.Economy.Snapshot().Interactions, id)) return;
            pair.Meet(id, Screen.FromPoint(pair.Felix.Center));
            ReturnToPair = true; Close();
        }

        /// <summary>
        /// Buys the selected item at the displayed price if it is unowned. For an owned item it
        /// instead adds the item's bit to HomePlaced and makes the corner visible.
        /// </summary>
        private void BuyHome()
        {
            int item = homeItem.SelectedIndex;
            try
            {
                LifeState now = pair.Economy.Snapshot().Life;
                if ((now.HomeOwned & (1 << item)) == 0) pair.Economy.BuyHome(item, displayedPrice);
                else pair.Economy.SetHome(true, now.HomePlaced | (1 << item), now.HomeX, now.HomeY, now.HomeSize);
                pair.RefreshLife(); RefreshHome();
            }
            catch (Exception error) { MessageBox.Show(this, error.Message, "Home corner"); }
        }

        /// <summary>
        /// Writes the corner's visibility and placed mask from the checkboxes while keeping
        /// position and size. On failure, RefreshHome puts the controls back to what is stored.
        /// </summary>
        private void SaveHome()
        {
            if (syncing) return;
            try
            {
                LifeState now = pair.Economy.Snapshot().Life;
                int mask = 0;
                for (int i = 0; i < 4; i++) if (placed[i].Checked) mask |= 1 << i;
                pair.Economy.SetHome(showHome.Checked, mask, now.HomeX, now.HomeY, now.HomeSize);
                pair.RefreshLife(); RefreshHome();
            }
            catch (Exception error) { MessageBox.Show(this, error.Message, "Home corner"); RefreshHome(); }
        }

        /// <summary>
        /// Brings every home-tab control and the preview in line with a fresh snapshot for the
        /// selected item.
        /// </summary>
        private void RefreshHome()
        {
            EconomyState e = pair.Economy.Snapshot(); LifeState h = e.Life;
            int item = homeItem.SelectedIndex;
            bool owned = (h.HomeOwned & (1 << item)) != 0;
            bool available = (h.HomeAvailable & (1 << item)) != 0;
            displayedPrice = h.HomePrices[item];
            // Setting Checked raises CheckedChanged, which would call SaveHome; syncing makes
            // SaveHome return until the flag is cleared.
            syncing = true;
            showHome.Checked = h.HomeVisible;
            for (int i = 0; i < 4; i++)
            {
                placed[i].Checked = (h.HomePlaced & (1 << i)) != 0;
                // Only owned items can be placed.
                placed[i].Enabled = (h.HomeOwned & (1 << i)) != 0;
            }
            syncing = false;
            // Owned items show as unlocked, and unowned items that are unavailable show as preview
            // only. The rest show their price, the currency and the wallet balance.
            price.Text = owned ? "Unlocked · Previewing " + LifeRules.HomeNames[item] : (!available ? "Currently unavailable · Preview only" : h.HomePrices[item].ToString("N0") + " " + e.Currency + " · Wallet: " + e.Balance.ToString("N0"));
            purchase.Text = owned ? "Place this item" : available ? "Buy + place" : "Currently unavailable";
            purchase.Enabled = owned || available;
            Image old = preview.Image;
            // The preview adds the selected item to the placed ones, so unowned furniture can be
            // seen in place before buying. The old bitmap is disposed only after the new one is
            // assigned.
            preview.Image = HomeArt.Create(h.HomePlaced | (1 << item));
            if (old != null) old.Dispose();
        }
    }

    internal sealed class HomeCorner : AlphaForm
    {
        /// <summary>
        /// Win32 SetWindowPos flags; with all three, the call changes only z-order, leaving size
        /// and position alone and not activating the window.
        /// </summary>
        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoMove = 0x0002;
        private const uint SwpNoActivate = 0x0010;

        private readonly PairContext pair;
        private Bitmap art;
        /// <summary>
        /// Cache key of the current art; -1 never matches, so the first Sync always builds it.
        /// </summary>
        private int mask = -1;
        private bool dragging;
        private Point offset;
        /// <summary>
        /// Screen position in pixels, kept as doubles and applied through MoveLayer rather than
        /// Location.
        /// </summary>
        private double x;
        private double y;
        /// <summary>
        /// Key of the inputs to the last completed layout; an empty key forces the next Sync to lay
        /// out again.
        /// </summary>
        private string lastKey = "";

        protected override bool Passive { get { return true; } }

        internal HomeCorner(PairContext context)
        {
            pair = context;
            Cursor = Cursors.SizeAll;
            Text = "Felix + Ravi home corner";
        }

        /// <summary>
        /// Shows, resizes, positions and redraws the corner from stored state. It hides the corner
        /// when allow is false, the corner is hidden, or nothing is placed.
        /// </summary>
        internal void Sync(bool allow)
        {
            LifeState h = pair.State.Life;
            if (!allow || !h.HomeVisible || h.HomePlaced == 0) { lastKey = ""; Hide(); return; }
            Rectangle area = Screen.FromPoint(pair.Felix.Center).WorkingArea;
            // Width scales 310 pixels by Art.Dpi and the HomeSize percentage, and height keeps the
            // art's 480:300 ratio; at Dpi 1 and size 140 that is 434 × 271.25.
            double width = 310 * Art.Dpi * h.HomeSize / 100.0;
            double height = width * 300.0 / 480.0;
            double[] bounds = LifeRules.HomeBounds(area.Left, area.Top, area.Right, area.Bottom, width, height, h.HomeX, h.HomeY);
            string key = h.HomePlaced + ":" + SoftTheme.Halloween + ":" + bounds[0] + ":" + bounds[1] + ":" + bounds[2] + ":" + bounds[3] + ":" + pair.Settings.OnTop;
            // Skips all work when nothing in the key has changed, unless a drag is in progress or
            // the window is hidden.
            if (!dragging && Visible && key == lastKey) return;
            lastKey = key;
            Size = new Size((int)bounds[2], (int)bounds[3]);
            // While dragging, the pointer-driven x and y are kept instead of the stored position.
            if (!dragging) { x = bounds[0]; y = bounds[1]; }
            // HomePlaced uses bits 0–3, so adding 16 keeps the two themes' keys apart; mask 5
            // becomes 21 under Halloween.
            int wanted = h.HomePlaced + (SoftTheme.Halloween ? 16 : 0);
            if (mask != wanted) { if (art != null) art.Dispose(); art = HomeArt.Create(h.HomePlaced); mask = wanted; }
            TopMost = pair.Settings.OnTop;
            if (!Visible) Show();
            MoveLayer(x, y);
            // Places this window directly after Felix's in z-order.
            Native.SetWindowPos(Handle, pair.Felix.Handle, 0, 0, 0, 0, SwpNoSize | SwpNoMove | SwpNoActivate);
            Present();
        }

        internal RectangleF SceneBounds { get { return new RectangleF((float)x, (float)y, Width, Height); } }

        protected override void Draw(Graphics g)
        {
            PixelArt.Configure(g);
            if (art != null) g.DrawImage(art, new Rectangle(0, 0, Width, Height));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Right-click calls pair.OpenLife(true); only the left button starts a drag.
            if (e.Button == MouseButtons.Right) { pair.OpenLife(true); return; }
            if (e.Button != MouseButtons.Left) return;
            // offset is where inside the window it was grabbed, and capturing the mouse keeps move
            // events coming when the pointer leaves the window.
            pair.Interrupt(); dragging = true; offset = new Point(e.X, e.Y); Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!dragging) return;
            Rectangle area = Screen.FromPoint(pair.Felix.Center).WorkingArea;
            Point p = Cursor.Position;
            // Clamps so the whole window stays inside Felix's working area; with an area spanning
            // 0–1920 and Width 320, x stays within 0–1600.
            x = Math.Max(area.Left, Math.Min(area.Right - Width, p.X - offset.X));
            y = Math.Max(area.Top, Math.Min(area.Bottom - Height, p.Y - offset.Y));
            MoveLayer(x, y);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // dragging is cleared before Capture is released, so the capture-changed handler this
            // triggers does not persist a second time.
            if (dragging) { dragging = false; Capture = false; Persist(); }
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // Ends the drag and saves the position when capture is lost without a mouse-up.
            if (!Capture && dragging) { dragging = false; Persist(); }
        }

        /// <summary>
        /// Stores the current position as 0–10000 fractions of the room the window has to move.
        /// With area left 0, area width 1920, Width 320 and x 800, px is 800 × 10000 / 1600 = 5000.
        /// Max(1, …) prevents division by zero when the window is as wide as the area.
        /// </summary>
        private void Persist()
        {
            try
            {
                LifeState h = pair.State.Life;
                Rectangle a = Screen.FromPoint(pair.Felix.Center).WorkingArea;
                int px = (int)Math.Round((x - a.Left) * 10000.0 / Math.Max(1, a.Width - Width));
                int py = (int)Math.Round((y - a.Top) * 10000.0 / Math.Max(1, a.Height - Height));
                pair.Economy.SetHome(h.HomeVisible, h.HomePlaced, Math.Max(0, Math.Min(10000, px)), Math.Max(0, Math.Min(10000, py)), h.HomeSize);
                pair.RefreshLife();
            }
            catch (Exception e) { MessageBox.Show(e.Message, "Home corner"); }
        }

        /// <summary>
        /// Disposes the cached art together with the window.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing && art != null) art.Dispose(); base.Dispose(disposing); }
    }
}
