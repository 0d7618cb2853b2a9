/*
 * A WinForms control that draws the ArcadeGame it holds and feeds input back into it. Everything
 * is laid out in fractions of the client size. Cell gives a choice's box as fractions, and Box
 * scales them to pixels for painting. Mouse positions are divided by Width and Height before they
 * reach ArcadeGame.Click, so drawing and hit-testing stay aligned at any size. Game 0 is steered
 * with Move, from the pointer's horizontal position or the arrow keys. The other games keep a
 * keyboard highlight in selected, which the arrows move and Enter or Space passes to Choose; until
 * Start attaches a game, only a prompt is painted.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZalveRia
{
    /// <summary>
    /// Paints an ArcadeGame on the whole client area, at the same board fractions ArcadeGame.Click
    /// hit-tests, and turns the mouse and the keys into Move, Click and Choose.
    /// </summary>
    internal sealed class ArcadeSurface : Control
    {
        /// <summary>
        /// Fill colours of the four pads of game 2, indexed by choice number, so grid index i and
        /// Pads[i] name the same pad.
        /// </summary>
        private static readonly Color[] Pads = { Color.FromArgb(226, 74, 74), Color.FromArgb(80, 190, 96), Color.FromArgb(72, 128, 232), Color.FromArgb(238, 196, 60) };
        /// <summary>
        /// Index of the highlighted choice in row-major order over Grid's columns. Only the arrow
        /// keys clamp it to the board, so Start resets it for each new game.
        /// </summary>
        private int selected;

        internal ArcadeGame Game { get; private set; }

        internal ArcadeSurface()
        {
            // Double buffering with all painting in WM_PAINT avoids flicker. ResizeRedraw repaints
            // on every resize because every shape scales with the client size, and Selectable lets
            // the control take focus so it can receive the keys.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            TabStop = true;
            Cursor = Cursors.Hand;
            AccessibleName = "Minigame board";
        }

        internal void Start(ArcadeGame game)
        {
            // Game 3 starts its highlight on choice 3, the tile the candle feeds in PaintEnds;
            // every other game starts on choice 0. A null game returns the board to the prompt.
            Game = game; selected = game != null && game.Id == 3 ? 3 : 0;
            Invalidate();
        }

        /// <summary>
        /// Columns and rows of the choices of each game, matching the hit boxes of ArcadeGame.Click.
        /// </summary>
        private static Size Grid(int id) { return id == 1 ? new Size(4, 3) : id == 2 ? new Size(2, 2) : new Size(3, 3); }

        private static RectangleF Cell(int id, int index)
        {
            // Row-major layout: index 7 in game 1's 4-column grid gives c = 3 and r = 1.
            int columns = Grid(id).Width, c = index % columns, r = index / columns;
            // Game 1 cards are .18 wide and .20 tall at steps of .22 and .25, so index 7 spans x
            // .74-.92 and y .41-.61. Games 2 and 3 use their own spacing below, and any other id
            // falls through to game 3's layout.
            if (id == 1) return RectangleF.FromLTRB(.08f + c * .22f, .16f + r * .25f, .26f + c * .22f, .36f + r * .25f);
            if (id == 2) return RectangleF.FromLTRB(.16f + c * .37f, .18f + r * .34f, .46f + c * .37f, .45f + r * .34f);
            return RectangleF.FromLTRB(.15f + c * .23f, .13f + r * .25f, .35f + c * .23f, .34f + r * .25f);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // The modifiers are masked off so that, for example, Shift+Left still counts as Left.
            Keys key = keyData & Keys.KeyCode;
            // The form would otherwise use arrows, Enter and Space for focus movement and default
            // buttons, so they are claimed here and reach OnKeyDown.
            return key == Keys.Left || key == Keys.Right || key == Keys.Up || key == Keys.Down || key == Keys.Enter || key == Keys.Space || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            ArcadeGame g = Game;
            // Nothing responds before Start or once the round is finished.
            if (g == null || g.Finished) return;
            // dx and dy are -1, 0 or 1 from the arrow keys; any other key leaves both at 0.
            int dx = e.KeyCode == Keys.Left ? -1 : e.KeyCode == Keys.Right ? 1 : 0, dy = e.KeyCode == Keys.Up ? -1 : e.KeyCode == Keys.Down ? 1 : 0;
            // In game 0, Left and Right slide the basket by .05 of the width per press; Up, Down
            // and the select keys do nothing there.
            if (g.Id == 0) { if (dx != 0) { g.Move(g.Basket + dx * .05); e.Handled = true; } }
            else if (dx != 0 || dy != 0)
            {
                // The highlight stays on the board: it stops at the edges instead of wrapping.
                Size grid = Grid(g.Id);
                // Clamped column and row: in game 1's 4x3 grid with selected at 3, Right keeps c
                // at 3, while Down moves r to 1 and selected to 7.
                int c = Math.Max(0, Math.Min(grid.Width - 1, selected % grid.Width + dx)), r = Math.Max(0, Math.Min(grid.Height - 1, selected / grid.Width + dy));
                selected = r * grid.Width + c; e.Handled = true;
            }
            else if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space) { g.Choose(selected); e.Handled = true; }
            // Repaints after every key, handled or not, so the highlight and the shown game state
            // stay current.
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // The basket follows the pointer as a fraction of the width: at X 300 on a 600-pixel
            // board, Move gets .5. The Width check avoids a division by zero on a collapsed
            // control.
            if (Game != null && Game.Id == 0 && !Game.Finished && Width > 0) Game.Move(e.X / (double)Width);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Clicking takes focus so the keys work afterwards and the highlight turns solid.
            Focus();
            ArcadeGame g = Game;
            // Only left clicks on a board with real size count, since a zero dimension would make
            // the fractions below undefined.
            if (g == null || e.Button != MouseButtons.Left || Width <= 0 || Height <= 0) return;
            double x = e.X / (double)Width, y = e.Y / (double)Height;
            // A clicked choice also takes the keyboard highlight.
            if (g.Id != 0) for (int i = 0, n = Grid(g.Id).Width * Grid(g.Id).Height; i < n; i++) if (Cell(g.Id, i).Contains((float)x, (float)y)) selected = i;
            // Click receives the same fractions for every game, game 0 included, and does its own
            // hit-testing.
            g.Click(x, y);
            Invalidate();
        }

        /// <summary>
        /// Focus changes trigger a repaint because OnPaint draws the highlight dashed when the
        /// board lacks focus.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The gradient rectangle is kept at least 1x1 because the brush rejects an empty
            // rectangle when the control is collapsed.
            using (Brush sky = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(1, Width), Math.Max(1, Height)), Color.FromArgb(28, 24, 52), Color.FromArgb(64, 38, 70), 90f))
                g.FillRectangle(sky, ClientRectangle);
            ArcadeGame game = Game;
            // Text size follows the height with an 11-point floor; a 520-pixel board gives 20.
            float text = Math.Max(11, Height / 26f);
            if (game == null) { Art.Text(g, "Choose a game, then press Start.", text, Color.White, ClientRectangle, FontStyle.Bold); return; }
            if (game.Id == 0) PaintCatch(g, game);
            else
            {
                // Games 1-3 draw one piece per grid cell (12, 4 and 9 pieces), each with the
                // painter matching its id.
                for (int i = 0, n = Grid(game.Id).Width * Grid(game.Id).Height; i < n; i++)
                {
                    RectangleF box = Box(Cell(game.Id, i));
                    if (game.Id == 1) PaintCard(g, game, i, box); else if (game.Id == 2) PaintPad(g, game, i, box); else PaintTile(g, game, i, box);
                }
                // Game 3's candle and lantern sit outside the grid, so they are drawn after the
                // tiles.
                if (game.Id == 3) PaintEnds(g, game);
                if (!game.Finished)
                {
                    // The keyboard highlight, dashed while the board doesn't have the focus.
                    RectangleF box = Box(Cell(game.Id, selected)); box.Inflate(5, 5);
                    using (Pen pen = new Pen(Color.White, 3)) { if (!Focused) pen.DashStyle = DashStyle.Dash; g.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height); }
                }
            }
            if (game.Finished)
            {
                // The result band covers 42% to 58% of the height and is drawn last so it lies
                // over the board.
                RectangleF band = new RectangleF(0, Height * .42f, Width, Height * .16f);
                using (Brush shade = new SolidBrush(Color.FromArgb(190, 12, 10, 20))) g.FillRectangle(shade, band);
                Art.Text(g, (game.Won ? "Well played! " : "Round over. ") + "Score " + game.Score, text * 1.4f, Color.FromArgb(255, 226, 150), band, FontStyle.Bold);
            }
        }

        /// <summary>
        /// Converts a fractional box from Cell into pixels: on an 800x600 board, a box at .5,.5 of
        /// size .1 becomes 80x60 at 400,300.
        /// </summary>
        private RectangleF Box(RectangleF f) { return new RectangleF(f.X * Width, f.Y * Height, f.Width * Width, f.Height * Height); }

        private void PaintCatch(Graphics g, ArcadeGame game)
        {
            // The drawing unit is 3.5% of the shorter side, at least 8 pixels, and every drop,
            // heart and label is sized from it.
            float unit = Math.Max(8, Math.Min(Width, Height) * .035f);
            // Only the first DropCount slots are walked; empty or inactive slots are skipped.
            for (int i = 0; i < game.DropCount; i++)
            {
                ArcadeGame.Drop drop = game.Drops[i];
                if (drop == null || !drop.Active) continue;
                float x = (float)drop.X * Width, y = (float)drop.Y * Height;
                // Type 0 is drawn as a wrapped sweet and type 1 as a star; any other type is drawn
                // as a bat with red eyes.
                if (drop.Type == 0)
                {
                    using (Brush wrap = new SolidBrush(Color.FromArgb(255, 170, 200)))
                    {
                        // Two triangles with their tips at the centre form the wrapper ends, and
                        // the sweet is then drawn over them.
                        g.FillPolygon(wrap, new[] { new PointF(x - unit * 1.6f, y - unit * .6f), new PointF(x, y), new PointF(x - unit * 1.6f, y + unit * .6f) });
                        g.FillPolygon(wrap, new[] { new PointF(x + unit * 1.6f, y - unit * .6f), new PointF(x, y), new PointF(x + unit * 1.6f, y + unit * .6f) });
                    }
                    using (Brush sweet = new SolidBrush(Color.FromArgb(240, 90, 140))) g.FillEllipse(sweet, x - unit * .8f, y - unit * .8f, unit * 1.6f, unit * 1.6f);
                }
                else if (drop.Type == 1) using (Brush star = new SolidBrush(Color.FromArgb(255, 214, 70))) g.FillPolygon(star, Star(x, y, unit * 1.2f));
                else
                {
                    using (Brush bat = new SolidBrush(Color.FromArgb(20, 16, 24)))
                    {
                        g.FillPolygon(bat, new[] { new PointF(x - unit * 2, y - unit * .7f), new PointF(x - unit * .6f, y), new PointF(x, y - unit * .5f), new PointF(x + unit * .6f, y), new PointF(x + unit * 2, y - unit * .7f), new PointF(x + unit * .9f, y + unit * .8f), new PointF(x - unit * .9f, y + unit * .8f) });
                        g.FillEllipse(bat, x - unit * .6f, y - unit * .6f, unit * 1.2f, unit * 1.3f);
                    }
                    using (Brush eye = new SolidBrush(Color.FromArgb(255, 80, 80))) { g.FillEllipse(eye, x - unit * .35f, y - unit * .2f, unit * .25f, unit * .25f); g.FillEllipse(eye, x + unit * .1f, y - unit * .2f, unit * .25f, unit * .25f); }
                }
            }
            // The basket spans the .11 catch band either side of its centre, at the .84-.96 catch height.
            RectangleF basket = new RectangleF((float)(game.Basket - .11) * Width, Height * .86f, Width * .22f, Height * .1f);
            // The basket narrows by a tenth of its width on each side at the bottom, and a rim
            // line covers the top edge.
            using (Brush weave = new SolidBrush(Color.FromArgb(196, 132, 64))) g.FillPolygon(weave, new[] { new PointF(basket.Left, basket.Top), new PointF(basket.Right, basket.Top), new PointF(basket.Right - basket.Width * .1f, basket.Bottom), new PointF(basket.Left + basket.Width * .1f, basket.Bottom) });
            using (Pen rim = new Pen(Color.FromArgb(120, 74, 30), Math.Max(2, unit * .4f))) g.DrawLine(rim, basket.Left, basket.Top, basket.Right, basket.Top);
            // Three heart slots are always drawn: those below Hearts are red and the rest grey, so
            // Hearts of 1 shows one red and two grey.
            for (int i = 0; i < 3; i++) using (Brush heart = new SolidBrush(i < game.Hearts ? Color.FromArgb(240, 70, 100) : Color.FromArgb(80, 70, 90))) g.FillPolygon(heart, Heart(unit * 1.5f + i * unit * 2.6f, unit * 1.5f, unit));
            // Remaining is rounded up, so 2.1 seconds shows as 3s; the label sits in a 12-unit box
            // at the top right.
            Art.Text(g, game.Score + "  ·  " + Math.Ceiling(game.Remaining) + "s", unit * 1.4f, Color.White, new RectangleF(Width - unit * 12, 0, unit * 12, unit * 3), FontStyle.Bold);
        }

        private void PaintCard(Graphics g, ArcadeGame game, int i, RectangleF box)
        {
            // A card shows its face when it is matched or is one of the two turned cards, First
            // and Second.
            bool open = game.Matched[i] || i == game.First || i == game.Second;
            using (GraphicsPath shape = Art.Round(box, Math.Min(box.Width, box.Height) * .12f))
            {
                // Matched faces get their own tint, distinct from cards that are only turned;
                // closed cards are orange.
                using (Brush face = new SolidBrush(open ? (game.Matched[i] ? Color.FromArgb(190, 214, 180) : Color.FromArgb(250, 240, 220)) : Color.FromArgb(232, 122, 40))) g.FillPath(face, shape);
                using (Pen edge = new Pen(Color.FromArgb(90, 40, 20), 2)) g.DrawPath(edge, shape);
            }
            float size = Math.Min(box.Width, box.Height) * .3f, x = box.X + box.Width / 2, y = box.Y + box.Height / 2;
            // A closed card stops after its question mark, so its value is never drawn.
            if (!open) { Art.Text(g, "?", size * 1.4f, Color.FromArgb(120, 50, 10), box, FontStyle.Bold); return; }
            // Six values, each its own shape and colour.
            int value = game.Cards[i];
            // The card value indexes both this ink colour and the shape chosen below.
            using (Brush ink = new SolidBrush(new[] { Color.OrangeRed, Color.SeaGreen, Color.RoyalBlue, Color.MediumOrchid, Color.Goldenrod, Color.Crimson }[value]))
            {
                if (value == 0) g.FillEllipse(ink, x - size, y - size, size * 2, size * 2);
                else if (value == 1) g.FillRectangle(ink, x - size * .9f, y - size * .9f, size * 1.8f, size * 1.8f);
                else if (value == 2) g.FillPolygon(ink, new[] { new PointF(x, y - size), new PointF(x + size, y + size * .8f), new PointF(x - size, y + size * .8f) });
                else if (value == 3) g.FillPolygon(ink, new[] { new PointF(x, y - size), new PointF(x + size, y), new PointF(x, y + size), new PointF(x - size, y) });
                else if (value == 4) g.FillPolygon(ink, Star(x, y, size));
                else g.FillPolygon(ink, Heart(x, y, size * .8f));
            }
        }

        private void PaintPad(Graphics g, ArcadeGame game, int i, RectangleF box)
        {
            // The pad named by Flash is brightened toward white and gets a translucent halo; the
            // others are darkened toward black.
            bool lit = game.Flash == i;
            Color color = lit ? Art.Mix(Pads[i], Color.White, .45f) : Art.Mix(Pads[i], Color.Black, .55f);
            if (lit) { RectangleF glow = box; glow.Inflate(box.Width * .08f, box.Height * .08f); using (Brush halo = new SolidBrush(Color.FromArgb(90, Pads[i]))) g.FillEllipse(halo, glow); }
            using (GraphicsPath shape = Art.Round(box, Math.Min(box.Width, box.Height) * .3f))
            {
                using (Brush pad = new SolidBrush(color)) g.FillPath(pad, shape);
                using (Pen edge = new Pen(Color.FromArgb(30, 20, 30), 3)) g.DrawPath(edge, shape);
            }
            // Pad numbers 1-4 appear only while State is 1 and the round is still running.
            if (game.State == 1 && !game.Finished) Art.Text(g, (i + 1).ToString(), Math.Min(box.Width, box.Height) * .25f, Color.FromArgb(160, 255, 255, 255), box, FontStyle.Bold);
        }

        private void PaintTile(Graphics g, ArcadeGame game, int i, RectangleF box)
        {
            using (Brush tile = new SolidBrush(Color.FromArgb(54, 46, 62))) g.FillRectangle(tile, box);
            using (Pen edge = new Pen(Color.FromArgb(20, 16, 24), 2)) g.DrawRectangle(edge, box.X, box.Y, box.Width, box.Height);
            float x = box.X + box.Width / 2, y = box.Y + box.Height / 2;
            // Lit tiles draw their paths gold and the rest grey; the path width is 18% of the
            // tile's shorter side.
            using (Pen path = new Pen(game.Lit[i] ? Color.FromArgb(255, 206, 90) : Color.FromArgb(130, 120, 140), Math.Min(box.Width, box.Height) * .18f))
            {
                path.StartCap = LineCap.Round;
                // Side mask: 1 up, 2 right, 4 down, 8 left.
                if ((game.Tiles[i] & 1) != 0) g.DrawLine(path, x, y, x, box.Top);
                // Each set bit draws a spoke from the centre to that side, so mask 5 draws a
                // straight vertical path and mask 6 an elbow to the right and down.
                if ((game.Tiles[i] & 2) != 0) g.DrawLine(path, x, y, box.Right, y);
                if ((game.Tiles[i] & 4) != 0) g.DrawLine(path, x, y, x, box.Bottom);
                if ((game.Tiles[i] & 8) != 0) g.DrawLine(path, x, y, box.Left, y);
            }
        }

        private void PaintEnds(Graphics g, ArcadeGame game)
        {
            // The candle feeds tile 3 from the left; the lantern waits right of tile 8.
            RectangleF feed = Box(Cell(3, 3)), goal = Box(Cell(3, 8));
            // Every candle and lantern size derives from 16% of a tile's height.
            float unit = feed.Height * .16f;
            using (Brush wax = new SolidBrush(Color.FromArgb(245, 236, 214))) g.FillRectangle(wax, feed.Left - unit * 3, feed.Top + feed.Height / 2 - unit * .4f, unit * 1.2f, unit * 2.5f);
            using (Brush flame = new SolidBrush(Color.FromArgb(255, 170, 40))) g.FillEllipse(flame, feed.Left - unit * 2.95f, feed.Top + feed.Height / 2 - unit * 1.5f, unit * 1.1f, unit * 1.2f);
            // The wire runs from the candle to the left edge of the feed tile at its vertical
            // middle, where a tile spoke toward the left side would meet it.
            using (Pen wire = new Pen(Color.FromArgb(255, 206, 90), unit * .6f)) g.DrawLine(wire, feed.Left - unit * 1.8f, feed.Top + feed.Height / 2, feed.Left, feed.Top + feed.Height / 2);
            RectangleF lantern = new RectangleF(goal.Right + unit * .8f, goal.Top + goal.Height / 2 - unit * 1.5f, unit * 2.2f, unit * 3);
            // A won game lights the lantern and adds a halo around it.
            if (game.Won) using (Brush halo = new SolidBrush(Color.FromArgb(110, 255, 210, 100))) g.FillEllipse(halo, lantern.X - unit * 1.5f, lantern.Y - unit * 1.2f, lantern.Width + unit * 3, lantern.Height + unit * 2.4f);
            using (Brush glass = new SolidBrush(game.Won ? Color.FromArgb(255, 220, 110) : Color.FromArgb(90, 80, 70))) g.FillRectangle(glass, lantern);
            using (Pen frame = new Pen(Color.FromArgb(40, 30, 20), 3)) g.DrawRectangle(frame, lantern.X, lantern.Y, lantern.Width, lantern.Height);
        }

        private static PointF[] Star(float x, float y, float r)
        {
            PointF[] points = new PointF[10];
            // Ten points, starting at the top and stepping 36 degrees clockwise on screen,
            // alternate between the full radius and 45% of it to form a five-pointed star.
            for (int i = 0; i < 10; i++) { double a = -Math.PI / 2 + i * Math.PI / 5; float d = i % 2 == 0 ? r : r * .45f; points[i] = new PointF(x + (float)Math.Cos(a) * d, y + (float)Math.Sin(a) * d); }
            return points;
        }

        private static PointF[] Heart(float x, float y, float r)
        {
            PointF[] points = new PointF[24];
            for (int i = 0; i < 24; i++)
            {
                // Samples the heart curve at 24 steps of 15 degrees, with y negated for screen
                // coordinates.
                double t = i * Math.PI / 12;
                // At t = 0 the point lies .3125r above the centre, forming the notch; at t = pi it
                // lies 1.0625r below, forming the tip.
                points[i] = new PointF(x + (float)(Math.Pow(Math.Sin(t), 3) * r), y - (float)((13 * Math.Cos(t) - 5 * Math.Cos(2 * t) - 2 * Math.Cos(3 * t) - Math.Cos(4 * t)) / 16 * r));
            }
            return points;
        }
    }
}
