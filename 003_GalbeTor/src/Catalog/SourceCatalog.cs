/*
 * Holds the product range as a static table of three sources. Each source is a Source record with
 * its descriptive strings and an array of Row records giving code, name, two sizes, two pitches,
 * length, width and mass. Text values come from the StringTable getters imported by the using
 * static directive, while every number is written inline. The table is built when the class is
 * first used.
 */
using static StringTables.StringTable;

namespace Catalog;

/// <summary>
/// Product range catalogue. At the top is a list of sources (supplier, country, strength grade, link,
/// edition); each has its own rows: code, designation, sizes, pitches, length, width and mass.
/// </summary>
internal static class SourceCatalog
{
    /// <summary>
    /// Id (and name) of the manufacturer of the reference products, the edition of their source,
    /// and the prefix of every imported product's key.
    /// </summary>
    internal const string ManufacturerId = "Sidenor";
    /// <summary>
    /// Like ManufacturerId, these are compile-time constants, so their string values are inlined
    /// wherever they are used rather than read from this class at run time.
    /// </summary>
    internal const string Edition = "reference";
    internal const string ImportPrefix = "custom:";

    /// <summary>
    /// Parameters are positional in the order code, name, DeltaX, DeltaY, SpacingX, SpacingY,
    /// length, width, mass, and every entry in Sources follows that order. Length and Width default
    /// to 6000 and 2150 and Mass to null, so a row written with only the first six values gets
    /// those. Every row in Sources passes all nine values, so the defaults are not used there. As a
    /// record, Row compares by value: two rows with equal codes, names and numbers are equal.
    /// </summary>
    internal sealed record Row(string Code, string Name, double DeltaX, double DeltaY, double SpacingX, double SpacingY,
        double Length = 6000, double Width = 2150, double? Mass = null);

    /// <summary>
    /// Equality of Source records compares the Rows field by array reference, not by contents. Two
    /// sources whose rows match but sit in separate arrays are therefore unequal, even when every
    /// other field is equal.
    /// </summary>
    internal sealed record Source(
        string Id, string Manufacturer, string Country, string Grade, string Url, string Edition, Row[] Rows);

    /// <summary>
    /// Holds three sources with 25, 25 and 17 rows, and the first and third read their Grade from
    /// the same getter. In the first two sources, code and name come from one getter. The second
    /// repeats the first's first eleven rows (SpacingY 250 with SpacingX 150 or 100) before its
    /// square-pitch rows, and adds sizes such as 4.2 with length 5000. The third gives its first
    /// nine rows separate code and name getters. Its last eight use width 2000 and come in pairs at
    /// pitch 150 and 200 for one size, the wider pitch giving less mass: for size 4.5, 19.716 at
    /// 150 and 14.974 at 200.
    /// </summary>
    internal static readonly Source[] Sources =
    [
        new(GetString107(), GetString108(), GetString109(), GetString110(), GetString111(), GetString112(), [
                new(GetString27(), GetString27(), 5, 5, 150, 250, 6000, 2150, 21.81),
                new(GetString113(), GetString113(), 6, 5, 150, 250, 6000, 2150, 27.93),
                new(GetString31(), GetString31(), 5, 5, 100, 250, 6000, 2150, 28.27),
                new(GetString35(), GetString35(), 6, 5, 100, 250, 6000, 2150, 37.25),
                new(GetString37(), GetString37(), 8, 5, 150, 250, 6000, 2150, 43.5),
                new(GetString39(), GetString39(), 7, 5, 100, 250, 6000, 2150, 47.81),
                new(GetString40(), GetString40(), 9, 6, 150, 250, 6000, 2150, 56.37),
                new(GetString42(), GetString42(), 8, 5, 100, 250, 6000, 2150, 60.09),
                new(GetString43(), GetString43(), 10, 6, 150, 250, 6000, 2150, 66.99),
                new(GetString114(), GetString114(), 9, 6, 100, 250, 6000, 2150, 77.32),
                new(GetString45(), GetString45(), 10, 7, 100, 250, 6000, 2150, 97.03),
                new(GetString50(), GetString50(), 5, 5, 150, 150, 6000, 2150, 27.1),
                new(GetString115(), GetString115(), 6, 6, 150, 150, 6000, 2150, 39.07),
                new(GetString55(), GetString55(), 5, 5, 100, 100, 6000, 2150, 40.19),
                new(GetString116(), GetString116(), 6, 6, 125, 130, 6000, 2150, 45.55),
                new(GetString59(), GetString59(), 7, 7, 150, 150, 6000, 2150, 53.15),
                new(GetString60(), GetString60(), 6, 6, 100, 100, 6000, 2150, 57.94),
                new(GetString117(), GetString117(), 7, 7, 125, 125, 6000, 2150, 61.97),
                new(GetString62(), GetString62(), 8, 8, 150, 150, 6000, 2150, 69.45),
                new(GetString64(), GetString64(), 7, 7, 100, 100, 6000, 2150, 78.82),
                new(GetString66(), GetString66(), 9, 9, 150, 150, 6000, 2150, 87.82),
                new(GetString68(), GetString68(), 8, 8, 100, 100, 6000, 2150, 102.99),
                new(GetString69(), GetString69(), 10, 10, 150, 150, 6000, 2150, 108.59),
                new(GetString71(), GetString71(), 9, 9, 100, 100, 6000, 2150, 130.24),
                new(GetString73(), GetString73(), 10, 10, 100, 100, 6000, 2150, 160.92),
            ]),
        new(GetString118(), GetString119(), GetString120(), GetString94(), GetString121(), GetString122(), [
                new(GetString27(), GetString27(), 5, 5, 150, 250, 6000, 2150, 21.81),
                new(GetString113(), GetString113(), 6, 5, 150, 250, 6000, 2150, 27.93),
                new(GetString31(), GetString31(), 5, 5, 100, 250, 6000, 2150, 28.27),
                new(GetString35(), GetString35(), 6, 5, 100, 250, 6000, 2150, 37.25),
                new(GetString37(), GetString37(), 8, 5, 150, 250, 6000, 2150, 43.5),
                new(GetString39(), GetString39(), 7, 5, 100, 250, 6000, 2150, 47.81),
                new(GetString40(), GetString40(), 9, 6, 150, 250, 6000, 2150, 56.37),
                new(GetString42(), GetString42(), 8, 5, 100, 250, 6000, 2150, 60.09),
                new(GetString43(), GetString43(), 10, 6, 150, 250, 6000, 2150, 66.99),
                new(GetString114(), GetString114(), 9, 6, 100, 250, 6000, 2150, 77.32),
                new(GetString45(), GetString45(), 10, 7, 100, 250, 6000, 2150, 97.03),
                new(GetString51(), GetString51(), 4.2, 4.2, 100, 100, 5000, 2150, 23.71),
                new(GetString50(), GetString50(), 5, 5, 150, 150, 6000, 2150, 27.1),
                new(GetString54(), GetString54(), 6, 6, 150, 150, 6000, 2150, 39.07),
                new(GetString56(), GetString56(), 6.5, 6.5, 150, 150, 6000, 2150, 45.76),
                new(GetString55(), GetString55(), 5, 5, 100, 100, 6000, 2150, 40.19),
                new(GetString59(), GetString59(), 7, 7, 150, 150, 6000, 2150, 53.15),
                new(GetString60(), GetString60(), 6, 6, 100, 100, 6000, 2150, 57.94),
                new(GetString62(), GetString62(), 8, 8, 150, 150, 6000, 2150, 69.45),
                new(GetString64(), GetString64(), 7, 7, 100, 100, 6000, 2150, 78.82),
                new(GetString66(), GetString66(), 9, 9, 150, 150, 6000, 2150, 87.82),
                new(GetString68(), GetString68(), 8, 8, 100, 100, 6000, 2150, 102.99),
                new(GetString69(), GetString69(), 10, 10, 150, 150, 6000, 2150, 108.59),
                new(GetString71(), GetString71(), 9, 9, 100, 100, 6000, 2150, 130.24),
                new(GetString73(), GetString73(), 10, 10, 100, 100, 6000, 2150, 160.92),
            ]),
        new(GetString123(), GetString124(), GetString125(), GetString110(), GetString126(), GetString127(), [
                new(GetString128(), GetString129(), 4, 4, 150, 150, 6000, 2150, 17.353),
                new(GetString130(), GetString131(), 5, 5, 150, 150, 6000, 2150, 27.144),
                new(GetString132(), GetString133(), 6, 6, 150, 150, 6000, 2150, 39.044),
                new(GetString134(), GetString135(), 6, 6, 100, 100, 6000, 2150, 57.901),
                new(GetString136(), GetString137(), 7, 7, 150, 150, 6000, 2150, 53.143),
                new(GetString138(), GetString139(), 7.5, 7.5, 150, 150, 6000, 2150, 61.006),
                new(GetString140(), GetString141(), 8, 8, 150, 150, 6000, 2150, 69.412),
                new(GetString142(), GetString143(), 8, 8, 100, 100, 6000, 2150, 102.934),
                new(GetString144(), GetString145(), 9, 9, 150, 150, 6000, 2150, 87.849),
                new(GetString146(), GetString146(), 4.5, 4.5, 150, 150, 6000, 2000, 19.716),
                new(GetString147(), GetString147(), 4.5, 4.5, 200, 200, 6000, 2000, 14.974),
                new(GetString148(), GetString148(), 5.5, 5.5, 150, 150, 6000, 2000, 29.452),
                new(GetString149(), GetString149(), 5.5, 5.5, 200, 200, 6000, 2000, 22.369),
                new(GetString150(), GetString150(), 6.5, 6.5, 150, 150, 6000, 2000, 41.136),
                new(GetString151(), GetString151(), 6.5, 6.5, 200, 200, 6000, 2000, 31.243),
                new(GetString152(), GetString152(), 7.5, 7.5, 150, 150, 6000, 2000, 54.767),
                new(GetString153(), GetString153(), 7.5, 7.5, 200, 200, 6000, 2000, 41.595),
            ]),
    ];
}
