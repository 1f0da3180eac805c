/*
 * Covers three small rules: section labels take the first free label of a numeric or alphabetic
 * sequence, the startup gate opens only on a repeated quiet sighting of one drawing, and CSV text
 * a spreadsheet could read as a formula gets a leading quote.
 */
using GalbeTor.Core.Detailing;

namespace GalbeTor.Tests.Core;

public class DetailingRulesTests
{
    [Fact]
    public void SectionLabelsTakeTheFirstUnusedLabelOfTheirSequence()
    {
        Assert.Equal("2", SectionLabelSequence.Next(new[] { "1", "3" }, "numeric"));
        // With all 26 single letters used, the alphabetic sequence moves on to two letters and
        // gives "AA".
        Assert.Equal("AA", SectionLabelSequence.Next(Enumerable.Range(0, 26).Select(i => ((char)('a' + i)).ToString()), "alphabetic"));
        Assert.Throws<ArgumentException>(() => SectionLabelSequence.Next(Array.Empty<string>(), "roman"));
    }

    [Fact]
    public void StartupGateOpensOnlyOnTheSecondQuiescentSightOfTheSameDrawing()
    {
        var gate = new QuiescentStartupGate<object>();
        var drawing = new object();
        Assert.False(gate.Observe(drawing, true));
        // A busy sighting in between makes the next quiet one count as the first again, so only
        // the fourth call opens the gate.
        Assert.False(gate.Observe(drawing, false));
        Assert.False(gate.Observe(drawing, true));
        Assert.True(gate.Observe(drawing, true));
        // A different drawing starts its own count, so its first quiet sighting does not open the
        // gate.
        Assert.False(gate.Observe(new object(), true));
    }

    [Fact]
    public void SpreadsheetTextThatCouldRunAsAFormulaIsQuoted()
    {
        Assert.Equal("'=SUM(A1)", SpreadsheetCsv.Text("=SUM(A1)"));
        // Text that starts with a space and then a minus is quoted too, while plain text passes
        // unchanged.
        Assert.Equal("' -1", SpreadsheetCsv.Text(" -1"));
        Assert.Equal("Bar 12", SpreadsheetCsv.Text("Bar 12"));
    }
}
