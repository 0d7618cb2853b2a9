/*
 * Gives a borderless, topmost tool window whose pixels come from an off-screen per-pixel-alpha
 * bitmap instead of normal painting. Subclasses implement Draw, and callers run Present to redraw.
 * Present sizes a cached bitmap to the form, clears it, hands it to Draw, then passes it with the
 * form's position to Native.UpdateSurface. MoveLayer and BlockClicks change position and
 * click-through without activating the window. When a subclass reports Passive, the window is
 * created with the no-activate style, shown without activation, and refuses mouse activation.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace ZalveRia
{
    internal abstract class AlphaForm : Form
    {
        private const int WsExToolWindow = 0x80;
        private const int WsExLayered = 0x80000;
        private const int WsExNoActivate = 0x8000000;
        private const long WsExTransparent = 0x20L;
        private const uint SwpNoSize = 0x1;
        private const uint SwpNoMove = 0x2;
        private const uint SwpNoZOrder = 0x4;
        private const uint SwpNoActivate = 0x10;
        private const uint SwpFrameChanged = 0x20;
        private const int WmMouseActivate = 0x21;
        private const int MaNoActivate = 3;

        /// <summary>
        /// Kept between Present calls and rebuilt only when the form's size changes; released in
        /// Dispose.
        /// </summary>
        private Bitmap canvas;

        protected abstract void Draw(Graphics g);

        /// <summary>
        /// Read by CreateParams, ShowWithoutActivation and WndProc; CreateParams applies only when
        /// the handle is built, so a later change reaches WndProc but not the window's extended
        /// style.
        /// </summary>
        protected virtual bool Passive
        {
            get { return false; }
        }

        protected override bool ShowWithoutActivation
        {
            get { return Passive; }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // The layered style carries the per-pixel alpha surface, and the tool-window style
                // keeps the window out of Alt+Tab.
                cp.ExStyle |= WsExLayered | WsExToolWindow;
                if (Passive)
                {
                    cp.ExStyle |= WsExNoActivate;
                }
                return cp;
            }
        }

        protected AlphaForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            TopMost = true;
        }

        internal void BlockClicks(bool pass)
        {
            long style = Native.GetExtendedStyle(Handle).ToInt64();
            // True adds the transparent extended style so clicks fall through to windows beneath;
            // false removes it. The frame-changed SetWindowPos, which moves, sizes, reorders and
            // activates nothing, makes the new style take effect.
            Native.SetExtendedStyle(Handle, new IntPtr(pass ? style | WsExTransparent : style & ~WsExTransparent));
            Native.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, SwpNoSize | SwpNoMove | SwpNoZOrder | SwpNoActivate | SwpFrameChanged);
        }

        internal void MoveLayer(double x, double y)
        {
            // Math.Round rounds halves to even, so 10.5 lands on 10 and 11.5 on 12.
            Native.SetWindowPos(Handle, IntPtr.Zero, (int)Math.Round(x), (int)Math.Round(y), 0, 0, SwpNoSize | SwpNoZOrder | SwpNoActivate);
        }

        internal void Present()
        {
            // Calls before the form is shown or after it is disposed do nothing.
            if (!Visible || IsDisposed)
            {
                return;
            }
            if (canvas == null || canvas.Width != Width || canvas.Height != Height)
            {
                if (canvas != null)
                {
                    canvas.Dispose();
                }
                // The pixel format stores alpha premultiplied with each pixel.
                canvas = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
            }
            using (Graphics g = Graphics.FromImage(canvas))
            {
                // Under SourceCopy the clear resets every pixel to transparent, so nothing from
                // the last frame remains; SourceOver then lets Draw's shapes blend.
                g.CompositingMode = CompositingMode.SourceCopy;
                g.Clear(Color.Transparent);
                g.CompositingMode = CompositingMode.SourceOver;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                Draw(g);
            }
            Native.UpdateSurface(Handle, canvas, Left, Top);
        }

        protected override void WndProc(ref Message m)
        {
            // Answering with MaNoActivate lets a passive window take clicks without pulling focus
            // from the active application.
            if (Passive && m.Msg == WmMouseActivate)
            {
                m.Result = new IntPtr(MaNoActivate);
                return;
            }
            base.WndProc(ref m);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && canvas != null)
            {
                canvas.Dispose();
                canvas = null;
            }
            base.Dispose(disposing);
        }
    }
}
