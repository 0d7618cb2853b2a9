/*
 * Drawing helpers shared by the interface: a display scale read once from the screen, a
 * rounded-rectangle path, centered text, HTML color parsing with a fallback, and linear color
 * blending.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ZalveRia
{
    internal static class Art
    {
        /// <summary>
        /// Set once from the screen's horizontal DPI and clamped to 1–2.5: 96 DPI gives 1, 144
        /// gives 1.5, and 288 is capped at 2.5.
        /// </summary>
        internal static readonly float Dpi = GetDpi();

        private static float GetDpi()
        {
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                return Math.Max(1f, Math.Min(2.5f, g.DpiX / 96f));
            }
        }

        internal static GraphicsPath Round(RectangleF r, float radius)
        {
            float diameter = radius * 2f;
            // Four quarter arcs run clockwise from the top-left corner, and the straight edges
            // join them. A radius above half the shorter side makes the corner arcs overlap.
            GraphicsPath path = new GraphicsPath();
            path.AddArc(r.Left, r.Top, diameter, diameter, 180f, 90f);
            path.AddArc(r.Right - diameter, r.Top, diameter, diameter, 270f, 90f);
            path.AddArc(r.Right - diameter, r.Bottom - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(r.Left, r.Bottom - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        internal static void Text(Graphics g, string text, float size, Color color, RectangleF rect, FontStyle style)
        {
            // The size is in pixels, not points, and the font, brush and format are created and
            // disposed on every call.
            using (Font font = new Font("Tahoma", size, style, GraphicsUnit.Pixel))
            using (Brush brush = new SolidBrush(color))
            using (StringFormat format = new StringFormat())
            {
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                format.Trimming = StringTrimming.EllipsisCharacter;
                g.DrawString(text, font, brush, rect, format);
            }
        }

        internal static Color ColorFrom(string value, Color fallback)
        {
            try
            {
                Color color = ColorTranslator.FromHtml(value);
                // Any parsed alpha is replaced by full opacity; an empty result or a parse
                // exception returns the fallback.
                return color.IsEmpty ? fallback : Color.FromArgb(255, color);
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        internal static Color Mix(Color a, Color b, float t)
        {
            // Each channel is interpolated and truncated, and alpha is 255. With t = 0.5, (0,0,0)
            // toward (255,100,10) gives (127,50,5).
            return Color.FromArgb(
                (int)(a.R + (b.R - a.R) * t),
                (int)(a.G + (b.G - a.G) * t),
                (int)(a.B + (b.B - a.B) * t));
        }
    }
}
