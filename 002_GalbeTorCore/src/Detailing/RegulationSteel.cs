/*
 * Steel grade record; yield defaults to 500 MPa and GammaS to 1.15.
 */
namespace GalbeTor.Core.Detailing;

public sealed record RegulationSteel(string Grade, double YieldMpa = 500, double GammaS = 1.15);
