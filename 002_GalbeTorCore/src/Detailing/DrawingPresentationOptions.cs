namespace GalbeTor.Core.Detailing;

/// <summary>Shared paper-size and scale controls for drawing output.</summary>
public sealed record DrawingPresentationOptions
{
	/// <summary>A colour is written #RRGGBB.</summary>
	public const string ColorPattern = "^#[0-9A-Fa-f]{6}$";

	/// <summary>Denominator used for model-space text and size conversions.</summary>
	public int ScaleDenominator { get; init; } = 100;

	/// <summary>Bar-mark text height on paper, millimetres.</summary>
	public double BarMarkHeightPaperMm { get; init; } = 3.5;

	/// <summary>Distribution-mark text height on paper, millimetres.</summary>
	public double DistributionMarkHeightPaperMm { get; init; } = 3.5;

	/// <summary>Section-mark text height on paper, millimetres.</summary>
	public double SectionMarkHeightPaperMm { get; init; } = 3.5;

	/// <summary>Mesh label height on paper, millimetres.</summary>
	public double MeshTextHeightPaperMm { get; init; } = 3.5;

	/// <summary>Callout text height on paper, millimetres.</summary>
	public double CalloutTextHeightPaperMm { get; init; } = 2.5;

	/// <summary>Callout arrow size on paper, millimetres.</summary>
	public double CalloutArrowPaperMm { get; init; } = 2;

	/// <summary>Callout dash length on paper, millimetres.</summary>
	public double CalloutDashPaperMm { get; init; } = 5;

	/// <summary>Callout gap length on paper, millimetres.</summary>
	public double CalloutGapPaperMm { get; init; } = 2.5;

	/// <summary>Validates every size and the shared scale denominator.</summary>
	public void Validate()
	{
		// A zero or negative denominator would make every scaled size zero or reverse its sign.
		if (ScaleDenominator is < 1 or > 1000) throw new ArgumentException(
			"Scale denominator must be between 1 and 1000.");
		// The IsFinite test is needed because NaN fails every relational pattern, so the range
		// check alone would let it through. Infinities are rejected here too.
		foreach (var value in new[] { BarMarkHeightPaperMm, DistributionMarkHeightPaperMm, SectionMarkHeightPaperMm,
			MeshTextHeightPaperMm, CalloutTextHeightPaperMm, CalloutArrowPaperMm, CalloutDashPaperMm,
			CalloutGapPaperMm }) if (!double.IsFinite(value) || value is < 0.1 or > 10)
			throw new ArgumentException("Drawing text and callout sizes must be 0.1-10 mm on paper.");
	}

	/// <summary>Converts one paper dimension to model units (paper space uses 1:1).</summary>
	public double ModelSize(double paperMm, bool paperSpace = false)
	{
		// Every conversion first validates the whole options record, so a bad value set through
		// init makes this call throw, even when that value is not the size being converted.
		Validate();
		// The argument gets the same 0.1 to 10 mm bound as the stored sizes.
		if (!double.IsFinite(paperMm) || paperMm is < 0.1 or > 10)
			throw new ArgumentOutOfRangeException(nameof(paperMm));
		// Model units are the paper size times the scale denominator, while paper space stays 1:1.
		// For example, 3.5 mm at 1:100 gives 350 model units, and 2.5 mm at 1:50 gives 125.
		return paperMm * (paperSpace ? 1 : ScaleDenominator);
	}

	/// <summary>Applies scaled bar mark text.</summary>
	public BarMarkStyle Marks(BarMarkStyle style, bool section = false, bool paperSpace = false) =>
		style with { TextHeightMm = ModelSize(section ? SectionMarkHeightPaperMm : BarMarkHeightPaperMm, paperSpace) };

	/// <summary>Applies scaled distribution mark text.</summary>
	public BarMarkStyle DistributionMarks(BarMarkStyle style, bool paperSpace = false) =>
		style with { TextHeightMm = ModelSize(DistributionMarkHeightPaperMm, paperSpace) };

	/// <summary>Applies scaled mesh labels.</summary>
	public MeshDisplayStyle Mesh(MeshDisplayStyle style, bool paperSpace = false) =>
		style with { TextHeightMm = ModelSize(MeshTextHeightPaperMm, paperSpace) };

	/// <summary>Applies scaled callout geometry and text.</summary>
	public SectionCalloutStyle Callouts(SectionCalloutStyle style, bool paperSpace = false) => style with {
		TextHeightMm = ModelSize(CalloutTextHeightPaperMm, paperSpace),
		ArrowSizeMm = ModelSize(CalloutArrowPaperMm, paperSpace),
		DashMm = ModelSize(CalloutDashPaperMm, paperSpace),
		GapMm = ModelSize(CalloutGapPaperMm, paperSpace)
	};

	/// <summary>Links a paper title block to the shared scale denominator.</summary>
	public DrawingFrameOptions Frame(DrawingFrameOptions frame) =>
		frame with { UseModelScale = true, ModelScale = ScaleDenominator };
}
