/*
 * Checks the geometry and code-rule engines: a closed rectangular link body and its hooks,
 * recovering its placement, a circular link's sweep, EC2 2004 lap splice lengths and welded mesh
 * laps. The comments beside the asserts work the expected numbers by hand.
 */
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace GalbeTor.Tests.Core;

public class EngineRulesTests
{
    [Fact]
    public void ClosedRectangularLinkFillsItsBoxAndItsHooksWrapTheClosingCorner()
    {
        // 300 × 500 link of 10 mm bars on the 40 mm mandrel: centreline 5 mm inside, corners r = 25.
        var shape = new StirrupShapeParameters();
        var body = StirrupShapeFactory.Body(shape, 10);
        var points = body.SelectMany(s => new[] { s.StartMm, s.EndMm }).ToArray();
        // The bounding box of all segment ends lies 5 mm inside the 300 × 500 box on every side.
        Assert.Equal((5d, 295d, 5d, 495d), (points.Min(p => p.X), points.Max(p => p.X), points.Min(p => p.Y), points.Max(p => p.Y)));
        // Straight legs: 500 − 2·5 − 2·25 = 440 and 300 − 2·5 − 2·25 = 240.
        Assert.Equal(new[] { 440d, 240, 440, 240 }, body.Where(s => s.Kind == BarPathSegment.KindLine).Select(s => Math.Round(s.StartMm.DistanceTo(s.EndMm), 6)));
        Assert.All(body.Where(s => s.Kind == BarPathSegment.KindArc), s => Assert.Equal(25, s.CenterMm!.Value.DistanceTo(s.StartMm), 6));

        var mirrors = StirrupShapeFactory.DefaultMirrors(shape);
        var hooked = BarEndHookEditor.Build(body, 10, 135, 135, mirrors.MirrorStart, mirrors.MirrorEnd, "Link");
        StirrupShapeFactory.ValidateHookEnvelope(shape, 10, hooked, mirrors.MirrorStart, mirrors.MirrorEnd);
        // Both hooks, the second and second-to-last segments, bend about the closing corner's
        // centre: 5 + 25 = 30 across and 495 − 25 = 470 up.
        Assert.All(new[] { hooked[1], hooked[^2] }, hook => Assert.True(hook.CenterMm!.Value.DistanceTo(new Point2(30, 470)) < 1e-9));
        var outward = BarEndHookEditor.Build(body, 10, 135, 135, !mirrors.MirrorStart, !mirrors.MirrorEnd, "Link");
        // Flipping both mirror flags turns the hooks outward, and the envelope check must reject
        // them.
        Assert.Throws<ArgumentException>(() => StirrupShapeFactory.ValidateHookEnvelope(shape, 10, outward, !mirrors.MirrorStart, !mirrors.MirrorEnd));

        var placed = StirrupShapeFactory.Transform(body, new Point2(1000, 2000), 0.5);
        // TryPlacement reads the origin and rotation back from the moved body; a 310 mm width no
        // longer matches the body, so that call returns false.
        Assert.True(StirrupShapeFactory.TryPlacement(shape, 10, placed, out var origin, out var rotation));
        Assert.Equal(1000, origin.X, 6);
        Assert.Equal(2000, origin.Y, 6);
        Assert.Equal(0.5, rotation, 9);
        Assert.False(StirrupShapeFactory.TryPlacement(shape with { WidthMm = 310 }, 10, placed, out _, out _));
    }

    [Fact]
    public void CircularLinkRunsOneTurnPlusItsOverlapOnItsCentreline()
    {
        var shape = new StirrupShapeParameters { Shape = StirrupShapeFactory.Circular, WidthMm = 400, HeightMm = 400 };
        var body = StirrupShapeFactory.Body(shape, 10);
        // Radius 195 = 400/2 − 10/2, the centreline of a 10 mm bar inside a 400 mm circle.
        Assert.All(body, s => Assert.Equal(195, s.CenterMm!.Value.DistanceTo(s.StartMm), 6));
        Assert.All(body, s => Assert.Equal(new Point2(200, 200), s.CenterMm));
        // 360° + 60° overlap, in three arcs of 140° running counter-clockwise.
        var sweep = body.Sum(s => Math.Acos(Math.Clamp(((s.StartMm.X - 200) * (s.EndMm.X - 200) + (s.StartMm.Y - 200) * (s.EndMm.Y - 200)) / (195d * 195), -1, 1)));
        Assert.Equal(420, sweep * 180 / Math.PI, 6);
        Assert.All(body, s => Assert.True(s.CounterClockwise));
        // Mirroring horizontally gives the flag pair (false, true).
        Assert.Equal((false, true), StirrupShapeFactory.DefaultMirrors(shape with { MirrorHorizontally = true }));
    }

    [Fact]
    public void LapSpliceIsAlpha6TimesTheBasicAnchorageLengthAboveItsMinimum()
    {
        // fck 25: fctd = 0.7·0.3·25^(2/3)/1.5 = 1.1970, fbd = 2.25·fctd = 2.6932 MPa;
        // l_b,rqd = 16/4 · 434.78/2.6932 = 645.74 mm.
        Ec2LapSplice2004.Result Lap(double d, double stress, double percent) =>
            Ec2LapSplice2004.Calculate(new(d, 25, stress, true, 1.5, 1, percent));
        // 968.6 is 1.5 × 645.74 and 913.2 is about 1.414 × 645.74, the factors for 100 % and 50 %
        // lapped.
        Assert.Equal(968.6, Lap(16, 500 / 1.15, 100).RequiredLengthMm, 1);
        Assert.Equal(913.2, Lap(16, 500 / 1.15, 50).RequiredLengthMm, 1);
        // 6 mm at 200 MPa: l_b,rqd = 111.4 mm, below the 200 mm floor.
        Assert.Equal(200, Lap(6, 200, 25).RequiredLengthMm, 6);
        // A lapped percentage of zero is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => Lap(16, 500 / 1.15, 0));
    }

    [Fact]
    public void MeshLapsFollowTheMainWireLapOrTable84()
    {
        var product = new WeldedMeshProduct
        {
            Id = "Q257", Designation = "Q257", Manufacturer = "M", Country = "DE", SteelGrade = "B500A",
            SourceId = "s", SourceUrl = "u", SourceEdition = "e",
            DiameterX = 7, DiameterY = 7, SpacingX = 150, SpacingY = 150, LengthMm = 6000, WidthMm = 2150,
        };
        var input = new MeshLapRules2004.Input(25, 500 / 1.15, 500 / 1.15, true, 1.5, 1, false, false);
        // Main 7 mm wires: 1.5 · 7/4 · 434.78/2.6932 = 423.8 mm, rounded up to 425 mm.
        Assert.Equal(new MeshLapRules2004.Result(425, 425), MeshLapRules2004.Calculate(product, input));
        // Layered: stress capped at 0.8·fyd gives 339.0 → 350 mm; secondary 7 mm Y wires: max(250, 2 · 150).
        Assert.Equal(new MeshLapRules2004.Result(350, 300), MeshLapRules2004.Calculate(product, input with { Layered = true, SecondaryY = true }));
        // 12 mm at 75 mm gives 1508 mm²/m, more than layered sheets may lap at one section.
        var heavy = product with { DiameterX = 12, SpacingX = 75 };
        Assert.Throws<ArgumentException>(() => MeshLapRules2004.Calculate(heavy, input with { Layered = true }));
    }
}
