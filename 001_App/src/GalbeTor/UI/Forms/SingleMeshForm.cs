/*
 * Lets the user pick a welded mesh product and set a sheet's length, width, angle and element,
 * then builds the sheet on OK. For a new sheet the size boxes start at the product's nominal size;
 * for an edited sheet they start at the extent of its outer boundary. They reset to the nominal
 * size whenever the product changes. Accept builds the sheet through CreateSheet and checks it,
 * and only then stores Result and PlacementAngle.
 */
using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Detailing;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Edits one mesh sheet: product, the sheet's size (the product's nominal size at most), the
/// placement angle and element. OK builds the sheet through MeshSingleSheet and runs the
/// regulation check; an edited sheet keeps its identity.
/// </summary>
public sealed class SingleMeshForm : Form
{
    private readonly IReadOnlyList<WeldedMeshProduct> products;
    private readonly double drawingUnitMm;
    private readonly MeshAreaDocument? existing;
    private readonly ComboBox product;
    private readonly NumericUpDown length;
    private readonly NumericUpDown width;
    private readonly NumericUpDown angle;
    private readonly ElementPicker element;

    public SingleMeshForm(IReadOnlyList<WeldedMeshProduct> products, ElementCatalogue elements, double drawingUnitMm,
        MeshAreaDocument? existing, double angleDeg)
    {
        this.products = products;
        this.drawingUnitMm = drawingUnitMm;
        this.existing = existing;
        PlacementAngle = angleDeg;
        TableLayoutPanel table = DialogLayout.Begin(this, "Mesh sheet");
        // Preselects the product whose Id matches the edited sheet's product. With no match,
        // Choice receives null.
        product = DialogLayout.Row(table, "Product", DialogLayout.Choice(products, products.FirstOrDefault(p => p.Id == existing?.Product.Id)));
        // The 0 is a placeholder: the constructor's last step overwrites both sizes.
        length = DialogLayout.Row(table, "Length (mm)", DialogLayout.Number(0, 1, 0, 20_000));
        width = DialogLayout.Row(table, "Width (mm)", DialogLayout.Number(0, 1, 0, 20_000));
        angle = DialogLayout.Row(table, "Angle (°)", DialogLayout.Number(angleDeg, 2, -360, 360));
        element = new ElementPicker(table, existing?.ElementId);
        DialogLayout.Buttons(this, table, Accept);
        // The handler is attached only after the product box is filled and preselected, so the
        // initial selection does not replace an edited sheet's size with the nominal one.
        product.SelectedIndexChanged += (_, _) => ShowNominalSize();
        if (existing is null) ShowNominalSize();
        else ShowSize(existing.Boundary);
    }

    /// <summary>The sheet accepted with OK.</summary>
    public MeshAreaDocument? Result { get; private set; }

    /// <summary>The placement angle in degrees.</summary>
    public double PlacementAngle { get; private set; }

    public void ConfigureElements(ElementCatalogue catalogue, Func<ElementCatalogue> pickCatalogue) =>
        element.Configure(catalogue, pickCatalogue);

    /// <summary>
    /// Reads products by the box's selected index, so the box items must keep the same order as
    /// products.
    /// </summary>
    private WeldedMeshProduct SelectedProduct => products[product.SelectedIndex];

    private void ShowNominalSize()
    {
        DialogLayout.Set(length, SelectedProduct.LengthMm);
        DialogLayout.Set(width, SelectedProduct.WidthMm);
    }

    /// <summary>
    /// Uses the bounding box of the outer boundary. For corners (0,0), (2400,0), (2400,6000),
    /// (0,6000) the length is 2400 and the width is 6000.
    /// </summary>
    private void ShowSize(MeshBoundary boundary)
    {
        DialogLayout.Set(length, boundary.Outer.Max(p => p.X) - boundary.Outer.Min(p => p.X));
        DialogLayout.Set(width, boundary.Outer.Max(p => p.Y) - boundary.Outer.Min(p => p.Y));
    }

    /// <summary>
    /// RequireMesh runs before anything is stored. If it throws, Result and PlacementAngle keep
    /// their previous values, so the typed angle is taken only together with an accepted sheet.
    /// </summary>
    private void Accept()
    {
        MeshAreaDocument sheet = CreateSheet();
        RegulationAuthority.RequireMesh(sheet);
        Result = sheet;
        PlacementAngle = (double)angle.Value;
    }

    /// <summary>
    /// For an edit, the existing record is copied and only its product, boundary and options are
    /// replaced by those of the freshly created sheet, so all its other members carry over. The
    /// element Id always follows the picker, so having no selection clears it, while the name falls
    /// back to the sheet's own.
    /// </summary>
    private MeshAreaDocument CreateSheet()
    {
        MeshAreaDocument created = MeshSingleSheet.Create(SelectedProduct, drawingUnitMm, (double)length.Value, (double)width.Value);
        MeshAreaDocument sheet = existing is null
            ? created
            : existing with { Product = created.Product, Boundary = created.Boundary, Options = created.Options };
        return sheet with
        {
            ElementId = element.Selected?.Id,
            ElementName = element.Selected?.Name ?? sheet.ElementName,
        };
    }
}
