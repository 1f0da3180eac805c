namespace GalbeTor.Core.Detailing;

/// <summary>
/// The result of <see cref="BeamStockDetailing.Build"/>: the stock parts cut from the beam's bar runs
/// and the laps rendered between them.
/// </summary>
public sealed record BeamStockResult(IReadOnlyList<BeamStockPart> Parts, IReadOnlyList<BeamLap> Laps);
