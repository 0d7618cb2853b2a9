/*
 * Layers the furniture picked by a bit mask into a new 480×300 bitmap, taken from the Halloween or
 * the everyday asset folder; the caller must dispose it.
 */
using System.Drawing;

namespace ZalveRia
{
    internal static class HomeArt
    {
        internal static Bitmap Create(int mask)
        {
            var bitmap = new Bitmap(480, 300);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                // Only bits 0–3 are read, and item 2 is drawn before item 1, so item 1 covers it.
                int[] order = { 0, 2, 1, 3 };
                foreach (int index in order)
                {
                    if ((mask & (1 << index)) == 0) continue;
                    using (var image = Image.FromFile(Paths.Asset((SoftTheme.Halloween ? "halloween/furniture/" : "home/") + LifeRules.HomeKeys[index] + ".png")))
                        g.DrawImageUnscaled(image, 0, 0);
                }
            }
            return bitmap;
        }
    }
}
