/*
 * Collects mesh area settings from the controls, builds a MeshAreaDocument from them and, on OK,
 * checks it against the regulations and plans its sheet layout before exposing both. Lengths are
 * held in millimetres in the document and shown in drawing units: the constructor divides by
 * drawingUnitMm and CreateDocument multiplies back. A new area gets its laps prefilled from the
 * regulation rules, while an edited one starts from its stored options. Until ConfigureElements is
 * called, the element list holds only "(none)".
 */
using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core.Detailing;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Edits a welded-mesh area over a boundary: product, cover, laps, angle, the layout choices and
/// element. Cover and laps are shown in the drawing's unit and kept in millimetres. OK runs the
/// regulation check and the planner; opened to optimise, only the layout choices stay editable.
/// </summary>
public sealed class MeshAreaForm : Form
{
    private readonly IReadOnlyList<WeldedMeshProduct> products;
    private readonly MeshBoundary boundary;
    /// <summary>
    /// Millimetres per drawing unit. With 10 (centimetres), a 30 mm cover shows as 3, and 3 entered
    /// gives back 30 mm.
    /// </summary>
    private readonly double drawingUnitMm;
    /// <summary>
    /// The area being edited, or null for a new one. Its fields that the dialog does not show carry
    /// into the result through CreateDocument.
    /// </summary>
    private readonly MeshAreaDocument? current;
    private readonly ComboBox product;
    private readonly ComboBox location;
    private readonly NumericUpDown cover;
    private readonly NumericUpDown lapX;
    private readonly NumericUpDown lapY;
    private readonly NumericUpDown angle;
    private readonly CheckBox optimize;
    private readonly CheckBox quarterTurn;
    private readonly CheckBox autoOrientation;
    private readonly CheckBox reuseCutoffs;
    private readonly ElementPicker element;

    public MeshAreaForm(IReadOnlyList<WeldedMeshProduct> products, MeshBoundary boundary, ElementCatalogue elements,
        string unitLabel, double drawingUnitMm, MeshAreaDocument? current, bool optimizeOnly)
    {
        this.products = products;
        this.boundary = boundary;
        this.drawingUnitMm = drawingUnitMm;
        this.current = current;
        MeshAreaOptions options = current?.Options ?? new MeshAreaOptions();
        TableLayoutPanel table = DialogLayout.Begin(this, optimizeOnly ? "Optimise mesh area" : "Mesh area");
        product = DialogLayout.Row(table, "Product", DialogLayout.Choice(products, products.FirstOrDefault(p => p.Id == current?.Product.Id)));
        location = DialogLayout.Row(table, "Location", DialogLayout.Choice(["Bottom", "Top"], options.Location));
        cover = DialogLayout.Row(table, $"Cover ({unitLabel})", DialogLayout.Number(options.CoverMm / drawingUnitMm, 3));
        lapX = DialogLayout.Row(table, $"Lap along the length ({unitLabel})", DialogLayout.Number(options.LapXmm / drawingUnitMm, 3));
        lapY = DialogLayout.Row(table, $"Lap along the width ({unitLabel})", DialogLayout.Number(options.LapYmm / drawingUnitMm, 3));
        angle = DialogLayout.Row(table, "Angle (°)", DialogLayout.Number(options.AngleDegrees, 2, -360, 360));
        // Optimise mode forces this box on, and the locking below keeps it on.
        optimize = DialogLayout.Wide(table, new CheckBox { Text = "Optimise the layout", AutoSize = true, Checked = options.Optimize || optimizeOnly });
        quarterTurn = DialogLayout.Wide(table, new CheckBox { Text = "Allow a quarter turn", AutoSize = true, Checked = options.AllowQuarterTurn });
        autoOrientation = DialogLayout.Wide(table, new CheckBox { Text = "Orient along the boundary", AutoSize = true, Checked = options.AutoOrientation });
        reuseCutoffs = DialogLayout.Wide(table, new CheckBox { Text = "Reuse cut-offs", AutoSize = true, Checked = options.ReuseCutoffs });
        element = new ElementPicker(table, current?.ElementId);
        DialogLayout.Buttons(this, table, Accept);
        // Only a new area gets regulation laps; an edited one keeps its stored laps.
        if (current is null) ShowRegulationLaps();
        // In optimise mode the angle, quarter turn, orientation, cut-off reuse and element stay
        // editable. The other listed controls keep the values they were given.
        foreach (Control locked in new Control[] { product, location, cover, lapX, lapY, optimize })
            locked.Enabled = !optimizeOnly;
    }

    /// <summary>The mesh area accepted with OK.</summary>
    public MeshAreaDocument? Result { get; private set; }

    /// <summary>The planned layout of <see cref="Result"/>.</summary>
    public MeshLayout? AcceptedLayout { get; private set; }

    /// <summary>
    /// Hands the catalogue, and the callback that opens the elements dialog, to the picker. Before
    /// this call the list shows only "(none)" and the Elements button does nothing.
    /// </summary>
    public void ConfigureElements(ElementCatalogue catalogue, Func<ElementCatalogue> pickCatalogue) =>
        element.Configure(catalogue, pickCatalogue);

    /// <summary>
    /// Indexes products by the combo's selected index, so the combo must list the products in the
    /// same order as the products list.
    /// </summary>
    private WeldedMeshProduct SelectedProduct => products[product.SelectedIndex];

    /// <summary>A new area starts from the laps the regulations ask for the first product.</summary>
    private void ShowRegulationLaps()
    {
        // Guards the indexing in SelectedProduct, which has nothing to index when the product list
        // is empty.
        if (products.Count == 0) return;
        MeshLapRules2004.Result laps = MeshLapRules2004.Calculate(SelectedProduct, RegulationAuthority.MeshInput(SelectedProduct));
        DialogLayout.Set(lapX, laps.LapXmm / drawingUnitMm);
        DialogLayout.Set(lapY, laps.LapYmm / drawingUnitMm);
    }

    private void Accept()
    {
        // AcceptedLayout is set only after the regulation check and the planner both return, and
        // Result is set after that. A throw from either call leaves both properties as they were.
        MeshAreaDocument document = CreateDocument();
        RegulationAuthority.RequireMesh(document);
        AcceptedLayout = MeshAreaPlanner.Plan(document.Boundary, document.Product, document.Options);
        Result = document;
    }

    private MeshAreaDocument CreateDocument()
    {
        // Starting from the edited area keeps every field the dialog does not show.
        MeshAreaDocument initial = current ?? new MeshAreaDocument();
        // With "(none)" chosen, ElementId becomes null while ElementName falls back to the edited
        // area's earlier name.
        return initial with
        {
            Product = SelectedProduct,
            Boundary = boundary,
            DrawingUnitMm = drawingUnitMm,
            Options = initial.Options with
            {
                Location = (string)location.SelectedItem!,
                CoverMm = (double)cover.Value * drawingUnitMm,
                LapXmm = (double)lapX.Value * drawingUnitMm,
                LapYmm = (double)lapY.Value * drawingUnitMm,
                AngleDegrees = (double)angle.Value,
                Optimize = optimize.Checked,
                AllowQuarterTurn = quarterTurn.Checked,
                AutoOrientation = autoOrientation.Checked,
                ReuseCutoffs = reuseCutoffs.Checked,
            },
            ElementId = element.Selected?.Id,
            ElementName = element.Selected?.Name ?? initial.ElementName,
        };
    }
}
