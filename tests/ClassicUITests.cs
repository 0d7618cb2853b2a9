/*
 * Tests the SoftTheme styling and the custom-painted WinForms controls. SoftTheme's static Dark
 * and Halloween flags are shared by every test in the "Forms" collection, so the constructor and
 * Dispose reset both flags to false around each test. At renders a control into a bitmap and reads
 * one pixel, which is how all painting is checked. Freed tells whether a bitmap has been disposed.
 * The fade tests show a real form and pump Application.DoEvents so its timer can run.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace ZalveRia.Tests
{
    [Collection("Forms")]
    public class ClassicUITests : IDisposable
    {
        public ClassicUITests() { SoftTheme.Dark = false; SoftTheme.Halloween = false; }
        public void Dispose() { SoftTheme.Dark = false; SoftTheme.Halloween = false; }

        private static Color At(Control c, int x, int y)
        {
            // DrawToBitmap paints the control offscreen at its current size. The bitmap is
            // disposed as soon as the pixel has been read.
            using (Bitmap b = new Bitmap(c.Width, c.Height)) { c.DrawToBitmap(b, new Rectangle(0, 0, c.Width, c.Height)); return b.GetPixel(x, y); }
        }
        /// <summary>
        /// Reading Width of a disposed GDI+ Bitmap throws ArgumentException, which the catch treats
        /// as freed. Width is never negative, so a live bitmap returns false.
        /// </summary>
        private static bool Freed(Bitmap b) { try { return b.Width < 0; } catch (ArgumentException) { return true; } }

        [Fact]
        public void ApplyRestylesPlainControlsAndLeavesCustomPaintedOnesAlone()
        {
            SoftTheme.Halloween = true;
            using (Form form = new Form())
            {
                Panel plain = new Panel { BackColor = Color.Red };
                OverviewCard card = new OverviewCard { Fill = Color.Red };
                ClassicTitle title = new ClassicTitle(); Label header = new Label(); title.Controls.Add(header);
                Button button = new Button(); OverviewButton own = new OverviewButton();
                Label muted = new Label { ForeColor = SoftTheme.Muted }, text = new Label { ForeColor = Color.Red };
                form.Controls.AddRange(new Control[] { plain, card, title, button, own, muted, text });
                // Apply runs twice, so the checks also cover a second pass over controls that are
                // already styled.
                SoftTheme.Apply(form); SoftTheme.Apply(form);
                Assert.Equal(SoftTheme.Paper, plain.BackColor);
                // OverviewCard keeps its own Fill, and OverviewButton keeps Standard style and its
                // own back colour, because both paint themselves.
                Assert.Equal(Color.Red, card.Fill);
                // The title becomes transparent, while the label inside it takes HeaderText.
                Assert.Equal(Color.Transparent, title.BackColor);
                Assert.Equal(SoftTheme.HeaderText, header.ForeColor);
                Assert.Equal(FlatStyle.Flat, button.FlatStyle); Assert.Equal(SoftTheme.Surface, button.BackColor);
                Assert.Equal(FlatStyle.Standard, own.FlatStyle); Assert.NotEqual(SoftTheme.Surface, own.BackColor);
                // A label already set to Muted keeps that colour. Any other fore colour, red here,
                // becomes Ink.
                Assert.Equal(SoftTheme.Muted, muted.ForeColor); Assert.Equal(SoftTheme.Ink, text.ForeColor);
            }
        }

        // Corner pixels of the two rings: outer top-left, inner top-left, outer bottom-right, inner bottom-right.
        [Theory]
        [InlineData(false, false, "Highlight", "LightEdge", "Deep", "Shadow")]
        [InlineData(true, false, "Deep", "Shadow", "Highlight", "LightEdge")]
        [InlineData(false, true, "LightEdge", "Highlight", "Deep", "Shadow")]
        [InlineData(true, true, "Shadow", "Deep", "Highlight", "LightEdge")]
        public void FrameIsRaisedOrSunken(bool pressed, bool field, string outerLit, string innerLit, string outerDark, string innerDark)
        {
            // Reads SoftTheme's non-public static colour properties by name, so InlineData can
            // name them as strings. Colours are compared through ToArgb because Color equality
            // also compares how a colour was named.
            Func<string, int> argb = name => ((Color)typeof(SoftTheme).GetProperty(name, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null)).ToArgb();
            // The names resolve to different colours in the light and dark themes, so the same
            // mapping is checked under both.
            foreach (bool dark in new[] { false, true })
            {
                SoftTheme.Dark = dark;
                using (Bitmap b = new Bitmap(20, 10))
                {
                    using (Graphics g = Graphics.FromImage(b)) ClassicUI.Frame(g, new Rectangle(0, 0, 20, 10), pressed, field);
                    // In the 20x10 frame, rows 0 and 1 at x 5 are the outer and inner top edges,
                    // row 9 is the outer bottom, and column 18 is the inner right edge. A raised
                    // frame is lit top-left and dark bottom-right. Pressed reverses the two sides,
                    // and field swaps the ring colours within each side.
                    Assert.Equal(new[] { argb(outerLit), argb(innerLit), argb(outerDark), argb(innerDark) },
                        new[] { b.GetPixel(5, 0).ToArgb(), b.GetPixel(5, 1).ToArgb(), b.GetPixel(5, 9).ToArgb(), b.GetPixel(18, 5).ToArgb() });
                }
            }
        }

        [Theory]
        [InlineData(true, true, true)]
        [InlineData(true, false, false)]
        [InlineData(false, true, false)]
        public void OverviewButtonFillsOnlyTheEnabledMainAction(bool filled, bool enabled, bool accent)
        {
            SoftTheme.Dark = true;
            // Only a button that is both filled and enabled shows Accent at (4,10). Empty Text
            // keeps that pixel free of label ink.
            using (OverviewButton b = new OverviewButton { Text = "", Filled = filled, Enabled = enabled, Width = 40, Height = 20 })
                Assert.Equal((accent ? SoftTheme.Accent : SoftTheme.Surface).ToArgb(), At(b, 4, 10).ToArgb());
        }

        [Fact]
        public void CardPaintsItsFillAndSunkenFrameWhenInset()
        {
            using (OverviewCard card = new OverviewCard { Fill = Color.FromArgb(1, 2, 3), Inset = true, Width = 30, Height = 20 })
            {
                Assert.Equal(Color.FromArgb(1, 2, 3).ToArgb(), At(card, 15, 10).ToArgb());
                // Shadow on the top row matches the outer top edge of a pressed field frame in the
                // theory above.
                Assert.Equal(SoftTheme.Shadow.ToArgb(), At(card, 15, 0).ToArgb());
            }
        }

        [Fact]
        public void ThemeFadeEndsByItselfAndFreesItsBitmap()
        {
            using (Form form = new Form { ClientSize = new Size(120, 80), ShowInTaskbar = false })
            {
                form.Show(); Application.DoEvents();
                int before = form.Controls.Count; Bitmap old = new Bitmap(120, 80);
                // Building ThemeFade adds one control to the form. When the fade ends it removes
                // that control and disposes the old bitmap, with no further calls from the test.
                new ThemeFade(form, old);
                Assert.Equal(before + 1, form.Controls.Count);
                Stopwatch clock = Stopwatch.StartNew();
                while (!Freed(old) && clock.ElapsedMilliseconds < 5000) Application.DoEvents();
                Assert.True(Freed(old)); Assert.Equal(before, form.Controls.Count);
            }
        }

        [Fact]
        public void DisposeEndsTheFadeEarlyAndOnlyOnce()
        {
            using (Form form = new Form { ClientSize = new Size(120, 80), ShowInTaskbar = false })
            {
                form.Show(); Application.DoEvents();
                Bitmap old = new Bitmap(120, 80); ThemeFade fade = new ThemeFade(form, old);
                // A second Dispose must not throw. The form had no controls before, so Empty shows
                // the overlay was removed.
                fade.Dispose(); fade.Dispose();
                Assert.True(Freed(old)); Assert.Empty(form.Controls);
            }
        }

        [Fact]
        public void PixelPictureBoxScalesWithoutBlending()
        {
            using (Bitmap tiny = new Bitmap(2, 1))
            using (PixelPictureBox box = new PixelPictureBox { Image = tiny, SizeMode = PictureBoxSizeMode.StretchImage, Width = 100, Height = 50 })
            {
                tiny.SetPixel(0, 0, Color.Black); tiny.SetPixel(1, 0, Color.White);
                // The 2x1 image is stretched to 100 pixels wide, so x 48 falls in the left half
                // and x 52 in the right. Blending would turn the pixels near 50 grey, so exact
                // black and white show nearest-neighbour scaling.
                Assert.Equal(Color.Black.ToArgb(), At(box, 48, 25).ToArgb());
                Assert.Equal(Color.White.ToArgb(), At(box, 52, 25).ToArgb());
            }
        }

        [Fact]
        public void SliceDrawsOneCellOfASheet()
        {
            string path = Path.Combine(Path.GetTempPath(), "classicui-sheet-" + Guid.NewGuid() + ".png");
            using (Bitmap sheet = new Bitmap(512, 512))
            {
                // Only the bottom-right 256x256 quadrant is blue, and the rest of the sheet is
                // red.
                using (Graphics g = Graphics.FromImage(sheet)) { g.Clear(Color.Red); g.FillRectangle(Brushes.Blue, 256, 256, 256, 256); }
                sheet.Save(path);
            }
            using (Bitmap cell = new Bitmap(8, 8))
            {
                // An absolute path passes through Paths.Asset unchanged.
                using (Graphics g = Graphics.FromImage(cell)) { PixelArt.Configure(g); PixelArt.Slice(g, path, 1, 1, new RectangleF(0, 0, 8, 8)); }
                // Both corners of the 8x8 target must be blue. The cell at 1,1 must therefore come
                // from inside the blue quadrant, and no red around it may bleed onto the edges.
                Assert.Equal(Color.Blue.ToArgb(), cell.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), cell.GetPixel(7, 7).ToArgb());
            }
        }
    }
}
