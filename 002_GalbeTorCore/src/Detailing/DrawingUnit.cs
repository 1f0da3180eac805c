namespace GalbeTor.Core.Detailing;

/// <summary>Drawing unit names and their millimetres per unit.</summary>
public static class DrawingUnit
{
    public const string Millimetre = "mm", Centimetre = "cm", Metre = "m";
    public const double MillimetreFactor = 1.0, CentimetreFactor = 10.0, MetreFactor = 1000.0;
}
