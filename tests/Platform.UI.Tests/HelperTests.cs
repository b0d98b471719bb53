/*
 * Tests for natural name ordering, accent- and case-folded search, inline markup parsing,
 * letter-sequence naming, stream and byte conversion, and the TextBox cut and paste helpers. The
 * pure helpers run as plain xUnit tests. The clipboard test needs the headless platform and waits
 * through an async Pump, because cut and paste finish on the dispatcher.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CytaVex.Apps.MVVM.Helpers;
using CytaVex.Print.Documents;
using Xunit;

namespace Platform.UI.Tests;

public class HelperTests
{
    [Theory]
    [InlineData("B2", "B10", -1)]            // digit runs compare by value
    [InlineData("batiment 10", "batiment 9", 1)]
    [InlineData("100", "99", 1)]             // more significant digits wins
    [InlineData("B007", "B7", 0)]            // leading zeros carry no value
    [InlineData("lot 00", "lot 0", 0)]       // all-zero runs equal zero
    [InlineData("123456789012345678901", "123456789012345678902", -1)] // longer than a long
    [InlineData("abc", "ABCd", -1)]          // case-insensitive, prefix first
    [InlineData("Étage", "etage", 0)]        // accent-insensitive
    [InlineData("a1", "ab", -1)]             // digit against letter compares by character
    [InlineData(null, "", 0)]
    [InlineData("", "a", -1)]
    [InlineData("a", null, 1)]
    public void NaturalOrder_compares_names_as_a_person_counts(string left, string right, int expected)
    {
        // Checking both argument orders confirms the comparer is antisymmetric. Only the sign is
        // compared because IComparer defines nothing beyond it.
        Assert.Equal(expected, Math.Sign(NaturalOrder.Comparer.Compare(left, right)));
        Assert.Equal(-expected, Math.Sign(NaturalOrder.Comparer.Compare(right, left)));
    }

    [Theory]
    [InlineData("Genève", "geneve", true)]
    [InlineData("geneve", "GENÈVE", true)]
    [InlineData("Château d'eau", "  teau D ", true)]   // only the query is trimmed
    [InlineData("Genève", "genf", false)]
    [InlineData("anything", "   ", true)]              // a blank query matches all
    [InlineData(null, "a", false)]
    public void SearchText_matches_folded_substrings(string text, string typed, bool expected)
    {
        Assert.Equal(expected, SearchText.Matches(text, typed));
    }

    [Fact]
    public void DocumentInlineMarkup_keeps_a_blank_token_as_text()
    {
        // Blank content between the braces is not a token, so the whole input comes back as one
        // plain span with no argument.
        var span = Assert.Single(DocumentInlineMarkup.Parse("a {{ }} b"));
        Assert.Equal(new InlineSpan(InlineKind.Plain, "a {{ }} b", null), span);
    }

    [Theory]
    [InlineData(null, "A")]
    [InlineData("", "A")]
    [InlineData("A", "B")]
    [InlineData("AZ", "BA")]
    [InlineData("AZZ", "BAA")]
    [InlineData("ZZ", "AAA")]
    public void AsciiHelper_gives_the_next_letter_name(string last, string expected)
    {
        // Z carries into the next letter and an all-Z sequence grows by one letter, so "AZ" gives
        // "BA" and "ZZ" gives "AAA".
        Assert.Equal(expected, AsciiHelper.IncrementLetterSequence(last));
    }

    [Fact]
    public async Task StreamBytesConvert_reads_a_seekable_stream_from_its_start()
    {
        // A fixed seed keeps the 200,000 bytes the same on every run.
        var bytes = new byte[200_000];
        new Random(1).NextBytes(bytes);
        using var stream = bytes.ToStream();
        // Reading a byte and then seeking to the end moves the position away from 0, so a full
        // match shows the conversion reads from the start.
        stream.ReadByte();
        stream.Seek(0, SeekOrigin.End);

        Assert.Equal(bytes, await stream.ToByteArrayAsync());
        await Assert.ThrowsAsync<ArgumentNullException>(() => ((Stream)null!).ToByteArrayAsync());
        Assert.Throws<ArgumentNullException>(() => ((byte[])null!).ToStream());
    }

    [AvaloniaFact]
    public async Task TextBoxContextMenuHelper_cuts_and_pastes_over_a_backward_selection()
    {
        var box = new TextBox { Text = "0123456789" };
        var window = new Window { Content = box };
        window.Show();
        // Start after end makes a backward selection covering indices 3 to 7. Cutting "34567" from
        // "0123456789" leaves "01289".
        box.SelectionStart = 8;
        box.SelectionEnd = 3;

        TextBoxContextMenuHelper.CutContent(box);
        await Pump(() => box.Text == "01289");
        Assert.Equal("01289", box.Text);
        Assert.Equal("34567", await window.Clipboard!.GetTextAsync());

        await window.Clipboard.SetTextAsync("abc");
        // The backward selection covers "12" in "01289". Pasting "abc" over it gives "0abc89",
        // with the caret after the paste at index 4.
        box.SelectionStart = 3;
        box.SelectionEnd = 1;
        TextBoxContextMenuHelper.PasteContent(box);
        await Pump(() => box.Text == "0abc89");
        Assert.Equal("0abc89", box.Text);
        Assert.Equal(4, box.CaretIndex);

        await window.Clipboard.SetTextAsync("   ");
        TextBoxContextMenuHelper.PasteContent(box);
        // Pump is given a condition that never holds, so it runs all its rounds and any late
        // change would show; a blank clipboard leaves the text alone.
        await Pump(() => false);
        Assert.Equal("0abc89", box.Text);
    }

    /// <summary>
    /// Runs at most 20 rounds, awaiting a 5 ms delay instead of blocking the thread, so async
    /// clipboard work can complete between rounds.
    /// </summary>
    private static async Task Pump(Func<bool> until)
    {
        for (var i = 0; i < 20 && !until(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(5);
        }
    }
}
