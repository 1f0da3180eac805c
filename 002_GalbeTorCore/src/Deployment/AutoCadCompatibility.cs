/*
 * Maps an AutoCAD release (major, minor) to its year, and a year to the runtime target framework.
 */
using System;

namespace GalbeTor.Core.Deployment;

public static class AutoCadCompatibility
{
    /// <summary>
    /// Unlisted release pairs return null rather than throwing.
    /// </summary>
    public static int? YearFromRelease(int major, int minor) => (major, minor) switch
    {
        (25, 0) => 2025,
        (25, 1) => 2026,
        (26, 0) => 2027,
        _ => null,
    };

    public static string RuntimeForYear(int year) => year switch
    {
        2025 or 2026 => "net10.0-windows",
        2027 => "net10.0-windows8.0",
        _ => throw new ArgumentOutOfRangeException(nameof(year), "Unsupported native AutoCAD year."),
    };
}
