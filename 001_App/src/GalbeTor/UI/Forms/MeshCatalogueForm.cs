/*
 * Opens the application's mesh product catalogue, shows its products in a read-only grid, and
 * turns the entry fields into a WeldedMeshProduct that the Add button imports. After each
 * successful import the grid is read again from the catalogue, so it shows what the catalogue
 * stored rather than what was typed. Products are written by the Add button itself; the OK action
 * passed to the dialog buttons does nothing.
 */
using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Detailing;
using GalbeTor.Database;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Shows the welded-mesh product catalogue and adds a custom product to it through the
/// catalogue's own import, which checks the product. Diameters, spacings and sizes are millimetres.
/// </summary>
public sealed class MeshCatalogueForm : Form
{
    /// <summary>
    /// Opened once, at the application's catalogue path, when the form is created. Every read and
    /// import goes through this instance.
    /// </summary>
    private readonly MeshProductCatalog catalogue = new(MeshProductCatalog.ApplicationPath);
    private readonly DataGridView grid = new() { ReadOnly = true, AllowUserToAddRows = false, Width = 760, Height = 300 };
    private readonly TextBox designation;
    private readonly TextBox manufacturer;
    private readonly TextBox country;
    private readonly ComboBox grade;
    private readonly NumericUpDown diameterX;
    private readonly NumericUpDown diameterY;
    private readonly NumericUpDown spacingX;
    private readonly NumericUpDown spacingY;
    private readonly NumericUpDown length;
    private readonly NumericUpDown width;
    private readonly NumericUpDown mass;
    private readonly TextBox sourceUrl;
    private readonly TextBox sourceEdition;

    public MeshCatalogueForm()
    {
        TableLayoutPanel table = DialogLayout.Begin(this, "Mesh catalogue");
        DialogLayout.Wide(table, grid);
        designation = DialogLayout.Row(table, "Designation", new TextBox());
        manufacturer = DialogLayout.Row(table, "Manufacturer", new TextBox());
        country = DialogLayout.Row(table, "Country", new TextBox());
        grade = DialogLayout.Row(table, "Steel grade", DialogLayout.Grades(string.Empty));
        // These controls limit diameters to 0–100 mm, and spacings and sheet sizes to 0–20,000 mm.
        // Zero can still be entered here.
        diameterX = DialogLayout.Row(table, "Diameter X (mm)", DialogLayout.Number(0, 1, 0, 100));
        diameterY = DialogLayout.Row(table, "Diameter Y (mm)", DialogLayout.Number(0, 1, 0, 100));
        spacingX = DialogLayout.Row(table, "Spacing X (mm)", DialogLayout.Number(0, 1, 0, 20_000));
        spacingY = DialogLayout.Row(table, "Spacing Y (mm)", DialogLayout.Number(0, 1, 0, 20_000));
        length = DialogLayout.Row(table, "Length (mm)", DialogLayout.Number(0, 1, 0, 20_000));
        width = DialogLayout.Row(table, "Width (mm)", DialogLayout.Number(0, 1, 0, 20_000));
        // Zero is the only way to give no mass; CreateProduct maps it to null.
        mass = DialogLayout.Row(table, "Sheet mass (kg, 0 = none)", DialogLayout.Number(0, 2, 0, 10_000));
        sourceUrl = DialogLayout.Row(table, "Source address", new TextBox());
        sourceEdition = DialogLayout.Row(table, "Source edition", new TextBox());
        var import = new Button { Text = "Add to catalogue", AutoSize = true };
        import.Click += (_, _) => Import();
        DialogLayout.Row(table, string.Empty, import);
        DialogLayout.Buttons(this, table, () => { });
        // Fills the grid once all the controls exist.
        ShowProducts();
    }

    /// <summary>
    /// DataGridView binds to a list but not to a bare enumerable, hence the ToList call.
    /// </summary>
    private void ShowProducts() => grid.DataSource = catalogue.Read().ToList();

    private void Import()
    {
        // An ArgumentException refusal becomes a warning box and leaves the grid as it was. Any
        // other exception is not caught here.
        try
        {
            catalogue.ImportCustom([CreateProduct()]);
            ShowProducts();
        }
        catch (ArgumentException ex)
        {
            // The catalogue's message is shown as it is, under the form's caption.
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// The product of the fields. The import gives it its own keys, so the product's Id and
    /// SourceId only carry its designation.
    /// </summary>
    private WeldedMeshProduct CreateProduct() => new()
    {
        Id = designation.Text.Trim(),
        SourceId = designation.Text.Trim(),
        Designation = designation.Text.Trim(),
        Manufacturer = manufacturer.Text.Trim(),
        Country = country.Text.Trim(),
        SteelGrade = grade.Text.Trim(),
        DiameterX = (double)diameterX.Value,
        DiameterY = (double)diameterY.Value,
        SpacingX = (double)spacingX.Value,
        SpacingY = (double)spacingY.Value,
        LengthMm = (double)length.Value,
        WidthMm = (double)width.Value,
        SheetMassKg = mass.Value == 0 ? null : (double)mass.Value,
        SourceUrl = sourceUrl.Text.Trim(),
        SourceEdition = sourceEdition.Text.Trim(),
    };
}
