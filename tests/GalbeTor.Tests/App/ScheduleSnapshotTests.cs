/*
 * Builds a schedule snapshot for one element from two bars in different elements and checks that
 * it keeps only that element's bar, with a recap. The local Bar function makes the same L bar
 * twice, changing only the mark and the element group. The family:B1 selection alone therefore
 * decides which row survives.
 */
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.UI.Forms;
using Messages = Localization.Messages;

namespace GalbeTor.Tests.App;

public class ScheduleSnapshotTests
{
    [Fact]
    public void RefreshRebuildsTheRecordedTableForItsElementWithRecap()
    {
        BarCurveDocument Bar(string mark, string member) =>
            BarCurveDocumentFactory.Create(mark, 12, "B500B", 4, BarShapeNames.L, 1000, 400, 0, 24) with { ElementGroup = member };
        var bars = ReinforcementDetailing.Consolidate(BarBendingSchedule.Build([Bar("A1", "B1"), Bar("A2", "B2")]));
        var selection = new ScheduleSelection(ScheduleSnapshot.SelectionKind(ScheduleSnapshot.ReportKind(Messages.ReinforcementDetailsMode())), "family:B1", 0, true, true);

        DrawingSchedule table = ScheduleSnapshot.Build(selection, bars, [], []);

        Assert.Equal(selection, table.Selection);
        Assert.EndsWith("B1", table.Title);
        Assert.Equal("A1", Assert.Single(table.Rows).Cells[0]);
        Assert.Contains(table.Headers, h => h.StartsWith(Messages.DrawingReinforcement));
        // The recap's single row carries, in its third cell, the 4 passed to the factory for each
        // bar.
        Assert.Equal("4", Assert.Single(table.Recap!.Rows).Cells[2]);
        // The schedule build gives meshes to kinds with the bO() prefix only.
        Assert.StartsWith(Messages.bO(), ScheduleSnapshot.SelectionKind(ScheduleSnapshot.ReportKind(Messages.MeshMaterialRecapMode())));
    }
}
