/*
 * Immutable per-diameter table row giving mass, mandrel size and bend allowances.
 */
namespace GalbeTor.Core.Detailing;

public sealed record RegulationDiameter(double DiameterMm, double MassKgPerM, double MandrelDiameterMm, double Bar90Mm, double Bar135Mm, double Bar180Mm, double Link90Mm, double Link135Mm, double Link180Mm);
