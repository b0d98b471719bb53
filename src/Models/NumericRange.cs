/*
 * An immutable closed interval of doubles, built directly or parsed from "min,max" text.
 */
using System;

namespace CytaVex.Apps.MVVM.Models;

public class NumericRange
{
    public NumericRange(double min, double max)
    {
        if (min > max)
        {
            // Equal bounds are allowed, giving a one-value range.
            throw new ArgumentException("Min should be less than or equal to Max.");
        }
        Min = min;
        Max = max;
    }

    public double Min { get; }
    public double Max { get; }

    public static NumericRange Parse(string range)
    {
        var parts = range.Split(',');
        // "0,10" gives 0 to 10; "1,2,3" or a non-numeric part throws.
        if (parts.Length != 2 || !double.TryParse(parts[0], out var min) || !double.TryParse(parts[1], out var max))
        {
            throw new FormatException("Range must be in format 'min,max'.");
        }

        return new NumericRange(min, max);
    }

    public bool Contains(double value)
    {
        // Both ends are inclusive.
        return value >= Min && value <= Max;
    }
}
