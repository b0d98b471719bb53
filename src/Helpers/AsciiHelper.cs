/*
 * Advances a letter sequence like an odometer: the rightmost letter below Z increments and each Z
 * after it resets to A.
 */
using System;

namespace CytaVex.Apps.MVVM.Helpers;
public static class AsciiHelper
{
    public static string IncrementLetterSequence(string lastName)
    {
        if (String.IsNullOrEmpty(lastName))
            return "A";

        char[] letters = lastName.ToCharArray();
        for (int i = letters.Length - 1; i >= 0; i--)
        {
            if (letters[i] < 'Z')
            {
                letters[i]++;
                return new string(letters);
            }

            letters[i] = 'A';
        }

        // All letters were Z, so "ZZ" becomes "AAA".
        return "A" + new string(letters);
    }
}
