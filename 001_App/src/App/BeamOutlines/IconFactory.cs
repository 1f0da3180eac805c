/*
 * Produces WPF image sources for icons from resources embedded in the assembly, in three ways.
 * Vector icons read an XML resource whose child elements each give a stroke brush, thickness, fill
 * brush and path data, and render it into a 32x32 bitmap. Bitmap icons decode a base64 resource,
 * crop it, erode its alpha edges and scale it centred into 32x32. Two-layer icons stay vector as a
 * DrawingImage with a base and an accent geometry. Every result is frozen before return, and
 * nothing is cached, so each call builds a new image.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Localization;

namespace App.BeamOutlines;

internal static class IconFactory
{
    /// <summary>
    /// Most accessors differ only in the Messages string naming their resource or geometry; each
    /// call decodes and renders again, so callers that show an icon often need to keep the returned
    /// source.
    /// </summary>
    internal static ImageSource IconDefault() => LoadVectorIcon(Messages.lO());
    internal static ImageSource IconAlternate() => LoadVectorIcon(Messages.lo());
    internal static ImageSource IconBordered() => LoadVectorIcon(Messages.lP());
    internal static ImageSource IconSecondary() => LoadVectorIcon(Messages.lp());
    internal static ImageSource IconWideCropped() => LoadCroppedIcon(Messages.lQ(), null, 7);
    /// <summary>
    /// A null crop area falls back to the rectangle 360,168 sized 560x900; the resource is always
    /// treated as base64 text, and the blue-only filter is always off.
    /// </summary>
    private static ImageSource LoadCroppedIcon(string resourceName, Int32Rect? cropArea = null, int erosion = 7)
        { string name = resourceName; Int32Rect? area = cropArea; return LoadBitmapIcon(name, area.HasValue ? area.GetValueOrDefault() : new System.Windows.Int32Rect(360, 168, 560, 900), erosion, true, false); }
    private static System.Windows.Media.ImageSource LoadVectorIcon(string resourceName)
    {
        // The resource name gets the Messages.lq() prefix here, unlike LoadBitmapIcon, which uses
        // the name as given; a missing resource throws InvalidOperationException.
        using var stream = typeof(IconFactory).Assembly.GetManifestResourceStream((Messages.lq() + resourceName)) ?? throw new System.InvalidOperationException(Messages.lR() + resourceName);
        var document = System.Xml.Linq.XDocument.Load(stream);
        var visual = new System.Windows.Media.DrawingVisual();
        // The using covers the whole loop, so the drawing content is closed when the loop ends;
        // Render below would otherwise see an empty visual.
        using (var context = visual.RenderOpen())
        foreach (var element in document.Root!.Elements())
        {
            // A missing attribute casts to a null string: ParseBrush then gives no brush, but a
            // missing thickness makes double.Parse throw. Invariant culture keeps "1.5" from being
            // read with a comma decimal separator.
            var pen = new System.Windows.Media.Pen(ParseBrush((string)element.Attribute(Messages.Ik())!), double.Parse((string)element.Attribute(Messages.lr())!, System.Globalization.CultureInfo.InvariantCulture)) { StartLineCap = System.Windows.Media.PenLineCap.Round, EndLineCap = System.Windows.Media.PenLineCap.Round, LineJoin = System.Windows.Media.PenLineJoin.Round };
            context.DrawGeometry(ParseBrush((string)element.Attribute(Messages.lS())!), pen, System.Windows.Media.Geometry.Parse((string)element.Attribute(Messages.IK())!));
        }
        // 32x32 at 96 DPI gives one pixel per geometry unit, so path coordinates outside 0 to 32
        // are clipped.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(32, 32, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
    /// <summary>
    /// When base64Encoded is set, the whole resource is read as text and decoded into a memory
    /// stream; otherwise the raw resource stream is decoded as an image.
    /// </summary>
    private static ImageSource LoadBitmapIcon(string resourceName, Int32Rect cropArea, int erosion, bool base64Encoded, bool blueOnly)
    {
        using var resource = typeof(IconFactory).Assembly.GetManifestResourceStream(resourceName) ?? throw new System.InvalidOperationException(Messages.ls() + resourceName);
        using var reader = base64Encoded ? new System.IO.StreamReader(resource) : null;
        using var decoded = base64Encoded ? new System.IO.MemoryStream(System.Convert.FromBase64String(reader!.ReadToEnd())) : null;
        var source = decoded ?? resource;
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        // OnLoad reads all pixels during EndInit, which the using declarations need, because they
        // dispose the streams when the method returns.
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource = source;
        image.EndInit();
        image.Freeze();
        var cropped = new System.Windows.Media.Imaging.CroppedBitmap(image, cropArea);
        cropped.Freeze();
        // Converting to Bgra32 fixes four bytes per pixel in blue, green, red, alpha order, so
        // alpha is at offset 3 and the stride is width times 4.
        var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(cropped, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var stride = converted.PixelWidth * 4;
        var pixels = new byte[stride * converted.PixelHeight];
        converted.CopyPixels(pixels, stride, 0);
        // Erosion reads from pixels and writes into this copy, so alpha already lowered in this
        // pass does not spread further to later pixels.
        var result = (byte[])pixels.Clone();
        // Only the four pixels exactly erosion steps away along each axis are sampled, not every
        // pixel in between.
        var offsets = new (int, int)[]
        {
            (-erosion, 0),
            (erosion, 0),
            (0, -erosion),
            (0, erosion),
        };
        for (var y = 0; y < converted.PixelHeight; y++)
        for (var x = 0; x < converted.PixelWidth; x++)
        {
            var alpha = pixels[(((y * stride) + (x * 4)) + 3)];
            var index = (y * stride) + (x * 4);
            // With blueOnly, only pixels whose blue byte exceeds red by more than 25 are eroded,
            // e.g. B=200, R=150 gives 200 > 175 and erodes. The sum is an int, so red 240 gives
            // 265, which no byte can exceed.
            if ((erosion > 0) && (!blueOnly || (pixels[index] > (pixels[(index + 2)] + 25))))
            foreach (var offset in offsets)
            {
                var neighbourX = (x + offset.Item1);
                var neighbourY = (y + offset.Item2);
                // Neighbours outside the image count as alpha 0, so every pixel within erosion of
                // an edge turns transparent; with erosion 7, x=3 samples x=-4.
                var neighbourAlpha = ((neighbourX < 0) || (neighbourY < 0) || (neighbourX >= converted.PixelWidth) || (neighbourY >= converted.PixelHeight)) ? (byte)0 : pixels[((neighbourY * stride) + (neighbourX * 4)) + 3];
                alpha = Math.Min(alpha, neighbourAlpha);
            }
            // Alpha below 32 becomes 0 for every pixel, eroded or not, which removes faint
            // fringes; colour bytes are left unchanged.
            result[((y * stride) + (x * 4)) + 3] = (alpha < 32) ? (byte)0 : alpha;
        }
        var cleaned = System.Windows.Media.Imaging.BitmapSource.Create(converted.PixelWidth, converted.PixelHeight, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, result, stride);
        cleaned.Freeze();
        var visual = new System.Windows.Media.DrawingVisual();
        // HighQuality scaling applies because the crop is drawn much smaller than its source size.
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(visual, System.Windows.Media.BitmapScalingMode.HighQuality);
        using (var context = visual.RenderOpen())
        {
            // The longer side fits 32 and the aspect ratio is kept, with the image centred. The
            // default 560x900 crop gives scale 32/900, about 19.9x32, offset x about 6.04; the
            // banner 1008x230 gives 32x7.3, offset y about 12.35.
            var scale = Math.Min(32.0 / cropped.PixelWidth, 32.0 / cropped.PixelHeight);
            var width = cropped.PixelWidth * scale;
            var height = cropped.PixelHeight * scale;
            context.DrawImage(cleaned, new System.Windows.Rect(((32.0 - width) / 2.0), ((32.0 - height) / 2.0), width, height));
        }
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(32, 32, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
    internal static ImageSource IconTertiary() => LoadVectorIcon(Messages.lT());
    internal static ImageSource IconDiamond() => LoadVectorIcon(Messages.LQ());
    /// <summary>
    /// The third argument is the accent colour string, parsed by BrushConverter for the accent pen.
    /// </summary>
    internal static ImageSource IconTwoTone() => CreateTwoLayerIcon(Messages.lt(), Messages.lU(), Messages.lu(), false);
    internal static ImageSource IconTextOnly() => LoadVectorIcon(Messages.lV());
    internal static ImageSource IconQuiet() => LoadVectorIcon(Messages.ev());
    internal static ImageSource IconFrame() => LoadVectorIcon(Messages.lv());
    internal static ImageSource IconFilled() => LoadVectorIcon(Messages.lW());
    internal static ImageSource IconGlyph() => LoadVectorIcon(Messages.lw());
    internal static ImageSource IconCompact() => LoadVectorIcon(Messages.lX());
    internal static ImageSource IconHollow() => LoadVectorIcon(Messages.lx());
    internal static ImageSource IconRounded() => LoadVectorIcon(Messages.lY());
    internal static ImageSource IconLarge() => LoadVectorIcon(Messages.ly());
    /// <summary>
    /// An explicit wide, short crop area and a stronger erosion of 10 are used in place of the
    /// defaults.
    /// </summary>
    internal static ImageSource IconBanner() => LoadCroppedIcon(Messages.lZ(), new System.Windows.Int32Rect(124, 542, 1008, 230), 10);
    internal static ImageSource IconOutline() => LoadVectorIcon(Messages.lz());
    internal static ImageSource IconPlay() => LoadVectorIcon(Messages.MA());
    internal static ImageSource IconStacked() => LoadCroppedIcon(Messages.Ma(), null, 7);
    internal static ImageSource IconFlag() => LoadVectorIcon(Messages.MB());
    internal static ImageSource IconLined() => CreateTwoLayerIcon(Messages.Mb(), Messages.MC(), Messages.Mc(), false);
    internal static ImageSource IconShield() => LoadVectorIcon(Messages.MD());
    internal static ImageSource IconMarker() => LoadVectorIcon(Messages.Md());
    internal static ImageSource IconStar() => CreateTwoLayerIcon(Messages.ME(), Messages.Me(), Messages.MF(), false);
    internal static ImageSource IconGear() => CreateTwoLayerIcon(Messages.Mf(), Messages.MG(), Messages.Mc(), false);
    internal static ImageSource IconBell() => LoadVectorIcon(Messages.Mg());
    internal static ImageSource IconCloud() => CreateTwoLayerIcon(Messages.MH(), Messages.Mh(), Messages.MI(), false);
    internal static ImageSource IconPower() => LoadVectorIcon(Messages.kc());
    internal static ImageSource IconWarning() => LoadVectorIcon(Messages.Mi());
    internal static ImageSource IconPin() => CreateTwoLayerIcon(Messages.MJ(), Messages.Mj(), Messages.lu(), false);
    internal static ImageSource IconSearch() => CreateTwoLayerIcon(Messages.MK(), Messages.Mk(), Messages.lu(), false);
    internal static ImageSource IconLock() => CreateTwoLayerIcon(Messages.ML(), Messages.Ml(), Messages.Mc(), false);
    internal static ImageSource IconTag() => LoadVectorIcon(Messages.MM());
    internal static ImageSource IconInfo() => LoadVectorIcon(Messages.cy());
    internal static ImageSource IconMail() => CreateTwoLayerIcon(Messages.Mm(), Messages.MN(), Messages.Mc(), false);
    internal static ImageSource IconFolder() => CreateTwoLayerIcon(Messages.Mn(), Messages.MO(), Messages.lu(), false);
    internal static ImageSource IconChart() => LoadVectorIcon(Messages.Mo());
    internal static ImageSource IconTrash() => LoadVectorIcon(Messages.MP());
    internal static ImageSource IconClock() => LoadVectorIcon(Messages.Mp());
    internal static ImageSource IconUser() => LoadVectorIcon(Messages.MQ());
    internal static ImageSource IconLink() => LoadVectorIcon(Messages.LI());
    internal static ImageSource IconEdit() => LoadVectorIcon(Messages.Mq());
    internal static ImageSource IconCamera() => LoadVectorIcon(Messages.DX());
    internal static ImageSource IconMicrophone() => LoadVectorIcon(Messages.MR());
    internal static ImageSource IconDownload() => LoadVectorIcon(Messages.Mr());
    internal static ImageSource IconUpload() => LoadVectorIcon(Messages.KQ());
    internal static ImageSource IconPrint() => LoadVectorIcon(Messages.Ks());
    internal static ImageSource IconRefresh() => LoadVectorIcon(Messages.Kw());
    internal static ImageSource IconComposite()
    {
        var group = new System.Windows.Media.DrawingGroup();
        // A transparent 32x32 rectangle keeps the group's bounds at the full square, so the icon
        // geometry keeps its own position and padding.
        group.Children.Add(new System.Windows.Media.GeometryDrawing(System.Windows.Media.Brushes.Transparent, null, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, 32, 32))));
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 202, 220));
        brush.Freeze();
        // The single geometry is filled with a fixed RGB colour and has no outline.
        var geometry = System.Windows.Media.Geometry.Parse(Messages.MS());
        geometry.Freeze();
        group.Children.Add(new System.Windows.Media.GeometryDrawing(brush, null, geometry));
        group.Freeze();
        var visual = new System.Windows.Media.DrawingVisual();
        using (var context = visual.RenderOpen())
        context.DrawDrawing(group);
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(32, 32, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
    internal static ImageSource IconSettingsTwoTone() => CreateTwoLayerIcon(Messages.Ms(), Messages.MT(), Messages.HF(), false);
    /// <summary>
    /// Every caller shown passes a colour and false for fillAccent, so the default colour is unused
    /// and accents are only stroked. The base path is stroked with the Messages.Mt() colour.
    /// </summary>
    private static ImageSource CreateTwoLayerIcon(string basePath, string accentPath, string accentColor = "#46B4E6", bool fillAccent = false)
    {
        var group = new System.Windows.Media.DrawingGroup();
        // A DrawingImage takes its size from the drawing bounds; this transparent 16x16 square
        // keeps the size at 16x16 with the origin at 0,0.
        group.Children.Add(new System.Windows.Media.GeometryDrawing(System.Windows.Media.Brushes.Transparent, null, new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, 16, 16))));
        group.Children.Add(new System.Windows.Media.GeometryDrawing(null, CreateOutlinePen(Messages.Mt()), System.Windows.Media.Geometry.Parse(basePath)));
        group.Children.Add(new System.Windows.Media.GeometryDrawing(fillAccent ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(accentColor)! : null, CreateOutlinePen(accentColor), System.Windows.Media.Geometry.Parse(accentPath)));
        group.Freeze();
        var image = new System.Windows.Media.DrawingImage(group);
        image.Freeze();
        return image;
    }
    /// <summary>
    /// Null or the Messages.MU() value mean no brush; any other string goes to BrushConverter,
    /// which throws on text it cannot parse.
    /// </summary>
    internal static System.Windows.Media.Brush? ParseBrush(string value) => ((value == null) || (value == Messages.MU())) ? null : (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(value)!;
    /// <summary>
    /// Pen thickness is fixed at 1.4 whatever the colour, with round caps and joins like the vector
    /// icon pens.
    /// </summary>
    internal static System.Windows.Media.Pen CreateOutlinePen(string color) => new((System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(color)!, 1.4) { StartLineCap = System.Windows.Media.PenLineCap.Round, EndLineCap = System.Windows.Media.PenLineCap.Round, LineJoin = System.Windows.Media.PenLineJoin.Round };
}
