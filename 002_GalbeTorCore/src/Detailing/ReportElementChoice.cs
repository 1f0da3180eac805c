/*
 * Immutable pair of a key and the label shown for it.
 */
namespace GalbeTor.Core.Detailing;

public sealed record ReportElementChoice(string Key, string Label);
