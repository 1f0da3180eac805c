using System.Drawing;
using System.Windows.Forms;
using GalbeTor.Core;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.UI.Forms;

/// <summary>
/// Edits a generated link: its shape and size, bar, hooks, cover and element. The link body comes
/// from StirrupShapeFactory with both hooks from BarEndHookEditor; an edited link keeps the place
/// and turn of the one it replaces.
/// </summary>
public sealed class StirrupForm : Form
{
    private readonly BarCurveDocument template;
    private readonly Point2 origin;
    private readonly double rotation;
    private readonly TextBox mark;
    private readonly ComboBox shape;
    private readonly NumericUpDown width;
    private readonly NumericUpDown height;
    private readonly NumericUpDown diameter;
    private readonly ComboBox grade;
    private readonly NumericUpDown quantity;
    private readonly ComboBox hook;
    private readonly NumericUpDown cover;
    private readonly CheckBox outline;
    private readonly ElementPicker element;

    /// <summary>A new 300 x 500 link with 135° hooks, in the role StirrupPlacement places.</summary>
    public static StirrupForm CreateNew(string mark) => new(new BarCurveDocument
    {
        SchemaVersion = BarCurveDocument.CurrentSchemaVersion,
        EntityId = Guid.NewGuid().ToString("D"),
        Mark = mark,
        DiameterMm = 8,
        SteelGrade = BarShapeLibrary.DefaultBendType,
        Quantity = 1,
        Segments = [],
        ReinforcementRole = BarCurveDocument.TransverseRole,
        StirrupShape = new StirrupShapeParameters(),
        StartHookDegrees = 135,
        NominalCoverMm = 25,
        ShowBeamOutline = true,
    });

    public StirrupForm(BarCurveDocument editable)
    {
        template = editable;
        StirrupShapeParameters current = editable.StirrupShape ?? new StirrupShapeParameters();
        // A stored link is found again as a generated body moved and turned in the drawing.
        if (editable.Segments.Count > 0)
            StirrupShapeFactory.TryPlacement(current, editable.DiameterMm, BarEndHookEditor.Read(editable).Body, out origin, out rotation);
        TableLayoutPanel table = DialogLayout.Begin(this, "Stirrup " + editable.Mark);
        mark = DialogLayout.Row(table, "Mark", new TextBox { Text = editable.Mark });
        shape = DialogLayout.Row(table, "Shape", DialogLayout.Choice([StirrupShapeFactory.Rectangular, StirrupShapeFactory.Circular], current.Shape));
        width = DialogLayout.Row(table, "Width (mm)", DialogLayout.Number(current.WidthMm, 1));
        height = DialogLayout.Row(table, "Height (mm)", DialogLayout.Number(current.HeightMm, 1));
        diameter = DialogLayout.Row(table, "Diameter (mm)", DialogLayout.Number(editable.DiameterMm, 1, 0, 100));
        grade = DialogLayout.Row(table, "Steel grade", DialogLayout.Grades(editable.SteelGrade));
        quantity = DialogLayout.Row(table, "Quantity", DialogLayout.Number(editable.Quantity, 0, 0, 100_000));
        hook = DialogLayout.Row(table, "Hooks (°)", DialogLayout.Choice([90, 135, 180], editable.StartHookDegrees ?? 135));
        cover = DialogLayout.Row(table, "Cover (mm)", DialogLayout.Number(editable.NominalCoverMm ?? 25, 1));
        outline = DialogLayout.Wide(table, new CheckBox { Text = "Show the beam outline", AutoSize = true, Checked = editable.ShowBeamOutline });
        element = new ElementPicker(table, editable.ElementId);
        DialogLayout.Buttons(this, table, () => AcceptedDocument = CreateStirrup());
    }

    /// <summary>The link accepted with OK.</summary>
    public BarCurveDocument AcceptedDocument { get; private set; }

    public void ConfigureElements(ElementCatalogue catalogue, Func<ElementCatalogue> pickCatalogue) =>
        element.Configure(catalogue, pickCatalogue);

    private StirrupShapeParameters CreateShape() => (template.StirrupShape ?? new StirrupShapeParameters()) with
    {
        Shape = (string)shape.SelectedItem!,
        WidthMm = (double)width.Value,
        HeightMm = (double)height.Value,
    };

    /// <summary>The hooked link path the controls give, checked against the link's envelope.</summary>
    private IReadOnlyList<BarPathSegment> CreatePath(StirrupShapeParameters link, double barMm, int hookDegrees)
    {
        var mirrors = StirrupShapeFactory.DefaultMirrors(link);
        IReadOnlyList<BarPathSegment> path = BarEndHookEditor.Build(StirrupShapeFactory.Body(link, barMm), barMm, hookDegrees, hookDegrees,
            mirrors.MirrorStart, mirrors.MirrorEnd, ReinforcementAnchorageRole.StirrupLink);
        StirrupShapeFactory.ValidateHookEnvelope(link, barMm, path, mirrors.MirrorStart, mirrors.MirrorEnd);
        return StirrupShapeFactory.Transform(path, origin, rotation);
    }

    private BarCurveDocument CreateStirrup()
    {
        StirrupShapeParameters link = CreateShape();
        double barMm = (double)diameter.Value;
        int hookDegrees = (int)hook.SelectedItem!;
        BarCurveDocument document = element.Apply(template with
        {
            Mark = mark.Text.Trim(),
            DiameterMm = barMm,
            SteelGrade = grade.Text.Trim(),
            Quantity = (int)quantity.Value,
            StirrupShape = link,
            Segments = CreatePath(link, barMm, hookDegrees),
            StartHookDegrees = hookDegrees,
            FinishHookDegrees = hookDegrees,
            StartHookTailMm = null,
            FinishHookTailMm = null,
            HookDetailingRole = ReinforcementAnchorageRole.StirrupLink,
            NominalCoverMm = (double)cover.Value,
            ShowBeamOutline = outline.Checked,
        });
        document.Validate();
        return document;
    }
}
