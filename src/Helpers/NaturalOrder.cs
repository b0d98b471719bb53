using System;
using System.Collections.Generic;
using System.Globalization;

namespace CytaVex.Apps.MVVM.Helpers;

/// <summary>
/// Orders names the way a person counts, not character by character: <c>batiment 2</c>
/// before <c>batiment 10</c>, and <c>B2</c> before <c>B7</c>. Plain string order ranks
/// B1, B10, B11, B2 — wrong for street numbers, bank slots and building names, which all
/// end in numbers a reader expects to climb.
///
/// Each name is read as alternating runs of letters and digits; digit runs compare by
/// value, everything else character by character.
/// </summary>
public static class NaturalOrder
{
    /// <summary>The shared comparer; reuse it rather than allocating one per sort.</summary>
    public static IComparer<string> Comparer { get; } = new NaturalComparer();

    private sealed class NaturalComparer : IComparer<string>
    {
        public int Compare(string left, string right)
        {
            // The same reference, including both null, compares equal.
            if (ReferenceEquals(left, right))
            {
                return 0;
            }
            // Null and empty rank equal, and before any non-empty name.
            if (string.IsNullOrEmpty(left))
            {
                return string.IsNullOrEmpty(right) ? 0 : -1;
            }
            if (string.IsNullOrEmpty(right))
            {
                return 1;
            }

            int i = 0, j = 0;
            while (i < left.Length && j < right.Length)
            {
                // A run compares by value only when both sides sit on a digit; a digit against a
                // letter goes to the character comparison.
                if (char.IsDigit(left[i]) && char.IsDigit(right[j]))
                {
                    ReadOnlySpan<char> digitsLeft = DigitRun(left, ref i);
                    ReadOnlySpan<char> digitsRight = DigitRun(right, ref j);
                    int byValue = CompareDigitRuns(digitsLeft, digitsRight);
                    if (byValue != 0)
                    {
                        return byValue;
                    }
                    // Equal runs such as "007" and "7" move each index past its own run, and the
                    // comparison carries on.
                    continue;
                }

                int byChar = CompareChar(left[i], right[j]);
                if (byChar != 0)
                {
                    return byChar;
                }
                ++i;
                ++j;
            }

            // One name is a prefix of the other — the shorter one sorts first.
            return (left.Length - i).CompareTo(right.Length - j);
        }

        private static ReadOnlySpan<char> DigitRun(string value, ref int index)
        {
            int start = index;
            while (index < value.Length && char.IsDigit(value[index]))
            {
                ++index;
            }
            return value.AsSpan(start, index - start);
        }

        /// <summary>
        /// Compares two digit runs by numeric value without parsing them, so a run longer
        /// than an <see cref="int"/> still orders — apartment and slot references are free
        /// text and can be arbitrarily long. Leading zeros carry no value.
        /// </summary>
        private static int CompareDigitRuns(ReadOnlySpan<char> left, ReadOnlySpan<char> right)
        {
            // An all-zero run trims to empty, so it equals zero at any length.
            ReadOnlySpan<char> meaningfulLeft = left.TrimStart('0');
            ReadOnlySpan<char> meaningfulRight = right.TrimStart('0');

            if (meaningfulLeft.Length != meaningfulRight.Length)
            {
                // More significant digits means a larger value: "100" beats "99" because it has 3
                // digits against 2.
                return meaningfulLeft.Length.CompareTo(meaningfulRight.Length);
            }
            // At the same length, ordinal digit order equals numeric order.
            return meaningfulLeft.SequenceCompareTo(meaningfulRight);
        }

        /// <summary>
        /// Case- and accent-insensitive comparison of two characters.
        /// </summary>
        private static int CompareChar(char left, char right)
        {
            // Culture-sensitive, so letter order can shift with the user's culture.
            return string.Compare(
                left.ToString(), right.ToString(),
                CultureInfo.CurrentCulture,
                CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
        }
    }
}
