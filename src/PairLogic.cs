/*
 * Provides pure geometry helpers that place two buddy windows inside a bounding rectangle (left,
 * top, right, bottom), plus choosing the next moment and easing a hug. Every position result
 * passes through Clamp, which keeps it in bounds and turns NaN or infinity into the low bound.
 */
using System;

namespace ZalveRia
{
    internal static class PairLogic
    {
        internal static double Clamp(double value, double low, double high)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return low;
            // If high is below low, low wins: Clamp(5, 10, 3) gives 10.
            return Math.Max(low, Math.Min(Math.Max(low, high), value));
        }

        internal static double[] Meeting(double left, double top, double right, double bottom,
            double fx, double fy, double fw, double fh, double rx, double ry, double rw, double rh, bool close)
        {
            // The f and r windows meet at the midpoint of their centres, standing field apart: 22%
            // of the wider width when close, else 36%. Example: widths 200, close, mid 500 gives f
            // at x 356 and r at x 444.
            double half = Math.Max(fw, rw);
            double fcx = fx + fw / 2.0, rcx = rx + rw / 2.0;
            double mid = (fcx + rcx) / 2.0, field = half * (close ? 0.22 : 0.36);
            mid = Clamp(mid, left + field + fw / 2.0, right - field - rw / 2.0);
            // Both sets of feet align on the average bottom edge.
            double bottomY = Clamp((fy + fh + ry + rh) / 2.0, top + Math.Max(fh, rh), bottom);
            double fxOut = Clamp(mid - field - fw / 2.0, left, right - fw);
            double rxOut = Clamp(mid + field - rw / 2.0, left, right - rw);
            double fyOut = Clamp(bottomY - fh, top, bottom - fh);
            double ryOut = Clamp(bottomY - rh, top, bottom - rh);
            return new double[] { fxOut, fyOut, rxOut, ryOut };
        }

        internal static double[] Follow(double left, double top, double right, double bottom,
            double lx, double ly, double lw, double lh, int direction, double fw, double fh)
        {
            // The follower stands behind the leader, 48% of their combined widths from the
            // leader's centre, and moves in front if that would leave the bounds. Example: lx 400,
            // widths 200, direction 1 gives x 208.
            double distance = (lw + fw) * 0.48;
            double lcx = lx + lw / 2.0;
            double x = lcx - (direction >= 0 ? 1 : -1) * distance - fw / 2.0;
            if (x < left || x > right - fw) x = lcx + (direction >= 0 ? 1 : -1) * distance - fw / 2.0;
            return new double[] { Clamp(x, left, right - fw), Clamp(ly + lh - fh, top, bottom - fh) };
        }

        internal static int NextMoment(int choice, int previous, int count)
        {
            // Gives a 1-based index that skips previous: with count 5 and previous 3, choices 0 to
            // 3 give 1, 2, 4 and 5.
            int next = 1 + choice;
            if (previous >= 1 && previous <= count && next >= previous) next++;
            return next;
        }

        internal static double HugAmount(double elapsed, double duration)
        {
            // Rises over the first 1.2 seconds and falls over the last second. Example: with
            // duration 5, elapsed 0.6 and elapsed 4.5 both give 0.5.
            return Clamp(Math.Min(elapsed / 1.2, duration - elapsed), 0.0, 1.0);
        }
    }
}
