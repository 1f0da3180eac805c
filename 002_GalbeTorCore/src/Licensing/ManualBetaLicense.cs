/*
 * Trims a pasted license key and throws ArgumentException unless the key is 16 to 60000 characters
 * of printable ASCII, tabs or line breaks, and is not made up only of zeros and whitespace.
 */
using System;
using System.Linq;

namespace GalbeTor.Core.Licensing;

public static class ManualBetaLicense
{
    public static string Normalize(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        string value = text.Trim();
        if (value.Length < 16 || value.Length > 60000 ||
            value.All(c => c == '0' || char.IsWhiteSpace(c)) ||
            value.Any(c => c > '~' || c < ' ' && c is not '\r' and not '\n' and not '\t'))
        {
            throw new ArgumentException("The license key is not a valid paper certificate.");
        }

        return value;
    }
}
