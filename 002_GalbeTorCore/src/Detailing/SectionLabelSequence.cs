/*
 * Returns the lowest unused section label, either numeric (1, 2, ...) or alphabetic (A..Z, AA,
 * ...), comparing labels case-insensitively.
 */
namespace GalbeTor.Core.Detailing;
public static class SectionLabelSequence
{
    public static string Next(System.Collections.Generic.IEnumerable<string> labels,string sequence)
    {
        if(sequence!="numeric" && sequence!="alphabetic") throw new System.ArgumentException("unknown label sequence");
        var used=new System.Collections.Generic.HashSet<string>(labels,System.StringComparer.OrdinalIgnoreCase);
        // Count+1 distinct candidates cannot all be among Count used labels, so the loop always
        // finds one.
        for(int i=1;i<=used.Count+1;i++)
        {
            var label=sequence=="alphabetic"? Letters(i) : i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if(!used.Contains(label)) return label;
        }
        throw new System.ArgumentException("no unused section label");
    }
    private static string Letters(int value)
    {
        var result=string.Empty;
        // Uses bijective base 26, decrementing before each digit: 1 gives A, 26 gives Z, 27 gives
        // AA and 28 gives AB.
        do { value--; var c=(char)('A'+value%26); result=c+result; value/=26; } while(value>0);
        return result;
    }
}
