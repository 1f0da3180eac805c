/*
 * Sizes each panel by the bounding box of its cut rings and places panels largest area first, ties
 * broken by panel number. Each goes into the free rectangle with the least spare area that fits it
 * at a grid-snapped position, or onto a new stock sheet if none fits or reuse is off. Each
 * placement splits its rectangle into leftover strips that later panels can use.
 */
using GalbeTor.Geometry;
using xa;

namespace GalbeTor.Core.Detailing;

/// <summary>Packs cut template pieces into stock sheets by reusing offcuts first.</summary>
public static class MeshCuttingPlanner
{
    /// <summary>Creates a deterministic material plan with best-fit offcut reuse.</summary>
    public static MeshCuttingPlan Plan(
        MeshLayout layout,
        WeldedMeshProduct product,
        CancellationToken cancellation = default,
        bool reuse = true)
    {
        product.Validate();

        var free = new List<Free>();
        var pieces = new List<MeshCutPiece>();
        var sheet = 0;
        foreach (var piece in layout.Panels.Select(p =>
        {
            var points = p.CutRingsMm.SelectMany(r => r).ToArray();
            var minimumX = points.Min(v => v.X);
            var minimumY = points.Min(v => v.Y);
            return (
                p,
                minimumX,
                minimumY,
                maximumX: points.Max(v => v.X) - minimumX,
                maximumY: points.Max(v => v.Y) - minimumY);
        }).OrderByDescending(p => p.maximumX * p.maximumY).ThenBy(p => p.p.Number))
        {
            cancellation.ThrowIfCancellationRequested();
            // Phase is how far the box corner sits from the panel origin, so that placements keep
            // the mesh grid aligned.
            var phaseX = piece.minimumX - piece.p.OriginMm.X;
            var phaseY = piece.minimumY - piece.p.OriginMm.Y;
            var best = free
                .Where(_ => reuse)
                .Select((r, i) => (R: r, Index: i, X: A(r.X, phaseX, product.SpacingY), Y: A(r.Y, phaseY, product.SpacingX)))
                .Where(c => c.X + piece.maximumX <= c.R.X + c.R.W + .000001
                    && c.Y + piece.maximumY <= c.R.Y + c.R.H + .000001)
                .OrderBy(c => c.R.W * c.R.H - piece.maximumX * piece.maximumY)
                .ThenBy(c => c.R.Sheet)
                .ToArray();

            Free region;
            double x, y;
            if (best.Length == 0)
            {
                region = new(++sheet, 0, 0, product.LengthMm, product.WidthMm);
                x = phaseX;
                y = phaseY;
                // A fresh sheet places the box at its phase offset, so a panel that overruns the
                // sheet at that offset is rejected.
                if (x < -.001 || y < -.001 || x + piece.maximumX > product.LengthMm + .001 || y + piece.maximumY > product.WidthMm + .001)
                    throw new ArgumentException(akx.nj());
            }
            else
            {
                // The index is still valid because it was taken from the list before any removal.
                region = best[0].R; x = best[0].X; y = best[0].Y; free.RemoveAt(best[0].Index);
            }

            void Add(double ax, double ay, double w, double h)
            {
                if (w > .001 && h > .001) free.Add(new(region.Sheet, ax, ay, w, h));
            }
            // Splits the region into a full-width strip below, left and right strips at the
            // piece's height, and a full-width strip above. Add drops any strip 0.001 wide or
            // less.
            Add(region.X, region.Y, region.W, y - region.Y);
            Add(region.X, y, x - region.X, piece.maximumY);
            Add(x + piece.maximumX, y, region.X + region.W - x - piece.maximumX, piece.maximumY);
            Add(region.X, y + piece.maximumY, region.W, region.Y + region.H - y - piece.maximumY);
            pieces.Add(new(piece.p.Number, region.Sheet, new(x, y), new(piece.minimumX, piece.minimumY), piece.maximumX, piece.maximumY));
        }

        return new([.. pieces.OrderBy(p => p.PanelNumber)], sheet, product.LengthMm, product.WidthMm);
    }
    /// <summary>
    /// Snaps a up to the next grid line b + k·c. For a=105, b=10, c=50: ceil(1.9)=2, giving 110.
    /// The small epsilon keeps a=110 at 110.
    /// </summary>
    internal static double A(double a, double b, double c) => b + Math.Ceiling((a - b - .0000001) / c) * c;
    private sealed record Free(int Sheet, double X, double Y, double W, double H);
}
