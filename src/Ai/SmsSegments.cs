using System;
using System.Linq;

namespace CytaVex.Ai;

/// <summary>
/// Text-message arithmetic. Text in the GSM 7-bit alphabet fits 160 characters in one segment and
/// 153 per segment once split, its extension characters counting twice; any other text 70 and 67.
/// </summary>
public static class SmsSegments
{
    /// <summary>The price of one segment.</summary>
    public const decimal PricePerSegment = 0.05m;

    private const string Basic =
        "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?" +
        "¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";

    private const string Extension = "\f^{}\\[~]|€";

    public static bool IsGsm(string text)
        => string.IsNullOrEmpty(text) || text.All(ch => Basic.Contains(ch) || Extension.Contains(ch));

    /// <summary>How many segments the text takes; none when it is empty.</summary>
    public static int Count(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;

        var gsm = IsGsm(text);
        var length = gsm ? text.Sum(ch => Extension.Contains(ch) ? 2 : 1) : text.Length;
        var (single, split) = gsm ? (160, 153) : (70, 67);
        return length <= single ? 1 : (int)Math.Ceiling(length / (double)split);
    }

    public static decimal Cost(string text) => Count(text) * PricePerSegment;
}
