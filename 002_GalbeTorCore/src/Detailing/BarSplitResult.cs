/*
 * Holds the two bar documents that result from splitting one bar.
 */
using GalbeTor.Geometry;
using GalbeTor.Core.Persistence;

namespace GalbeTor.Core.Detailing;

public sealed record BarSplitResult(BarCurveDocument First, BarCurveDocument Second);
