namespace GalbeTor.Core.Detailing;

/// <summary>Current high-level schedule selection used by drawing inspectors.</summary>
public sealed record ScheduleSelection(string Kind, string ElementKey, int Group,
	bool Dimensions, bool Recap);

/// <summary>One formatted schedule row while retaining its typed source row.</summary>
public sealed record DrawingScheduleRow(string[] Cells, BarBendingScheduleRow? Bar = null,
	MeshCutListEntry? Cut = null);

/// <summary>Formatted schedule table with optional totals and recap.</summary>
public sealed record DrawingSchedule(string Title, string[] Headers, double[] ColumnWeights,
	IReadOnlyList<DrawingScheduleRow> Rows, string Totals, bool ShowDimensions)
{
	/// <summary>Optional current drawing selection from which this schedule was built.</summary>
	public ScheduleSelection? Selection { get; init; }

	/// <summary>Optional compact recap schedule.</summary>
	public DrawingSchedule? Recap { get; init; }
}
