namespace GalbeTor.Core.Detailing;

public static class SpreadsheetCsv
{
    /// <summary>
    /// Prefixes text that a spreadsheet could evaluate as a formula, looking past
    /// leading whitespace, control characters and byte order marks.
    /// </summary>
    public static string Text(string value)
    {
        // Skips leading whitespace, control characters and byte order marks, so text that is blank
        // or made only of these comes back unchanged.
        var first = 0;
        while (first < value.Length && (char.IsWhiteSpace(value[first]) || char.IsControl(value[first]) || value[first] == '\uFEFF')) first++;
        // Text that starts with a tab or line break and has visible content after it is also
        // prefixed, whatever that content is.
        if (first < value.Length && ("=+-@|%".Contains(value[first]) || (value[0] is '\t' or '\n' or '\r'))) return "'" + value;
        return value;
    }
}
