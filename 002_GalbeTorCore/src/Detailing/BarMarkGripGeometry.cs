using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

/// <summary>Stable anchors for one designer-authored bar mark.</summary>
/// <param name="Attachment">Connected point on the selected bar.</param>
/// <param name="Position">First point of the manual mark leader.</param>
/// <param name="TextDirection">Second point of the leader and the mark's reading direction.</param>
public sealed record BarMarkGripGeometry(Point2 Attachment, Point2 Position, Point2 TextDirection)
{
    public IReadOnlyList<Point2> Points => [Attachment, Position, TextDirection];

    /// <summary>Returns the geometry with one grip translated. Attachment can be re-projected onto the steel.</summary>
    public BarMarkGripGeometry Move(BarMarkGripKind kind, Point2 offset,
        Func<Point2, Point2>? projectToReinforcement = null)
    {
        if (!double.IsFinite(offset.X) || !double.IsFinite(offset.Y))
            throw new ArgumentException("A bar mark cannot be moved to a non-finite location.");
        Point2 Shift(Point2 p) => new(p.X + offset.X, p.Y + offset.Y);
        return kind switch
        {
            BarMarkGripKind.Attachment => this with
            {
                Attachment = (projectToReinforcement ?? throw new ArgumentException(nameof(projectToReinforcement)))(Shift(Attachment))
            },
            BarMarkGripKind.Position => this with { Position = Shift(Position), TextDirection = Shift(TextDirection) },
            BarMarkGripKind.TextDirection when Distance(Shift(TextDirection), Position) > 1e-9 => this with
            {
                TextDirection = Shift(TextDirection)
            },
            BarMarkGripKind.TextDirection => this,
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
    }

    private static double Distance(Point2 a, Point2 b) => Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));
}
