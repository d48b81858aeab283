/*
 * Calculate lays evenly spaced ticks over a range, rounding the step up to 1, 2 or 5 times a power
 * of ten. SuggestFormat then reads the gap between the first two ticks to choose how many decimals
 * to show.
 */
using System;
using System.Collections.Generic;

namespace LanteTra.UserControls;

/// <summary>
/// Helpers for generating nicely rounded axis ticks (step 1 / 2 / 5 × 10^n) across a range.
/// </summary>
internal static class PlotAxisTicks
{
    public static IReadOnlyList<double> Calculate(double minimum, double maximum, int maxTickCount)
    {
        if (maxTickCount < 2)
        {
            maxTickCount = 2;
        }

        double span = maximum - minimum;
        if (!double.IsFinite(span) || span <= 0)
        {
            return [minimum];
        }

        // Spreads the span over maxTickCount ticks, then rounds the step up; span 10 with 5 ticks
        // gives 2.5, which becomes 5.
        double step = NiceStep(span / (maxTickCount - 1));
        // The first tick is the smallest multiple of step at or above minimum.
        double first = Math.Ceiling(minimum / step) * step;
        List<double> ticks = new(maxTickCount + 1);
        for (int i = 0; i <= maxTickCount + 1; i++)
        {
            double value = first + (i * step);
            // The small tolerance keeps a tick that lands on maximum despite rounding error.
            if (value > maximum + (step * 1e-6))
            {
                break;
            }

            // Snaps rounding residue near zero to exactly 0.
            ticks.Add(Math.Abs(value) < step * 1e-6 ? 0 : value);
        }

        return ticks.Count > 0 ? ticks : [minimum, maximum];
    }

    private static double NiceStep(double rawStep)
    {
        double exponent = Math.Floor(Math.Log10(rawStep));
        double fraction = rawStep / Math.Pow(10, exponent);
        // For rawStep 0.3, exponent is -1 and fraction is 3, so the step becomes 0.5.
        double nice = fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 5 ? 5 : 10;
        return nice * Math.Pow(10, exponent);
    }

    public static string SuggestFormat(IReadOnlyList<double> ticks)
    {
        if (ticks.Count < 2)
        {
            return "0.##";
        }

        double step = Math.Abs(ticks[1] - ticks[0]);
        if (step <= 0 || !double.IsFinite(step))
        {
            return "0.##";
        }

        // For a step of 0.05, -log10 gives 1.3, which rounds up to 2 decimals, "0.00"; steps of 1
        // or more give "0".
        int decimals = (int)Math.Max(0, Math.Ceiling(-Math.Log10(step)));
        return decimals == 0 ? "0" : "0." + new string('0', Math.Min(decimals, 6));
    }
}
