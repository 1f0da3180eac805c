/*
 * Maximum stock length for a grade and diameter, 12000 mm unless given.
 */
namespace GalbeTor.Core.Detailing;

public sealed record RegulationStock(string Grade, double DiameterMm, double MaximumLengthMm = 12000);
