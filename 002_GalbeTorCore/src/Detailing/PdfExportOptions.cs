/*
 * Holds page and header settings for PDF export, with defaults, and checks them in Validate.
 */
namespace GalbeTor.Core.Detailing;

public sealed record PdfExportOptions
{
    public string Orientation { get; init; } = "landscape";
    public bool AutoFitRows { get; init; } = true;
    public bool ShowHeader { get; init; } = true;
    public string Company { get; init; } = "";
    public string CompanyAddress { get; init; } = "";
    public string LogoPath { get; init; } = "";
    public string Project { get; init; } = "";
    public string DocumentNumber { get; init; } = "";
    public string Revision { get; init; } = "";
    public string PreparedBy { get; init; } = "";
    public DateOnly? Date { get; init; }

    public void Validate()
    {
        // The comparison is exact, so "Landscape" fails.
        if (Orientation != "portrait" && Orientation != "landscape")
            throw new ArgumentException("PDF orientation must be portrait or landscape.");
        // Validate throws on the first header string that is null, longer than its bound, or
        // contains a control character. Date and the two flags are not checked.
        foreach (var (value, bound) in new[] { (Company, 120), (CompanyAddress, 240), (Project, 160), (DocumentNumber, 64), (Revision, 32), (PreparedBy, 80), (LogoPath, 2048) })
            if (value is null || value.Length > bound || value.Any(char.IsControl))
                throw new ArgumentException($"PDF header fields must be a control-free string no longer than {bound} characters.");
    }
}
