/*
 * Describes column formwork drawing views and constructive rebar entries for detailing. A view can
 * be split into elevation and section views that share a GUID column id, and partner views are
 * matched again by that id, unit and model. A rebar entry is checked against fixed limits, then
 * turned into bar counts, lengths, mass and covered area, which its label text is built from.
 */
using GalbeTor.Domain.Reports;
using System.Globalization;

namespace GalbeTor.Core.Detailing;

public sealed record ColumnFormworkView(ColumnFormwork Model, string Unit, double ElevationX = 0, double ElevationY = 0, string ColumnId = "", string ViewKind = "Both")
{
    /// <summary>The section is the column's plan view; the elevation its side view.</summary>
    public const string Plan = ColumnFormworkViewKind.Section, Side = ColumnFormworkViewKind.Elevation;
    /// <summary>
    /// The column id must parse as a GUID for every kind except Single. Elevation offsets must be
    /// finite.
    /// </summary>
    public void Validate()
    {
        ArgumentNullException.ThrowIfNull(Model);
        Model.Validate();
        DrawingUnits.Factor(Unit);
        if (ViewKind != ColumnFormworkViewKind.Single && ViewKind != ColumnFormworkViewKind.Elevation && ViewKind != ColumnFormworkViewKind.Section) throw new ArgumentException(PtBr.TextoDeDetalhamentoInvalido);
        if (!double.IsFinite(ElevationX) || !double.IsFinite(ElevationY)) throw new ArgumentException(PtBr.UmTextoDoDetalhamentoContemCaractere);
        if (ViewKind != ColumnFormworkViewKind.Single && !Guid.TryParse(ColumnId, out _)) throw new ArgumentException(PtBr.IdentificadorInvalido);
    }
    public (ColumnFormworkView Elevation, ColumnFormworkView Section) Separate()
    {
        Validate();
        // A valid id is kept so both halves still pair with views that already use it; otherwise
        // both get one new id.
        var identity = Guid.TryParse(ColumnId, out _) ? ColumnId : Guid.NewGuid().ToString("D");
        // Both halves reset their elevation offsets to zero.
        return (new(Model, Unit, 0, 0, identity, ColumnFormworkViewKind.Elevation), new(Model, Unit, 0, 0, identity, ColumnFormworkViewKind.Section));
    }
    /// <summary>
    /// Two views pair only if neither is Single, their kinds differ, and they share the same valid
    /// GUID id, unit and equal model.
    /// </summary>
    public bool IsPartnerOf(ColumnFormworkView other) => ViewKind != ColumnFormworkViewKind.Single && other.ViewKind != ColumnFormworkViewKind.Single && ViewKind != other.ViewKind && Guid.TryParse(ColumnId, out _) && ColumnId == other.ColumnId && Unit == other.Unit && Model == other.Model;
}
public sealed record ConstructiveRebar
{
    public string SteelGrade { get; init; } = RebarSteelGrades.CA50;
    public double DiameterMm { get; init; } = 12;
    public double BarLengthMm { get; init; } = 1000;
    public double RangeMm { get; init; } = 1000;
    public double MaximumSpacingMm { get; init; } = 150;
    public int Count { get; init; } = 8;
    public bool ByCount { get; init; }
    public bool BothFaces { get; init; }
    public bool IncludeInMaterials { get; init; } = true;
    public double WastePercent { get; init; }
    public string Comment { get; init; } = PtBr.Empty;
    public string ElementId { get; init; }
    public string ElementName { get; init; } = PtBr.Empty;
    public void Validate()
    {
        if (SteelGrade is not RebarSteelGrades.CA25 and not RebarSteelGrades.CA50 and not RebarSteelGrades.CA60) throw new ArgumentException(PtBr.AcoNoLancamentoConstrutivoDeveSerCA);
        if (!double.IsFinite(DiameterMm) || DiameterMm is < 4 or > 50 || !double.IsFinite(BarLengthMm) || BarLengthMm <= 0 || BarLengthMm > 24_000 || !double.IsFinite(RangeMm) || RangeMm <= 0 || RangeMm > 100_000_000 || !double.IsFinite(MaximumSpacingMm) || MaximumSpacingMm <= 0 || MaximumSpacingMm > 10_000 || Count is < 1 or > 100_000 || !double.IsFinite(WastePercent) || WastePercent is < 0 or > 100) throw new ArgumentException(PtBr.LancamentoDeConstrucaoEspacamentoQuantidadeDesperd);
        if (Comment.Length > 300 || ElementName.Length > 200) throw new ArgumentException(PtBr.UmTextoDoLancamentoDeConstrucaoExcede);
    }
    /// <summary>
    /// Returns a validated copy and leaves this entry unchanged, so an out-of-range measured length
    /// throws before anything uses it.
    /// </summary>
    public ConstructiveRebar WithMeasuredRange(double rangeMm)
    {
        var result = this with { RangeMm = rangeMm }; result.Validate(); return result;
    }
    public ConstructiveRebarQuantity Quantity()
    {
        // The 1e-10 keeps exact multiples from rounding up: 300/150 gives 2 gaps and 3 bars, while
        // 1000/150 gives 7 gaps and 8 bars at 142.857 mm. At least 2 bars are placed; a by-count
        // entry of 1 bar has spacing 0. BothFaces doubles the pieces, and the checked
        // multiplication throws on overflow.
        Validate(); var automaticCount = Math.Ceiling(RangeMm / MaximumSpacingMm - 1e-10); if (!ByCount && automaticCount > 99_999) throw new ArgumentException(PtBr.QuantidadeDeVaosCalculadaParaLancamentoConst); var barsInCount = ByCount ? Count : Math.Max(2, (int)automaticCount + 1); var actualSpacing = barsInCount > 1 ? RangeMm / (barsInCount - 1) : 0; var perFace = checked(barsInCount * (BothFaces ? 2 : 1));
        // With 8 pieces of 1000 mm, net is 8 m, and 10% waste makes it 8.8 m gross. The area is
        // range times bar length, in square metres.
        var net = perFace * BarLengthMm / 1000; var gross = net * (1 + WastePercent / 100); var mass = gross * RegulationRules.Current.MassKgPerM(DiameterMm); var area = RangeMm * BarLengthMm / 1_000_000;
        return new(barsInCount, perFace, actualSpacing, net, gross, mass, area);
    }
    /// <summary>
    /// Divides millimetre values by unit and prints up to three decimals. Spacing appears only when
    /// a face has more than one bar. Any invalid value throws through Quantity.
    /// </summary>
    public string Label(double unit)
    {
        string N(double x) => x.ToString("0.###", CultureInfo.InvariantCulture);
        var q = Quantity(); string barCount = q.PerFace.ToString(), spacing = q.PerFace > 1 ? " - " + N(q.ActualSpacingMm / unit) : string.Empty, comment = Comment.Length > 0 ? " - " + Comment : string.Empty;
        return (BothFaces ? "2 x " : string.Empty) + barCount + PtBr.Barras + N(DiameterMm) + spacing + PtBr.Comprimento2 + N(BarLengthMm / unit) + comment;
    }
}
/// <summary>
/// Quantity fills these fields in order: bars per face, total pieces, actual spacing, net length,
/// gross length, mass and area.
/// </summary>
public sealed record ConstructiveRebarQuantity(int PerFace, int Pieces, double ActualSpacingMm, double NetLengthM, double GrossLengthM, double MassKg, double CoveredAreaM2);
