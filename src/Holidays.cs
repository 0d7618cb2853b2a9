/*
 * Holds the Thanksgiving and Christmas content and a window where the user picks a holiday,
 * switches its theme and scarves, starts its scene and plays a short activity. HolidayCatalog
 * keeps parallel text tables indexed by season minus one. Holidays turns a season number into an
 * active season, an asset folder and occasional idle chatter. HolidayPanel keeps the activity
 * state in fields and rebuilds its whole control list through DrawControls after every click,
 * while HolidayPortrait paints the chosen season's room with both companions in front.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZalveRia
{
    /// <summary>
    /// The season-keyed arrays are parallel: index 0 is season 1 and index 1 is season 2, matching
    /// the season - 1 lookups elsewhere.
    /// </summary>
    internal static class HolidayCatalog
    {
        internal static readonly string[] Keys = { "thanksgiving", "christmas" };
        internal static readonly string[] Names = { "Thanksgiving", "Christmas" };
        internal static readonly string[] Titles = { "A Place at the Table", "Lights in the Snow" };
        internal static readonly string[] Descriptions = { "Warm cider, the last slice of pie, and a seat saved beside the window.", "A snowy window, evergreen branches, and two tiny gifts under the tree." };
        internal static readonly string[] Scarves = { "Maple scarves", "Evergreen scarves" };
        internal static readonly string[] Moments = { "Share Thanksgiving dinner", "Exchange presents" };
        internal static readonly string[] Activities = { "Set the Table", "Gift Match" };
        internal static readonly string[] Instructions = { "Read each request, then serve the dish they are describing.", "Open two gifts at a time. Match all three ribbons to finish." };
        internal static readonly string[][] Scenes =
        {
            new[] {
                "I saved the seat by the window for you.", "And I saved the last slice of pie for us.",
                "Then there's something we get to share twice.", "I'm glad you came to the table, Felix."
            },
            new[] {
                "I thought we'd save two places, right next to each other.", "Good. Cider tastes better on your side of the table.",
                "What are you thankful for?", "That there's another chair beside mine."
            },
            new[] {
                "This little box is for you. The ribbon went on twice.", "I like that it's crooked. I know you tied it.",
                "May I open yours now?", "Of course. I made the scarf long enough to share."
            },
            new[] {
                "The tree looks different with your gift underneath.", "I tucked a tiny note inside the bow.",
                "It says: For all the winters we get to spend here.", "Can we keep the lights on a little longer?"
            }
        };
        /// <summary>
        /// Indexed by (season - 1) * 2 + actor, giving two lines per actor per season; season 2,
        /// actor 1 reads row 3.
        /// </summary>
        internal static readonly string[][] Idle =
        {
            new[] { "I'll warm the cider when Ravi gets here.", "Ravi folded a leaf into my place card." },
            new[] { "The window looks like it's full of maple leaves.", "Felix put our chairs closer together again." },
            new[] { "Ravi helped me put the last light up.", "I think I can wrap that gift without waking Ravi." },
            new[] { "The tree lights are reflected in the window.", "Felix put one of my bows on his own head." }
        };
        /// <summary>
        /// Dishes and Clues share indices: clue i describes dish i, which is how the table game
        /// checks an answer.
        /// </summary>
        internal static readonly string[] Dishes = { "Pumpkin pie", "Warm cider", "Fresh bread" };
        internal static readonly string[] Clues =
        {
            "Felix · I would like the slice with the flaky crust and a little cream.",
            "Ravi · Could you pour me the one that keeps my paws warm?",
            "Felix · This one comes out of the oven in a loaf."
        };
        /// <summary>
        /// The values 0 to 2 in the shuffled gift layout select these names.
        /// </summary>
        internal static readonly string[] Gifts = { "Ruby star", "Pine dot", "Gold cross" };
        internal static readonly string TableDone = "Two places set. Ravi saved the last slice for Felix.";
        internal static readonly string GiftDone = "Three pairs found. Two presents are waiting under their tree.";
    }

    internal static class Holidays
    {
        /// <summary>
        /// Halloween overrides any holiday, and only 1 or 2 count as a holiday. Active(2, false)
        /// gives 2, while Active(2, true) and Active(3, false) give 0.
        /// </summary>
        internal static int Active(int preferred, bool halloween)
        {
            return halloween || preferred < 1 || preferred > 2 ? 0 : preferred;
        }
        /// <summary>
        /// Season must be 1 or 2; season 2 yields "holidays/christmas/", and season 0 would index
        /// Keys[-1] and throw.
        /// </summary>
        internal static string Folder(int season) { return "holidays/" + HolidayCatalog.Keys[season - 1] + "/"; }
        /// <summary>
        /// Returns a line about one time in three and null otherwise, and always null for season 0.
        /// Ids start at 4000 + season * 4 + actor * 2, so season 1, actor 1 uses 4006 and 4007. If
        /// the picked id equals last, the other line is used so the same line is not repeated back
        /// to back.
        /// </summary>
        internal static ChatterLine Idle(int season, int actor, Random random, int last)
        {
            if (season == 0 || random.Next(3) != 0) return null;
            int id = 4000 + season * 4 + actor * 2;
            int line = random.Next(2);
            if (id + line == last) line = 1 - line;
            return new ChatterLine { Id = id + line, Actor = actor, Topic = "holiday", Text = HolidayCatalog.Idle[(season - 1) * 2 + actor][line], Reply = "" };
        }
        /// <summary>
        /// Fisher-Yates shuffle done in place; the returned array is the same one passed in.
        /// </summary>
        internal static int[] Shuffle(int[] items, Random random)
        {
            for (int i = items.Length - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                int value = items[i]; items[i] = items[j]; items[j] = value;
            }
            return items;
        }
    }

    internal sealed class HolidayPanel : Form
    {
        private readonly PairContext pair;
        private readonly FlowLayoutPanel content = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(16), AutoScroll = true };
        /// <summary>
        /// season is the page shown (1 or 2), served counts correctly served dishes, and found
        /// counts matched gift pairs.
        /// </summary>
        private int season, served, found;
        /// <summary>
        /// orders is a permutation of dish indices giving the order of requests; gifts holds each
        /// gift type in two of six slots.
        /// </summary>
        private int[] orders, gifts;
        private bool incorrect;
        private bool[] matched;
        /// <summary>
        /// Face-up, unmatched gift slots in the current turn; -1 means none.
        /// </summary>
        private int first = -1, second = -1;
        internal HolidayPanel(PairContext pair)
        {
            this.pair = pair;
            // With no holiday active, pair.Holiday is 0 and Math.Max opens the Thanksgiving page.
            // Both games are set up before the first DrawControls reads them.
            season = Math.Max(1, pair.Holiday); ResetTable(); ResetGifts();
            Text = "Home for the Holidays · Felix + Ravi";
            Font = new Font("Tahoma", 10); Size = new Size(654, 745); MinimumSize = new Size(470, 430);
            StartPosition = FormStartPosition.CenterScreen; ShowIcon = false;
            Controls.Add(content);
            Resize += (a, b) => Fit();
            // The window shrinks to the working area height minus 24 px, leaving 12 px above it.
            Shown += (a, b) => { Native.StyleWindow(Handle); Rectangle area = Screen.FromControl(this).WorkingArea; if (Height > area.Height - 24) { Height = area.Height - 24; Top = area.Top + 12; } };
            DrawControls();
        }
        /// <summary>
        /// Leaves room for padding and the scrollbar, with a 412 px floor.
        /// </summary>
        private int ContentWidth { get { return Math.Max(412, content.ClientSize.Width - 52); } }
        private void Fit() { foreach (Control child in content.Controls) child.Width = ContentWidth; }
        /// <summary>
        /// The width is set before adding, so new children match siblings already sized by Fit.
        /// </summary>
        private void Add(Control child) { child.Width = ContentWidth; content.Controls.Add(child); }
        private void Title(string text, int size, int height)
        {
            Font font = new Font("Tahoma", size, size > 11 ? FontStyle.Bold : FontStyle.Regular);
            Label label = new Label { Text = text, Height = height, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Font = font };
            // A label does not dispose a font it was given, so the font goes with the label.
            label.Disposed += (a, b) => font.Dispose();
            Add(label);
        }
        /// <summary>
        /// Unlike Add and Title, this does not place the button; callers size or add it themselves.
        /// </summary>
        private Button Button(string name, Action action, bool strong = false)
        {
            OverviewButton button = new OverviewButton { Text = name, Height = 39, Filled = strong };
            button.Click += (a, b) => action();
            return button;
        }
        private void ResetTable() { orders = Holidays.Shuffle(new[] { 0, 1, 2 }, pair.Random); served = 0; incorrect = false; }
        private void ResetGifts() { gifts = Holidays.Shuffle(new[] { 0, 0, 1, 1, 2, 2 }, pair.Random); matched = new bool[6]; found = 0; first = second = -1; }
        /// <summary>
        /// On failure the message is shown and nothing is redrawn, so the page keeps its prior
        /// state.
        /// </summary>
        private void ChangeTheme(int choice, bool scarves)
        {
            try { pair.SetHoliday(choice, scarves); DrawControls(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Holiday theme"); }
        }
        /// <summary>
        /// Rebuilds the whole page from fields and restores the scroll offset afterwards.
        /// AutoScrollPosition reports a negative Y, hence the negation when saving it.
        /// </summary>
        private void DrawControls()
        {
            int scroll = -content.AutoScrollPosition.Y;
            content.SuspendLayout();
            while (content.Controls.Count > 0) content.Controls[0].Dispose();
            Title("Home for the Holidays", 18, 37);
            FlowLayoutPanel choices = new FlowLayoutPanel { Height = 46, WrapContents = false };
            for (int n = 1; n <= 2; n++)
            {
                // Copies the loop variable so each button's lambda keeps its own season instead of
                // sharing n.
                int choice = n;
                // Picking a page only changes the local season; the theme changes only through the
                // theme button below.
                Button button = Button(HolidayCatalog.Names[choice - 1], () => { season = choice; DrawControls(); }, choice == season);
                button.Width = 165; choices.Controls.Add(button);
            }
            Add(choices);
            Add(new HolidayPortrait(season) { Height = 194 });
            int s = season - 1;
            Title(HolidayCatalog.Titles[s], 15, 33);
            Title(HolidayCatalog.Descriptions[s], 10, 38);
            bool active = pair.Holiday == season;
            // The button toggles. On the active season it returns to the everyday theme (0);
            // otherwise it applies this season and keeps the current scarf setting.
            Add(Button(active ? "Return to Everyday theme" : "Use " + HolidayCatalog.Names[s] + " theme", () => ChangeTheme(active ? 0 : season, pair.Settings.HolidayScarves), true));
            // Scarves can only be changed while this page's season is the active theme.
            CheckBox scarves = new CheckBox { Text = "Wear " + HolidayCatalog.Scarves[s], Checked = pair.Settings.HolidayScarves, Height = 28, Enabled = active };
            scarves.CheckedChanged += (a, b) => ChangeTheme(season, scarves.Checked);
            Add(scarves);
            // Starts the season's scene and closes the panel with DialogResult.OK.
            Add(Button(HolidayCatalog.Moments[s], () => { pair.StartHoliday(season); DialogResult = DialogResult.OK; Close(); }));
            Title(HolidayCatalog.Activities[s], 15, 36);
            Title(HolidayCatalog.Instructions[s], 10, 27);
            if (season == 1) DrawTable(); else DrawGifts();
            content.ResumeLayout(); SoftTheme.Apply(this); Fit(); content.AutoScrollPosition = new Point(0, scroll);
        }
        private void DrawTable()
        {
            // The served == 3 check comes first, so orders[3] is never read once all dishes are
            // out. With orders {2, 0, 1}, the first request is Clues[2], and only Fresh bread
            // advances served.
            Title(served == 3 ? HolidayCatalog.TableDone : (incorrect ? "Try another dish. " : "") + HolidayCatalog.Clues[orders[served]], 10, 37);
            Title(served + " / 3 served", 10, 25);
            for (int n = 0; n < 3; n++)
            {
                int dish = n;
                // A dish is done if it appears among the first served orders; done dishes are
                // disabled.
                bool done = orders.Take(served).Contains(dish);
                Button button = Button(HolidayCatalog.Dishes[n] + (done ? " ✓" : ""), () =>
                {
                    // A wrong pick leaves served unchanged and sets incorrect, which prefixes the
                    // next request with a retry hint.
                    incorrect = orders[served] != dish;
                    if (!incorrect) served++;
                    DrawControls();
                });
                button.Enabled = !done; Add(button);
            }
            if (served == 3) Add(Button("Set the table again", () => { ResetTable(); DrawControls(); }));
        }
        private void DrawGifts()
        {
            // Header precedence: all three pairs found, then a mismatch waiting to be turned over,
            // then the count of remaining pairs.
            Title(found == 3 ? HolidayCatalog.GiftDone : second >= 0 ? "Different ribbons. Turn both gifts over and try another pair." : (3 - found) + " pairs left", 10, 35);
            for (int n = 0; n < 6; n++)
            {
                int slot = n;
                bool face = matched[n] || n == first || n == second;
                Button button = Button(face ? HolidayCatalog.Gifts[gifts[n]] + (matched[n] ? " ✓" : "") : "Gift " + (n + 1), () =>
                {
                    // The first click turns a gift up. A second click either matches it, marking
                    // both slots and clearing first, or records a mismatch in second.
                    if (first < 0) first = slot;
                    else if (gifts[first] == gifts[slot]) { matched[first] = matched[slot] = true; found++; first = -1; }
                    else second = slot;
                    DrawControls();
                });
                // Face-up gifts are disabled, so first cannot be clicked twice. While a mismatch
                // is showing, every gift is disabled until the pair is turned over.
                button.Enabled = !face && second < 0; Add(button);
            }
            if (second >= 0) Add(Button("Turn those two over", () => { first = second = -1; DrawControls(); }, true));
            if (found == 3) Add(Button("Match gifts again", () => { ResetGifts(); DrawControls(); }));
        }
    }
    internal sealed class HolidayPortrait : Control
    {
        private readonly string folder;
        /// <summary>
        /// Season must be 1 or 2 because Folder and Titles index by season - 1. The control paints
        /// itself, double-buffered, and repaints on every resize.
        /// </summary>
        internal HolidayPortrait(int season)
        {
            folder = Holidays.Folder(season); AccessibleName = HolidayCatalog.Titles[season - 1] + " with Felix and Ravi";
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            PixelArt.Prop(e.Graphics, folder + "room.png", ClientRectangle);
            // Two frames of size px sit side by side and centred: at 500 px wide, size is 160 and
            // x starts at 90, so the frames cover 90–250 and 250–410.
            float size = Math.Min(160, Width * 0.32f), x = Width / 2f - size;
            foreach (string actor in new[] { "felix", "ravi" })
            {
                RectangleF bounds = new RectangleF(x, Height - size - 4, size, size);
                // The idle image is drawn first, and the season's sprite cell 0,0 is drawn over it
                // in the same bounds.
                PixelArt.Prop(e.Graphics, actor + "-idle.png", bounds);
                PixelArt.Slice(e.Graphics, folder + actor + "-sprites.png", 0, 0, bounds);
                x += size;
            }
        }
    }
}
