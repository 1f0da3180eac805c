using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Edits a bar's mark, diameter, steel grade, quantity, description and element; its path comes
/// from the drawing. A new bar gets a new entity id and the reinforcement role it is drawn for.
/// Every change raises PreviewChanged; OK runs the bar's own checks, then the ValidateForSave
/// handlers, and keeps the dialog open when one of them throws.
/// </summary>
public sealed class NewBarForm : Form
{
    private readonly BarCurveDocument template;
    private readonly TextBox mark;
    private readonly NumericUpDown diameter;
    private readonly ComboBox grade;
    private readonly NumericUpDown quantity;
    private readonly TextBox description;
    private readonly ElementPicker element;

    /// <summary>A new bar along <paramref name="segments"/>, in millimetres.</summary>
    public NewBarForm(string mark, IReadOnlyList<BarPathSegment> segments, string kind)
        : this(new BarCurveDocument
        {
            SchemaVersion = BarCurveDocument.CurrentSchemaVersion,
            EntityId = Guid.NewGuid().ToString("D"),
            Mark = mark,
            DiameterMm = 12,
            SteelGrade = BarShapeLibrary.DefaultBendType,
            Quantity = 1,
            Segments = segments,
            ReinforcementRole = kind,
        })
    {
    }

    /// <summary>An existing bar; everything the dialog does not show is kept.</summary>
    public NewBarForm(BarCurveDocument document)
    {
        template = document;
        TableLayoutPanel table = DialogLayout.Begin(this, "Bar " + document.Mark);
        mark = DialogLayout.Row(table, "Mark", new TextBox { Text = document.Mark });
        diameter = DialogLayout.Row(table, "Diameter (mm)", DialogLayout.Number(document.DiameterMm, 1, 0, 100));
        grade = DialogLayout.Row(table, "Steel grade", DialogLayout.Grades(document.SteelGrade));
        quantity = DialogLayout.Row(table, "Quantity", DialogLayout.Number(document.Quantity, 0, 0, 100_000));
        description = DialogLayout.Row(table, "Description", new TextBox { Text = document.Description ?? string.Empty });
        element = new ElementPicker(table, document.ElementId);
        DialogLayout.Buttons(this, table, Accept);
        mark.TextChanged += (_, _) => Preview();
        diameter.ValueChanged += (_, _) => Preview();
        grade.TextChanged += (_, _) => Preview();
        quantity.ValueChanged += (_, _) => Preview();
    }

    /// <summary>Raised with the bar as the controls now give it, or null when that bar is not valid.</summary>
    public event Action<BarCurveDocument?>? PreviewChanged;

    /// <summary>Raised on OK with the bar to be saved; a handler refuses it by throwing.</summary>
    public event Action<BarCurveDocument>? ValidateForSave;

    /// <summary>The bar accepted with OK.</summary>
    public BarCurveDocument AcceptedDocument { get; private set; }

    public void ConfigureElements(ElementCatalogue catalogue, Func<ElementCatalogue> pickCatalogue) =>
        element.Configure(catalogue, pickCatalogue);

    /// <summary>The bar the controls give, checked by the bar's own Validate (which throws).</summary>
    public BarCurveDocument? CreateBarDocument()
    {
        BarCurveDocument document = element.Apply(template with
        {
            Mark = mark.Text.Trim(),
            DiameterMm = (double)diameter.Value,
            SteelGrade = grade.Text.Trim(),
            Quantity = (int)quantity.Value,
            Description = description.Text.Length == 0 ? null : description.Text,
        });
        document.Validate();
        return document;
    }

    private void Preview()
    {
        BarCurveDocument? document;
        try { document = CreateBarDocument(); }
        catch (ArgumentException) { document = null; }
        PreviewChanged?.Invoke(document);
    }

    private void Accept()
    {
        BarCurveDocument document = CreateBarDocument()!;
        ValidateForSave?.Invoke(document);
        AcceptedDocument = document;
    }
}
