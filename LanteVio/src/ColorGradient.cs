/*
 * Maps a value from 0 to 1 onto a colour ramp that runs red, yellow, green, cyan, blue, in four
 * equal quarters, with no channel brighter than 191.
 */
using System.Drawing;

namespace LanteVio
{
    public static class ColorGradient
    {
        public static Color GetColor(double value)
        {
            // Values outside 0 to 1 give the same red as 0. NaN fails every comparison below and
            // ends up blue.
            if (value < 0 || value > 1)
                return Color.FromArgb(191, 0, 0);
            double partial = 1.0/4;
            // In each quarter one channel moves linearly between 0 and 191. For example, 0.125
            // gives (0.125 / 0.25) * 191 = 95.5, truncated to 95, so the result is (191, 95, 0).
            if (value <= partial * 1)
                return Color.FromArgb(191, (int)((value - partial * 0) / partial * 191), 0);
            if (value <= partial * 2)
                return Color.FromArgb((int)(191-((value - partial * 1) / partial * 191)), 191, 0);
            if (value <= partial * 3)
                return Color.FromArgb(0, 191, (int)((value - partial * 2) / partial * 191));
            if (value <= partial * 4)
                return Color.FromArgb(0, (int)(191 - ((value - partial * 3) / partial * 191)), 191);
            // Only NaN reaches this line, since every other value has already matched a branch or
            // been treated as out of range.
            return Color.FromArgb(0, 0, 191);
        }
    }
}
