/*
 * Produces the dimension labels for a bar-shape recipe and places them in the same frame as the
 * drawn bar. Each label first sits at the midpoint of its leg in the shape's own basis. The bar
 * path is then rebuilt with the recipe's end hooks, and its first point becomes the origin. Every
 * label is moved relative to that origin, optionally flipped in Y, and then rotated. Custom
 * recipes get no labels at all.
 */
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Core.Detailing;

public static class BarShapeParameterLabels
{
    public static IReadOnlyList<Label> Create(
        BarShapeRecipe recipe,
        double diameter,
        double rotationDegrees = 0,
        bool mirrored = false)
    {
        recipe.Validate();
        // Custom shapes have no fixed leg layout to anchor labels to, so an empty list is returned
        // instead of throwing.
        if (recipe.Kind == BarShapeKind.Custom)
        {
            return Array.Empty<Label>();
        }

        var a = recipe.A;
        var b = recipe.B;
        var c = recipe.C;
        var d = recipe.D;
        var angle = recipe.AngleDegrees * Math.PI / 180.0;
        // This is the horizontal run of a leg that rises b at the recipe angle. For example, b =
        // 100 at 45° gives 100, and at 90° it gives nearly 0. Only the Hook and Return90 arms use
        // it.
        var geometricHookDepth = b / Math.Tan(angle);

        // Each label is placed at the middle of its leg, for example Straight with a = 1000 puts A
        // at (500, 0). Any kind without an arm here throws.
        var labels = recipe.Kind switch
        {
            BarShapeKind.Straight => new[] { LabelAt("A", a / 2, 0) },
            BarShapeKind.L => new[] { LabelAt("A", a / 2, 0), LabelAt("B", a, b / 2) },
            BarShapeKind.U => new[] { LabelAt("A", a / 2, b), LabelAt("B", 0, b / 2), LabelAt("D", a, b - (c / 2)) },
            BarShapeKind.Z => new[] { LabelAt("A", a / 2, 0), LabelAt("B", a, b / 2), LabelAt("D", a + (c / 2), b) },
            BarShapeKind.Hook => new[] { LabelAt("A", a / 2, 0), LabelAt("B", a + geometricHookDepth, b / 2), LabelAt("D", a + geometricHookDepth + (c / 2), b) },
            BarShapeKind.Return90 => new[] { LabelAt("A", a / 2, 0), LabelAt("B", a + geometricHookDepth, b / 2), LabelAt("D", a + geometricHookDepth + (c / 2), b), LabelAt("E", a + (2 * geometricHookDepth) + c + (d / 2), 0) },
            BarShapeKind.ES3 => new[] { LabelAt("A", a / 2, -d), LabelAt("B", a, (b / 2) - d), LabelAt("D", c, b - d), LabelAt("E", 0, -d / 2) },
            BarShapeKind.Top135 => new[] { LabelAt("A", a / 2, 0), LabelAt("B", a, b / 2), LabelAt("D", a + (c / 2), b), LabelAt("E", a + c + (d / 2), 0) },
            BarShapeKind.Bottom135 => new[] { LabelAt("A", a / 2, 0), LabelAt("B", a, b / 2), LabelAt("D", a - (c / 2), b), LabelAt("E", a - c, b + d / 2) },
            BarShapeKind.IS3 => new[] { LabelAt("A", a / 2, b), LabelAt("B", 0, b / 2), LabelAt("D", a, b - (c / 2)), LabelAt("E", a + d / 2, b - c) },
            BarShapeKind.ES2 => new[] { LabelAt("A", a / 2, 0), LabelAt("B", a, b / 2), LabelAt("D", a + (c / 2), b), LabelAt("E", a + c, b + d / 2) },
            BarShapeKind.Trapezoid => new[] { LabelAt("A", 0, a / 2), LabelAt("B", b / 2, a + (b / 2)), LabelAt("D", b, a - (c / 2)) },
            BarShapeKind.Arc => new[] { LabelAt("A", a / 2 * Math.Sin(angle / 2), a - (a / 2 * Math.Cos(angle / 2))) },
            BarShapeKind.AngledL => new[] { LabelAt("A", a / 2, 0), LabelAt("B", a + (b / 2 * Math.Cos(angle)), b / 2 * Math.Sin(angle)) },
            BarShapeKind.AngledU => new[] { LabelAt("A", a / 2, b), LabelAt("B", 0, b / 2), LabelAt("D", a + (c / 2 * Math.Cos(angle)), b - (c / 2 * Math.Sin(angle))) },
            _ => throw new ArgumentException("The supplied bar shape is not supported.")
        };

        // The base path is built with both hook angles set to zero. The recipe's own hook angles
        // and mirror flags are then applied by BarEndHookEditor, so the origin taken below is the
        // start of the hooked path.
        var path = BarShapeLibrary.Create(
            recipe with { StartHookDegrees = 0, FinishHookDegrees = 0 },
            diameter).Segments;
        path = BarEndHookEditor.Build(
            path,
            diameter,
            recipe.StartHookDegrees,
            recipe.FinishHookDegrees,
            recipe.MirrorStartHook,
            recipe.MirrorFinishHook,
            BarEndHookDirection.Right);
        // Labels share the same technical basis as the rotated/mirrored bar figure.
        var origin = path[0].StartMm;
        var radians = rotationDegrees * Math.PI / 180.0;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        return labels
            .Select(label =>
            {
                var dx = label.Position.X - origin.X;
                // The translation happens first and the mirror second, so the flip is about the
                // horizontal line through the path start. The rotation is applied last.
                var dy = (label.Position.Y - origin.Y) * (mirrored ? -1 : 1);
                // This is a counterclockwise rotation by rotationDegrees about the path start. For
                // example, at 90° a label at (500, 0) relative to the origin ends up at about (0,
                // 500).
                return label with
                {
                    Position = new Point2(
                        dx * cos - dy * sin,
                        dx * sin + dy * cos)
                };
            })
            .ToArray();
    }

    internal static Label LabelAt(string key, double x, double y) => new(key, new Point2(x, y));

    /// <summary>Dimension label with its technical position in the standard bar-shape basis.</summary>
    public sealed record Label(string Key, Point2 Position);
}
