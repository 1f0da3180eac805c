/*
 * Keeps one process-wide active regulation set plus a per-async-flow override, and builds review
 * notes for a bar. Current prefers a Use scope, then throws if MarkUnavailable recorded an error,
 * and otherwise returns what Activate stored. ReviewStatus reads Current once and checks the bar
 * against it.
 */
using GalbeTor.Core.Persistence;

namespace GalbeTor.Core.Detailing;

public static class RegulationRules
{
    public static int Version => Current.Version;
    /// <summary>
    /// Starts as a default-constructed set and is replaced only by Activate, through an atomic
    /// exchange.
    /// </summary>
    private static ReinforcementRegulations _active = new();
    /// <summary>
    /// Override set by Use. It wins over both _active and any recorded configuration error.
    /// </summary>
    private static readonly System.Threading.AsyncLocal<ReinforcementRegulations?> Local = new();
    private static string? _configurationError;
    public static string? ConfigurationError => System.Threading.Volatile.Read(ref _configurationError);
    public static void MarkUnavailable(string error) => System.Threading.Volatile.Write(ref _configurationError, error);
    public static ReinforcementRegulations Current => Local.Value ?? (ConfigurationError is { } error
        ? throw new InvalidOperationException("Prihvaceni projektni propis nije dostupan: " + error)
        : System.Threading.Volatile.Read(ref _active));
    public static event Action? Changed;
    public static void Activate(ReinforcementRegulations rules)
    {
        rules.Validate();
        var next = System.Text.Json.JsonSerializer.Deserialize<ReinforcementRegulations>(
            System.Text.Json.JsonSerializer.Serialize(rules))!;
        // Comparing fingerprints keeps Changed quiet when identical rules are reactivated, unless
        // an unavailable state is being cleared.
        var changed = next.Fingerprint() != System.Threading.Volatile.Read(ref _active).Fingerprint() || ConfigurationError is not null;
        System.Threading.Interlocked.Exchange(ref _active, next);
        System.Threading.Volatile.Write(ref _configurationError, null);
        if (changed) Changed?.Invoke();
    }
    public static string ReviewStatus(BarCurveDocument bar, double length)
    {
        var rules = Current; var notes = new List<string>{"Bez Srednja s prihvaceno: provjera povijanja i identifikacija procitanog propisa."};
        if (bar.RegulationsRevision is null) notes.Add("Filament oznacava oblik u geometrijskom propisu, ne tehnolosku naredbu za tisak.");
        else if (bar.RegulationsRevision != rules.Fingerprint()) notes.Add("Tehnoloski dokument nije na revizije aktivnog prihvacenog propisa.");
        if (BarBendDetailingCheck2004.Check(bar).Count > 0) notes.Add("Pregib ispod predviđenog razmaka po EC2 tabeli 8.1 ili izuzetak 8.3.");
        if (length > rules.StockLengthMm(bar.SteelGrade, bar.DiameterMm) + 1e-7) notes.Add("Duzina prelazi prihvacenu duzinu secenja.");
        // Checks the start hook, then the finish hook. A zero or missing angle or tail skips that
        // end, and the loop stops at the first short tail so the note appears once.
        foreach ((int? degrees, double? tail) in new (int? degrees, double? tail)[] { (bar.StartHookDegrees, bar.StartHookTailMm), (bar.FinishHookDegrees, bar.FinishHookTailMm) })
            if (degrees is > 0 && tail is { } value && value + 1e-7 < rules.HookTailMm(bar.DiameterMm, degrees.Value, bar.HookDetailingRole ?? bar.ReinforcementRole)) { notes.Add("Krak kuka ispod prihvacene duzine usidrenja."); break; }
        try
        {
            // Skips notes already present so repeats of the earlier checks are not added twice.
            notes.AddRange(RegulationAuthority.BarViolations(bar, true)
                .Where(n => !notes.Contains(n)));
        }
        catch (ArgumentException ex) { notes.Add("Prihvacene dijamzone nisu ispravne: " + ex.Message); }
        return string.Join(" ", notes);
    }
    /// <summary>
    /// Nested scopes must be disposed in reverse order, because each restores the value seen when
    /// it was created.
    /// </summary>
    public static IDisposable Use(ReinforcementRegulations rules)
    {
        rules.Validate();
        var old = Local.Value;
        Local.Value = rules;
        return new Scope(() => Local.Value = old);
    }
    private sealed class Scope(Action action) : IDisposable { public void Dispose() => action(); }
}
