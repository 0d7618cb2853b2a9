/*
 * Shows a top-most control window for the pair. It has a title strip, three page tabs with theme
 * and display buttons, a status strip with a return button, a row of time, battery and weather
 * cards, and a scrolling viewport. ShowPage clears the viewport and the page-specific control
 * fields, then Overview, Moments or Settings builds them again, and RefreshOverview fills only the
 * fields the current page set. A 15-second timer re-reads the economy snapshot, and a one-second
 * timer checks the theme and updates the status cards and weather. Most buttons open a modal panel
 * owned by this form and refresh when it closes, or hand control back to the pair and close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalveRia
{
    internal sealed class OverviewPanel : Form
    {
        /// <summary>
        /// Shared pair object that every page reads settings, economy and moments from, and that
        /// the pair-facing buttons act on.
        /// </summary>
        private readonly PairContext pair;
        /// <summary>
        /// One button per tab, indexed 0 to 2 to match ShowPage's index; ShowPage fills the
        /// selected one.
        /// </summary>
        private readonly OverviewButton[] navigation = new OverviewButton[3];
        /// <summary>
        /// Portrait images this form owns. They are disposed when LoadPortrait replaces one, when
        /// ShowPage rebuilds the page and when the form closes.
        /// </summary>
        private readonly List<Image> portraits = new List<Image>();
        /// <summary>
        /// The three header cards, kept so RefreshTheme can repaint their fill after a theme
        /// change.
        /// </summary>
        private readonly List<OverviewCard> statusCards = new List<OverviewCard>();
        private readonly ToolTip statusTip = new ToolTip { AutoPopDelay = 15000 };
        /// <summary>
        /// Palette cached from SoftTheme for the controls being built. ShowPage reloads it, so a
        /// page built after a theme change picks up the new colors.
        /// </summary>
        private Color ink = SoftTheme.Ink, muted = SoftTheme.Muted, accent = SoftTheme.Accent, tint = SoftTheme.Tint;
        private readonly Panel viewport;
        /// <summary>
        /// One label per moment card in the order Moments adds them; RefreshOverview treats
        /// position i as moment id i + 1 and reward bit i.
        /// </summary>
        private readonly List<Label> rewardLabels = new List<Label>();
        private readonly Timer refreshTimer;
        private readonly Timer statusTimer;
        private Panel tabBar, content;
        private Label clockLabel, batteryLabel, weatherLabel, weatherDetail, brandLabel, versionLabel;
        private OverviewButton themeSwitch;
        private ThemeFade themeFade;
        /// <summary>
        /// Theme state that is on screen now, compared against the resolved theme to decide whether
        /// RefreshTheme must rebuild.
        /// </summary>
        private bool shownDark, shownHalloween;
        private TableLayoutPanel page;
        /// <summary>
        /// Page-specific controls. They are null unless the page that creates them is showing, and
        /// RefreshOverview tests them for null before writing.
        /// </summary>
        private Label balance, currency, dailyStatus, pairStatus, bondSummary;
        private OverviewButton claim, hide, scrapbook;
        private PictureBox felixPortrait, raviPortrait;
        /// <summary>
        /// Index of the tab on screen, reused when RefreshTheme rebuilds the same page.
        /// </summary>
        private int selected;

        internal OverviewPanel(PairContext context)
        {
            pair = context;
            Text = "Felix + Ravi · 2.1.0"; Font = new Font("Tahoma", 9); ForeColor = ink; BackColor = SoftTheme.Paper;
            StartPosition = FormStartPosition.CenterScreen; ShowIcon = false; TopMost = true;
            // Layout sizes are written for 96 DPI and scaled to the monitor's DPI.
            AutoScaleDimensions = new SizeF(96f, 96f); AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1060, 760); MinimumSize = new Size(780, 580);

            ClassicTitle title = new ClassicTitle { Dock = DockStyle.Top, Height = 34, Padding = new Padding(9, 4, 9, 4) };
            brandLabel = new Label { Text = "Felix + Ravi — Companion desktop", Font = new Font("Tahoma", 10, FontStyle.Bold), AutoSize = false, Dock = DockStyle.Fill, ForeColor = Color.White, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft };
            title.Controls.Add(brandLabel);
            versionLabel = new Label { Text = "2.1.0", AutoSize = false, Dock = DockStyle.Right, Width = 80, ForeColor = Color.White, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleRight };
            title.Controls.Add(versionLabel);

            tabBar = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(10, 6, 10, 6), BackColor = SoftTheme.Surface };
            FlowLayoutPanel tabs = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty, BackColor = Color.Transparent };
            tabBar.Controls.Add(tabs);
            string[] labels = { "Home", "Together", "Your space" };
            for (int tab = 0; tab < 3; tab++)
            {
                // The loop variable is shared by every iteration, so without this copy each tab's
                // click delegate would see the final value 3 instead of its own tab.
                int index = tab;
                navigation[tab] = Button(labels[tab], tab == 0, () => ShowPage(index));
                navigation[tab].Dock = DockStyle.None;
                navigation[tab].Width = 126; navigation[tab].Height = 40; navigation[tab].Margin = new Padding(0, 0, 6, 0);
                navigation[tab].Glyph = tab;
                tabs.Controls.Add(navigation[tab]);
            }
            // Flips the stored appearance and forces a rebuild even when the resolved theme is
            // unchanged. A failure is shown as a message box instead of ending the click handler
            // with an exception.
            themeSwitch = Button("Dark mode", false, () => { try { Appearance.Toggle(); RefreshTheme(true); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Appearance"); } });
            themeSwitch.Dock = DockStyle.None; themeSwitch.Width = 130; themeSwitch.Height = 40; themeSwitch.Margin = new Padding(14, 0, 6, 0); tabs.Controls.Add(themeSwitch);
            OverviewButton display = Button("Display properties", false, OpenAppearance);
            display.Dock = DockStyle.None; display.Width = 170; display.Height = 40; display.Glyph = 3; display.Margin = new Padding(0, 0, 0, 0); tabs.Controls.Add(display);

            Label status = Label("Ready. A little company, wherever you go.", 9, SoftTheme.Muted, false);
            status.AutoSize = false; status.Dock = DockStyle.Fill; status.TextAlign = ContentAlignment.MiddleLeft;
            Panel statusbar = new Panel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(10, 5, 10, 5), BackColor = SoftTheme.Surface };
            // Reveals the pair before closing so the companions come back as this window goes.
            OverviewButton resume = Button("Back to the pair", true, () => { pair.Reveal(); Close(); }); resume.Dock = DockStyle.Right; resume.Width = 180; resume.Height = 40; resume.Margin = Padding.Empty; statusbar.Controls.Add(resume);
            statusbar.Controls.Add(status); status.BringToFront();

            content = new Panel { Dock = DockStyle.Fill, BackColor = BackColor };
            // Docking is laid out from the back of the z-order, so title takes the top edge first,
            // tabBar goes below it and statusbar goes to the bottom. Bringing content to the front
            // lets its Fill take only the space left over.
            Controls.Add(content); Controls.Add(statusbar); Controls.Add(tabBar); Controls.Add(title);
            content.BringToFront();
            TableLayoutPanel header = new TableLayoutPanel { Dock = DockStyle.Top, Height = 92, ColumnCount = 3, RowCount = 1, Padding = new Padding(12, 10, 12, 5) };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54));
            header.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Each call overwrites weatherDetail through the out parameter, so after all three
            // lines it refers to the weather card's caption label. The time and battery captions
            // keep their caption text.
            clockLabel = StatusCard(header, 0, "LOCAL TIME", out weatherDetail);
            batteryLabel = StatusCard(header, 1, "BATTERY", out weatherDetail);
            weatherLabel = StatusCard(header, 2, "WEATHER", out weatherDetail);
            weatherLabel.AutoEllipsis = true; weatherLabel.Font = new Font("Tahoma", 10, FontStyle.Bold); weatherLabel.Cursor = Cursors.Hand;
            // With weather on and a place set, a click forces a weather refresh. Otherwise it
            // opens Display properties so the user can choose a city.
            weatherLabel.Click += delegate { if (Appearance.Current.WeatherEnabled && Appearance.Current.HasPlace) WeatherService.Refresh(this, UpdateStatus, true); else OpenAppearance(); };
            weatherLabel.AccessibleDescription = "Refresh weather, or choose a city in Display properties";
            viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(12, 6, 12, 14), BackColor = BackColor };
            content.Controls.Add(viewport); content.Controls.Add(header); viewport.BringToFront();
            // Records the theme that is on screen now, so the first one-second tick does not count
            // it as a change.
            shownDark = SoftTheme.Dark; shownHalloween = SoftTheme.Halloween; refreshTimer = new Timer { Interval = 15000 };
            refreshTimer.Tick += delegate { RefreshOverview(); }; refreshTimer.Start();
            statusTimer = new Timer { Interval = 1000 };
            // Every second the theme is checked without forcing, so the page is rebuilt only when
            // the resolved theme actually changes. The clock, battery and weather text are
            // refreshed on the same tick.
            statusTimer.Tick += delegate { RefreshTheme(false); UpdateStatus(); WeatherService.Refresh(this, UpdateStatus, false); }; statusTimer.Start();
            // Cleanup on close: stops both timers, drops any running fade, locks the owner
            // controls whichever way the form was closed, and frees every tracked portrait.
            FormClosed += delegate { refreshTimer.Dispose(); statusTimer.Dispose(); statusTip.Dispose(); if (themeFade != null) themeFade.Dispose(); pair.Economy.Owner.Lock(); foreach (Image image in portraits) image.Dispose(); };
            // Once shown, the window is kept inside the screen's working area less 20 pixels, but
            // no smaller than 320 by 300. For example, with an area 728 high the limit is 708, so
            // a taller window is cut to 708 and moved to 10 below the area's top. The minimum size
            // is also lowered if it would not fit.
            Shown += delegate { Native.StyleWindow(Handle); Rectangle area = Screen.FromControl(this).WorkingArea; int maxWidth = Math.Max(320, area.Width - 20), maxHeight = Math.Max(300, area.Height - 20); MinimumSize = new Size(Math.Min(MinimumSize.Width, maxWidth), Math.Min(MinimumSize.Height, maxHeight)); if (Height > maxHeight) { Height = maxHeight; Top = area.Top + 10; } if (Width > maxWidth) { Width = maxWidth; Left = area.Left + 10; } UpdateStatus(); WeatherService.Refresh(this, UpdateStatus, false); };
            // Builds the Home page and fills the status cards once, so the form is populated
            // before the first timer tick.
            ShowPage(0); UpdateStatus();
        }
        /// <summary>
        /// Builds one inset header card from a large value label over a small caption label. The
        /// value label is returned for the caller to update, and the caption label comes back
        /// through detail. Every column after the first gets a 7-pixel left margin so the three
        /// cards sit apart.
        /// </summary>
        private Label StatusCard(TableLayoutPanel header, int column, string caption, out Label detail)
        {
            OverviewCard card = new OverviewCard { Fill = SoftTheme.Input, Inset = true, Dock = DockStyle.Fill, Padding = new Padding(10, 7, 10, 4), Margin = new Padding(column == 0 ? 0 : 7, 0, 0, 0) }; statusCards.Add(card);
            TableLayoutPanel root = Stack(); root.Dock = DockStyle.Fill; card.Controls.Add(root);
            Label value = new Label { Text = "", Font = new Font("Tahoma", 14, FontStyle.Bold), ForeColor = SoftTheme.Ink, BackColor = Color.Transparent, AutoSize = false, Height = 27, Dock = DockStyle.Fill, Margin = Padding.Empty };
            Add(root, value);
            detail = new Label { Text = caption, Font = new Font("Tahoma", 8), ForeColor = SoftTheme.Muted, BackColor = Color.Transparent, AutoEllipsis = true, AutoSize = false, Height = 28, Dock = DockStyle.Fill, Margin = Padding.Empty };
            Add(root, detail); header.Controls.Add(card, column, 0); return value;
        }
        /// <summary>
        /// If the expressions panel started a preview, this window closes so the preview is
        /// visible; otherwise the page is refreshed to show any changes.
        /// </summary>
        private void OpenExpressions() { using (ExpressionPanel expressions = new ExpressionPanel(pair)) { expressions.ShowDialog(this); if (expressions.PreviewStarted) Close(); else RefreshOverview(); } }
        /// <summary>
        /// The callback runs after the appearance settings change, and it forces a theme rebuild
        /// and refreshes the status and weather.
        /// </summary>
        private void OpenAppearance() { AppearancePanel.Show(this, delegate { RefreshTheme(true); UpdateStatus(); WeatherService.Refresh(this, UpdateStatus, false); }); }
        private void UpdateStatus()
        {
            // Timer ticks and weather callbacks can arrive after the form is disposed, and the
            // labels must not be touched then.
            if (IsDisposed) return;
            clockLabel.Text = DateTime.Now.ToString("t"); batteryLabel.Text = Appearance.Battery();
            // Long battery text drops to 9 point so it fits the card; text of 17 characters or
            // fewer stays at 12 point.
            batteryLabel.Font = new Font("Tahoma", batteryLabel.Text.Length > 17 ? 9 : 12, FontStyle.Bold); weatherLabel.Text = WeatherService.Summary(); weatherDetail.Text = WeatherService.Detail();
            statusTip.SetToolTip(weatherLabel, WeatherService.Summary() + "\n" + WeatherService.Detail()); statusTip.SetToolTip(weatherDetail, WeatherService.Detail());
            // The button names the mode it switches to, so it reads Light mode while the dark
            // theme is on.
            themeSwitch.Text = SoftTheme.Dark ? "☀  Light mode" : "☾  Dark mode"; themeSwitch.AccessibleDescription = "Switch to a manual color mode";
        }
        private void RefreshTheme(bool force)
        {
            // No rebuild while disposed or while a dialog owned by this form is open, because the
            // rebuild would replace controls under the dialog.
            if (IsDisposed || OwnedForms.Length != 0) return;
            // A change is either the resolved dark setting differing from what is shown, or the
            // Halloween flag differing from what is shown.
            bool dark = Appearance.Resolve(), changed = dark != shownDark || shownHalloween != SoftTheme.Halloween;
            if (!changed && !force) return;
            // Any fade still running is dropped before a new snapshot is taken, so two fades never
            // overlap.
            if (themeFade != null) { themeFade.Dispose(); themeFade = null; }
            Bitmap old = null;
            // Captures the current look before recoloring, but only for a real change on a visible
            // window with animation allowed. If the capture fails, the bitmap is discarded and the
            // switch happens without a fade.
            if (changed && Visible && Appearance.Animate(pair.Quiet)) try { old = new Bitmap(ClientSize.Width, ClientSize.Height); DrawToBitmap(old, ClientRectangle); } catch { if (old != null) old.Dispose(); old = null; }
            // ShowPage resets the scroll to the top, so the position is saved here and restored
            // after the rebuild.
            Point scroll = viewport.AutoScrollPosition;
            // The current page is rebuilt rather than recolored, because its controls took their
            // colors from the cached palette when they were created.
            SoftTheme.Dark = dark; shownDark = dark; shownHalloween = SoftTheme.Halloween; ShowPage(selected);
            SoftTheme.Apply(this); tabBar.BackColor = SoftTheme.Surface; brandLabel.ForeColor = versionLabel.ForeColor = SoftTheme.HeaderText;
            clockLabel.ForeColor = batteryLabel.ForeColor = weatherLabel.ForeColor = SoftTheme.Ink; weatherDetail.ForeColor = SoftTheme.Muted;
            foreach (OverviewCard card in statusCards) { card.Fill = SoftTheme.Input; card.Invalidate(); }
            // AutoScrollPosition reads back negative offsets but is set with positive ones. A view
            // scrolled 200 down reads (0, -200) and is restored with (0, 200).
            viewport.AutoScrollPosition = new Point(-scroll.X, -scroll.Y); UpdateStatus(); Native.StyleWindow(Handle); tabBar.BackColor = SoftTheme.Surface; Invalidate(true);
            // On success the old bitmap is handed to the fade; it is disposed here only if
            // constructing the fade fails.
            if (old != null) try { themeFade = new ThemeFade(this, old); } catch { old.Dispose(); }
        }
        /// <summary>
        /// Walks the control tree. It gives the Surface fill to any card directly inside a
        /// top-docked table exactly 112 high, and invalidates every control it visits.
        /// </summary>
        private void RefreshStatusCards(Control control)
        {
            OverviewCard cell = control as OverviewCard;
            if (cell != null && cell.Parent is TableLayoutPanel && cell.Parent.Dock == DockStyle.Top && cell.Parent.Height == 112) cell.Fill = SoftTheme.Surface;
            foreach (Control child in control.Controls) RefreshStatusCards(child); control.Invalidate();
        }

        private Label Label(string value, float size, Color color, bool bold)
        {
            // Text longer than three characters that contains a space and is already all upper
            // case becomes a badge. "YOUR WALLET" qualifies, "Home" does not. This is decided
            // once, from the text passed at creation, so later changes to Text do not restyle the
            // label.
            bool badge = value.Length > 3 && value == value.ToUpperInvariant() && value.IndexOf(' ') >= 0;
            // Badges get fixed 9-point header-colored text on the title color and do not
            // auto-size; other labels auto-size with the requested size, color and weight.
            Label label = new Label { Text = value, Font = new Font("Tahoma", badge ? 9 : size, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = badge ? SoftTheme.HeaderText : color, AutoSize = !badge, BackColor = badge ? SoftTheme.Title : Color.Transparent, Margin = new Padding(0, 0, 0, 7), Dock = DockStyle.Fill };
            if (badge) { label.Height = 27; label.Padding = new Padding(5, 4, 3, 3); }
            return label;
        }
        /// <summary>
        /// The click delegate wraps the action, so every button built here runs its own action.
        /// </summary>
        private OverviewButton Button(string value, bool filled, Action click) { OverviewButton button = new OverviewButton { Text = value, Filled = filled, Height = 44, Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 4) }; button.Click += delegate { click(); }; return button; }
        /// <summary>
        /// One-column stack that starts with no rows and grows and shrinks with its content; Add
        /// appends each child as a new auto-size row.
        /// </summary>
        private static TableLayoutPanel Stack() { return new TableLayoutPanel { ColumnCount = 1, RowCount = 0, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, Margin = Padding.Empty, BackColor = Color.Transparent, ColumnStyles = { new ColumnStyle(SizeType.Percent, 100) } }; }
        /// <summary>
        /// Appends a row. On an empty stack RowCount goes from 0 to 1 and the control lands in row
        /// 0; the next call uses row 1.
        /// </summary>
        private static void Add(TableLayoutPanel root, Control control) { int row = root.RowCount++; root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.Controls.Add(control, 0, row); }
        private OverviewCard Card(bool tinted)
        {
            // Tinted cards use the cached tint, which ShowPage refreshes from the theme before any
            // page is built.
            return new OverviewCard { Fill = tinted ? tint : SoftTheme.Surface, Padding = new Padding(14), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 12) };
        }
        /// <summary>
        /// Two equal columns and no rows; callers add the rows and row styles they need.
        /// </summary>
        private static TableLayoutPanel Grid() { return new TableLayoutPanel { ColumnCount = 2, RowCount = 0, AutoSize = true, Dock = DockStyle.Top, Margin = Padding.Empty, BackColor = Color.Transparent, ColumnStyles = { new ColumnStyle(SizeType.Percent, 50), new ColumnStyle(SizeType.Percent, 50) } }; }
        private void ShowPage(int index)
        {
            // Colors are reloaded before anything is built, so the new page and the viewport
            // background match the current theme.
            ink = SoftTheme.Ink; muted = SoftTheme.Muted; accent = SoftTheme.Accent; tint = SoftTheme.Tint; BackColor = SoftTheme.Paper; viewport.BackColor = BackColor; selected = index;
            // Clearing these before the rebuild means RefreshOverview skips controls that belong
            // to pages no longer shown.
            balance = currency = dailyStatus = pairStatus = bondSummary = null; claim = hide = scrapbook = null; felixPortrait = raviPortrait = null; rewardLabels.Clear();
            viewport.SuspendLayout();
            // Always removes index 0 until none are left, because removing while enumerating the
            // collection would break the enumeration. Each old control is disposed as it is
            // removed.
            while (viewport.Controls.Count > 0) { Control old = viewport.Controls[0]; viewport.Controls.Remove(old); old.Dispose(); }
            // The portrait boxes were just disposed with the old page, so their images are freed
            // as well and the list starts empty.
            foreach (Image image in portraits) image.Dispose(); portraits.Clear();
            page = Stack(); viewport.Controls.Add(page);
            // Only the selected tab is drawn filled, and its accessible description says it is
            // selected.
            for (int tab = 0; tab < 3; tab++) { navigation[tab].Filled = tab == index; navigation[tab].AccessibleDescription = tab == index ? "Selected tab" : "Open " + navigation[tab].Text; navigation[tab].Invalidate(); }
            // Index 0 builds Home, 1 builds Moments, and any other value builds Settings.
            if (index == 0) Overview(); else if (index == 1) Moments(); else Settings();
            // Layout is resumed once for the whole page, the view goes back to the top, and the
            // new controls are filled from the current snapshot.
            viewport.ResumeLayout(true); viewport.AutoScrollPosition = Point.Empty; RefreshOverview();
        }
        /// <summary>
        /// The subtitle gets a 20-pixel bottom margin to separate the heading block from the
        /// content below it.
        /// </summary>
        private void Heading(string title, string subtitle) { Add(page, Label(title, 19, ink, true)); Label sub = Label(subtitle, 10, muted, false); sub.Margin = new Padding(0, 0, 0, 20); Add(page, sub); }
        private void Overview()
        {
            Heading("Home, with them.", "Two familiar faces. Your own little desktop.");

            // Overrides Grid's 50/50 split so the companions card gets 56 percent and the side
            // column 44 percent.
            TableLayoutPanel main = Grid(); main.ColumnStyles[0].Width = 56; main.ColumnStyles[1].Width = 44; main.RowCount = 1; main.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            OverviewCard pairCard = Card(true); pairCard.Margin = new Padding(0, 0, 14, 12);
            TableLayoutPanel left = Stack(); pairCard.Controls.Add(left);
            Add(left, Label("YOUR COMPANIONS", 9, muted, true));
            // This local grid hides the portraits image list field inside this method, so any code
            // here that means the image list must use this.portraits.
            TableLayoutPanel portraits = Grid(); portraits.Height = 218; portraits.AutoSize = false; portraits.RowCount = 1; portraits.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            felixPortrait = new PixelPictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, AccessibleName = "Felix" };
            raviPortrait = new PixelPictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, AccessibleName = "Ravi" };
            portraits.Controls.Add(felixPortrait, 0, 0); portraits.Controls.Add(raviPortrait, 1, 0); Add(left, portraits);
            // Starts empty and so is built as a plain label, never a badge; RefreshOverview sets
            // its upper-case status text later.
            pairStatus = Label("", 10, accent, true); Add(left, pairStatus);
            OverviewButton see = Button("See the pair", true, () => { pair.Reveal(); Close(); }); Add(left, see);
            // Hides the pair and refreshes at once, which disables this button and changes the
            // status text.
            hide = Button("Hide companions", false, () => { pair.HidePair(); RefreshOverview(); }); Add(left, hide);
            Add(left, Label("Click to pet · Drag to move · Right-click for their menu", 9, muted, false));
            main.Controls.Add(pairCard, 0, 0);

            TableLayoutPanel side = Stack(); side.Dock = DockStyle.Fill;
            OverviewCard wallet = Card(false); TableLayoutPanel walletRoot = Stack(); wallet.Controls.Add(walletRoot);
            Add(walletRoot, Label("YOUR WALLET", 9, muted, true));
            // A fixed height keeps the card from jumping when RefreshOverview swaps the font
            // between 30 and 18 point.
            balance = Label("0", 30, ink, true); balance.AutoEllipsis = true; balance.AutoSize = false; balance.Height = 54; Add(walletRoot, balance);
            currency = Label("", 11, muted, false); Add(walletRoot, currency);
            Add(walletRoot, Button("Open wallet", false, OpenWallet)); Add(side, wallet);

            OverviewCard daily = Card(true); TableLayoutPanel dailyLayout = Stack(); daily.Controls.Add(dailyLayout);
            Add(dailyLayout, Label("A little something for today", 15, ink, true));
            dailyStatus = Label("", 10, muted, false); Add(dailyLayout, dailyStatus);
            // RefreshOverview sets this button's text and enabled state from the daily-reward
            // state.
            claim = Button("Claim daily reward", true, Claim); Add(dailyLayout, claim); Add(side, daily);
            main.Controls.Add(side, 1, 0); Add(page, main);
            // The shared home and seasonal cards appear here and on the Settings page.
            LivingActions();
            TableLayoutPanel actions = Grid();
            actions.RowCount = 1; actions.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            OverviewButton shop = Button("Shop + closet", false, delegate { OpenCompanionPanel(false); });
            shop.Margin = new Padding(0, 0, 7, 12);
            OverviewButton reactions = Button("App reactions", false, delegate { OpenCompanionPanel(true); });
            reactions.Margin = new Padding(7, 0, 0, 12);
            actions.Controls.Add(shop, 0, 0); actions.Controls.Add(reactions, 1, 0);
            Add(page, actions);
            // The text starts generic and is replaced with the memory count on refresh.
            scrapbook = Button("Their shared scrapbook", false, OpenScrapbook); Add(page, scrapbook);
            Add(page, Label("Your little life is saved here. Move it between Android and PC in Your space.", 10, muted, false));
        }
        private void Moments()
        {
            // Each quick routine starts with a fixed routine number and closes this window so it
            // can be watched.
            Add(page, Button("Roll a ball together", false, () => { pair.StartRoutine(6); Close(); }));
            Add(page, Button("Share a plushie", false, () => { pair.StartRoutine(7); Close(); }));
            Add(page, Button("Expressions + weather moments", true, OpenExpressions));
            Heading("Little moments.", "Pick something for them to do together. Rewards arrive when a whole moment finishes.");
            // Indexed by a moment's position in the book, so the book must not list more moments
            // than there are entries here.
            string[] details = {
                "A familiar hello.", "Something sweet to share.", "A moment, side by side.", "Make a little room.", "Closer, just for a while.", "They have things to say.", "A quiet scene with visual music notes.", "A paw you can keep for a while.", "A little closer, with trust.", "A shoulder reserved for you." };
            TableLayoutPanel grid = Grid();
            for (int i = 0; i < pair.Book.Items.Count; i++)
            {
                // Two cards per row. Item 5, for example, goes to row 2 in the right column.
                Moment moment = pair.Book.Items[i]; int row = i / 2, col = i % 2;
                // Rows are added on demand until the target row exists, each sized to its card.
                while (grid.RowCount <= row) { grid.RowCount++; grid.RowStyles.Add(new RowStyle(SizeType.AutoSize)); }
                // Right-column cards are tinted, and the inner margins leave a 14-pixel gap
                // between the two columns.
                OverviewCard card = Card(col == 1); card.Margin = new Padding(col == 0 ? 0 : 7, 0, col == 0 ? 7 : 0, 12);
                TableLayoutPanel box = Stack(); card.Controls.Add(box);
                Add(box, Label(moment.Label, 14, ink, true)); Add(box, Label(details[i], 10, muted, false));
                // Left blank here; RefreshOverview writes the lock or reward text by the label's
                // position in rewardLabels.
                Label reward = Label("", 9, accent, true); rewardLabels.Add(reward); Add(box, reward);
                // Captures the moment's own id, so the button starts that moment on this window's
                // screen and then closes.
                int id = moment.Id; OverviewButton choose = Button("Choose this moment", false, () => { pair.Meet(id, Screen.FromControl(this)); Close(); });
                // A moment that the current interaction count has not unlocked shows a disabled
                // button.
                choose.Enabled = LifeRules.Unlocked(pair.Economy.Snapshot().Interactions, id);
                Add(box, choose);
                grid.Controls.Add(card, col, row);
            }
            Add(page, grid);
            // Cancels any running moment and shows the pair again before closing.
            Add(page, Button("Wake up / end moment", false, () => { pair.CancelMoment(); pair.Reveal(); Close(); }));
            Add(page, Button("Bring both to this screen", false, () => { pair.BringBack(); Close(); }));
        }
        private void Settings()
        {
            Heading("Your space, your pace.", "A few little details that make it yours.");
            // Refreshes after the account dialog, since cloud actions there may change the saved
            // state.
            Add(page, Button("Account + cloud saves", false, delegate { using (AccountPanel panel = new AccountPanel(pair)) panel.ShowDialog(this); RefreshOverview(); }));
            Add(page, Button("Room colors, sounds + chatter", false, delegate { using (ExtraPanel panel = new ExtraPanel()) panel.ShowDialog(this); }));
            Add(page, Button("Display properties · theme, hours, weather", true, OpenAppearance));
            TableLayoutPanel columns = Grid(); columns.RowCount = 1; columns.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            OverviewCard movement = Card(false); movement.Margin = new Padding(0, 0, 7, 12);
            TableLayoutPanel movementBox = Stack(); movement.Controls.Add(movementBox);
            Add(movementBox, Label("Movement + company", 16, ink, true));
            // Each setting is written and saved as soon as it changes; changing wandering also
            // ends any running moment.
            Toggle(movementBox, "Wander around", pair.Settings.Wander, delegate(bool value) { pair.Settings.Wander = value; pair.CancelMoment(); pair.Save(); });
            // Only turning automatic meetings off cancels a moment in progress.
            Toggle(movementBox, "Meet automatically", pair.Settings.Moments, delegate(bool value) { pair.Settings.Moments = value; if (!value) pair.CancelMoment(); pair.Save(); });
            // The running moment is cancelled before the follow mode changes, so no moment
            // continues under the old leader.
            Choice(movementBox, "Follow mode", new[] { "Independent wandering", "Ravi follows Felix", "Felix follows Ravi" }, pair.Settings.Follow, delegate(int value) { pair.CancelMoment(); pair.Settings.Follow = value; pair.Save(); });
            Add(movementBox, Label("Drag the leader and their companion catches up.", 9, muted, false));
            Choice(movementBox, "Movement pace", new[] { "Slow", "Cozy", "Lively" }, pair.Settings.Pace, delegate(int value) { pair.Settings.Pace = value; pair.Save(); });
            columns.Controls.Add(movement, 0, 0);

            OverviewCard details = Card(false); details.Margin = new Padding(7, 0, 0, 12);
            TableLayoutPanel detailsBox = Stack(); details.Controls.Add(detailsBox);
            Add(detailsBox, Label("Little details", 16, ink, true));
            // Both companions redraw at once so the change shows without waiting for their next
            // frame.
            Toggle(detailsBox, "Show their names", pair.Settings.Names, delegate(bool value) { pair.Settings.Names = value; pair.Felix.InvalidateFrame(); pair.Ravi.InvalidateFrame(); pair.Save(); });
            Toggle(detailsBox, "Speech bubbles", pair.Settings.Speech, delegate(bool value) { pair.Settings.Speech = value; pair.Felix.InvalidateFrame(); pair.Ravi.InvalidateFrame(); pair.Save(); });
            Toggle(detailsBox, "Hearts + music notes", pair.Settings.Effects, delegate(bool value) { pair.Settings.Effects = value; pair.Felix.InvalidateFrame(); pair.Ravi.InvalidateFrame(); pair.Save(); });
            // Applies top-most to both companion windows directly, as well as saving it.
            Toggle(detailsBox, "Keep companions on top", pair.Settings.OnTop, delegate(bool value) { pair.Settings.OnTop = value; pair.Felix.TopMost = pair.Ravi.TopMost = value; pair.Save(); });
            // After a resize both companions are clamped, which keeps the larger windows where
            // they can be seen.
            Choice(detailsBox, "Companion size", new[] { "Tiny", "Cozy", "Extra fluffy" }, pair.Settings.Size, delegate(int value) { pair.CancelMoment(); pair.Settings.Size = value; pair.Felix.ApplySize(); pair.Ravi.ApplySize(); pair.Felix.Clamp(); pair.Ravi.Clamp(); pair.Save(); });
            columns.Controls.Add(details, 1, 0);
            Add(page, columns);

            OverviewCard personality = Card(false); TableLayoutPanel personalityBox = Stack(); personality.Controls.Add(personalityBox);
            Add(personalityBox, Label("A little personality", 16, ink, true));
            Add(personalityBox, Label("Three free starter outfits. Automatic app reactions are optional.", 10, muted, false));
            Add(personalityBox, Button("Shop + closet", false, delegate { OpenCompanionPanel(false); }));
            Add(personalityBox, Button("App reactions", false, delegate { OpenCompanionPanel(true); })); Add(page, personality);
            LivingActions();
            Add(page, Button("How they keep you company", false, delegate { pair.OpenComfort(); }));
            // Refreshes after the transfer panel in case progress was moved or restored.
            Add(page, Button("Move / back up progress", false, delegate { SaveTransferPanel.Show(this, pair); RefreshOverview(); }));
            OverviewCard owner = Card(true); TableLayoutPanel ownerBox = Stack(); owner.Controls.Add(ownerBox);
            Add(ownerBox, Label("Owner controls", 16, ink, true));
            Add(ownerBox, Label("Use your PIN to change this device's currency, rewards, prices, and shop unlocks.", 10, muted, false));
            Add(ownerBox, Button("Open owner controls · PIN", true, OpenOwner)); Add(page, owner);
            // Static footer text.
            Add(page, Label("Felix + Ravi 2.1.0 · 26 scenes across ten shared moments. Move your progress between Android and PC in Settings.", 9, muted, false));
        }
        private void LivingActions()
        {
            // The two cards shared by Home and Settings: home life and bond on the left, seasonal
            // content on the right.
            TableLayoutPanel actions = Grid();
            actions.RowCount = 1; actions.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            OverviewCard left = Card(false); left.Margin = new Padding(0, 0, 7, 12);
            TableLayoutPanel box = Stack(); left.Controls.Add(box);
            Add(box, Label("A PLACE FOR TWO", 9, accent, true));
            // Filled by RefreshOverview with the bond level and each companion's mood.
            bondSummary = Label("", 11, ink, true); Add(box, bondSummary);
            Add(box, Label("NEW IN 2.0 · arrange furniture, keep memories and play The Last Cushion.", 10, muted, false));
            // Opens the story panel, then refreshes so the bond and wallet show what the episode
            // changed.
            Add(box, Button("Episode 1 · play / resume", true, delegate { using (HomeLifePanel panel = new HomeLifePanel(pair, true)) panel.ShowDialog(this); RefreshOverview(); }));
            Add(box, Button("Their little memories", false, delegate { using (HomeLifePanel panel = new HomeLifePanel(pair, false)) panel.ShowDialog(this); }));
            Add(box, Button("Visit their room", true, delegate { pair.OpenRoom(); RefreshOverview(); }));
            Add(box, Button("Bond + moods", false, delegate { OpenLife(false); }));
            Add(box, Button("Buy home furniture", false, delegate { OpenLife(true); }));
            actions.Controls.Add(left, 0, 0);
            OverviewCard right = Card(false); right.Margin = new Padding(7, 0, 0, 12);
            TableLayoutPanel rightBox = Stack(); right.Controls.Add(rightBox);
            Add(rightBox, Label("CANDLELIT SECRETS · 2.1", 9, accent, true));
            Add(rightBox, Label("A quiet mystery, together.", 16, ink, true));
            Add(rightBox, Label("New costumes, room clues, quests, a story and Candle Circuit.", 10, muted, false));
            Add(rightBox, Button("Open the arcade", true, delegate { pair.OpenArcade(); RefreshOverview(); }));
            // Forces a theme rebuild afterwards, because the seasonal panel may switch the
            // Halloween theme.
            Add(rightBox, Button("Candlelit Secrets + theme toggle", false, delegate { pair.OpenHalloween(); RefreshTheme(true); }));
            Add(rightBox, Label("The seasonal theme is always your choice.", 9, muted, false));
            actions.Controls.Add(right, 1, 0); Add(page, actions);
        }
        private void OpenLife(bool home)
        {
            // If the life panel asks to return to the pair, this window closes at once and skips
            // the refresh.
            using (LifePanel panel = new LifePanel(pair, home)) { panel.ShowDialog(this); if (panel.ReturnToPair) { Close(); return; } }
            // Otherwise the pair's life state is reloaded before the page re-reads the snapshot.
            pair.RefreshLife(); RefreshOverview();
        }
        private void Toggle(TableLayoutPanel root, string title, bool value, Action<bool> changed)
        {
            // Checked is set before the handler is attached, so building the page does not fire a
            // save.
            CheckBox toggle = new CheckBox { Text = title, Checked = value, AutoSize = true, MinimumSize = new Size(0, 37), Dock = DockStyle.Fill, ForeColor = ink, BackColor = Color.Transparent, Margin = Padding.Empty };
            toggle.CheckedChanged += delegate { changed(toggle.Checked); }; Add(root, toggle);
        }
        private void Choice(TableLayoutPanel root, string title, string[] labels, int value, Action<int> changed)
        {
            Label label = Label(title, 10, ink, true); label.Margin = new Padding(0, 12, 0, 5); Add(root, label);
            ComboBox choice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 12) };
            // The index is set before the handler is attached, so the initial value does not run
            // changed. The value must be a valid index into labels, or the assignment throws.
            choice.Items.AddRange(labels); choice.SelectedIndex = value;
            choice.SelectedIndexChanged += delegate { changed(choice.SelectedIndex); }; Add(root, choice);
        }
        private void OpenWallet() { using (WalletPanel wallet = new WalletPanel(pair)) wallet.ShowDialog(this); RefreshOverview(); }
        private void OpenOwner()
        {
            // A null PIN means the prompt was cancelled, and nothing opens.
            string pin = OwnerPinPrompt.Ask(this, pair.Economy.Owner, null);
            if (pin == null) return;
            // The owner controls are locked again in finally, even if the owner panel throws.
            try { using (OwnerPanel owner = new OwnerPanel(pair, pin)) owner.ShowDialog(this); }
            finally { pair.Economy.Owner.Lock(); }
            RefreshOverview();
        }
        private void OpenScrapbook() { using (ScrapbookPanel scrap = new ScrapbookPanel(pair)) scrap.ShowDialog(this); RefreshOverview(); }
        private void OpenCompanionPanel(bool reactions)
        {
            // The closet opens the shop panel, and closes this window if the shop asks to return
            // to the pair. App reactions open the pair panel instead, and a started preview closes
            // this window.
            if (!reactions) { using (ShopPanel shop = new ShopPanel(pair)) { shop.ShowDialog(this); if (shop.ReturnToPair) { Close(); return; } } RefreshOverview(); return; }
            using (PairPanel panel = new PairPanel(pair, reactions)) { panel.ShowDialog(this); if (panel.PreviewStarted) { Close(); return; } }
            RefreshOverview();
        }
        private void Claim()
        {
            // RefreshOverview first resets the daily text to its plain state, and the line after
            // it replaces that with the amount added. A negative result leaves the plain text.
            // Claim errors are shown as a message box.
            try { long added = pair.Economy.Claim(); RefreshOverview(); if (dailyStatus != null && added >= 0) dailyStatus.Text = "Added +" + added.ToString("N0") + " " + pair.Economy.Snapshot().Currency + ". Enjoy a little company."; }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Wallet", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }
        private void RefreshOverview()
        {
            // One snapshot feeds the whole refresh, so every label reflects the same state.
            EconomyState state = pair.Economy.Snapshot();
            if (bondSummary != null)
            {
                // Levels start at 1, so level n shows the name at LevelNames index n - 1. Each
                // mood is computed for companion 0 (Felix) or 1 (Ravi) at the current hour.
                int level = LifeRules.Level(state.Interactions);
                bondSummary.Text = "Level " + level + " · " + LifeRules.LevelNames[level - 1] + " · Felix: " + LifeRules.Modes[LifeRules.Mood(state.Life, 0, DateTime.Now.Hour, state.Interactions)] + " · Ravi: " + LifeRules.Modes[LifeRules.Mood(state.Life, 1, DateTime.Now.Hour, state.Interactions)];
            }
            // balance is non-null only on Home, where Overview also sets currency, claim,
            // dailyStatus, pairStatus, hide and both portraits, so all of them can be written
            // here.
            if (balance != null)
            {
                // Numbers longer than 13 characters drop to 18 point. For example, 12345678901234
                // formats as "12,345,678,901,234", 18 characters, so it is shown smaller.
                balance.Text = state.Balance.ToString("N0"); float size = balance.Text.Length > 13 ? 18 : 30;
                // A new font is made only when the size actually changes.
                if (balance.Font.Size != size) balance.Font = new Font("Tahoma", size, FontStyle.Bold);
                currency.Text = state.Currency;
                bool ready = pair.Economy.CanClaim();
                // A disabled daily reward always reads "Daily reward off". Otherwise the button
                // shows the reward amount while it can be claimed, and "Claimed for today" after
                // that.
                claim.Enabled = ready; claim.Text = !state.DailyEnabled ? "Daily reward off" : (ready ? "Claim +" + state.DailyReward.ToString("N0") + " " + state.Currency : "Claimed for today");
                dailyStatus.Text = !state.DailyEnabled ? "Daily rewards are switched off." : (ready ? "Your daily reward is ready." : "Claimed for today. Come back on the next local day.");
                pairStatus.Text = pair.IsHidden ? "HIDDEN · READY WHEN YOU ARE" : "CONTROLS OPEN · PAIR PAUSED"; hide.Enabled = !pair.IsHidden;
                LoadPortrait(felixPortrait, "felix", state.FelixOutfit, state.FelixAccessory);
                LoadPortrait(raviPortrait, "ravi", state.RaviOutfit, state.RaviAccessory);
                if (scrapbook != null)
                {
                    int memories = 0;
                    // Counts the set bits among the low eight of Memories. 0b1011 gives 3, so the
                    // button reads "3 / 8".
                    for (int bit = 0; bit < 8; bit++) if ((state.Memories & (1 << bit)) != 0) memories++;
                    scrapbook.Text = "Their scrapbook · " + memories + " / 8";
                }
            }
            // Label i stands for moment id i + 1 and reward bit i. A locked moment shows the bond
            // level needed; an unlocked one with its bit set shows the reward, otherwise "Just for
            // company". For example, label 2 tests bit value 4.
            for (int i = 0; i < rewardLabels.Count; i++)
                rewardLabels[i].Text = !LifeRules.Unlocked(state.Interactions, i + 1) ? "Unlocks at bond level " + LifeRules.Required(i + 1) : ((state.RewardedMoments & (1 << i)) != 0 ? "+" + state.InteractionReward.ToString("N0") + " " + state.Currency + " on completion" : "Just for company");
        }
        private void LoadPortrait(PictureBox picture, string who, string outfit, string accessory)
        {
            EconomyState economy = pair.Economy.Snapshot();
            // The cache key combines outfit preview, accessory, costume and expression portrait,
            // so the image is rebuilt only when one of these changes.
            string tag = Wardrobe.Preview(who, outfit) + "|" + accessory + "|" + (who == "felix" ? economy.Life.FelixCostume : economy.Life.RaviCostume) + "|" + ExpressionArt.Portrait(economy, who == "felix" ? 0 : 1);
            // An unchanged key keeps the current image and skips the drawing work on every
            // 15-second refresh.
            if ((string)picture.Tag == tag) return;
            // The old image is dropped from the tracking list before it is disposed, so it is
            // never disposed a second time later.
            if (picture.Image != null) { portraits.Remove(picture.Image); picture.Image.Dispose(); }
            // The new image is tracked in portraits so ShowPage and form close can free it.
            Image portrait = FestivalArt.Character(economy, who == "felix" ? 0 : 1); picture.Image = portrait; picture.Tag = tag; portraits.Add(portrait);
        }
    }
}
