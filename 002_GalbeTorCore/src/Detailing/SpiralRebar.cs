/*
 * Records for spiral rebar pitch limits and placed runs.
 */
namespace GalbeTor.Core.Detailing;

public sealed record SpiralPitchZone(double HeightMm, double MaximumPitchMm);

public sealed record SpiralRun(double StartMm, double HeightMm, int Turns, double PitchMm);
