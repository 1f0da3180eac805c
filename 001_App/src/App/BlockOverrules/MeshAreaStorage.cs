/*
 * Stores a mesh-area document as chunked text in a block reference's extension dictionary, draws
 * its panels into a new anonymous block definition, and keeps a SHA-256 fingerprint so later edits
 * can be detected. SaveDocument splits the serialized document into 200-character Text entries and
 * LoadDocument joins them again. SaveDisplayStyle can store a display style, and it always
 * rewrites the fingerprint from the stored data and the block's current entities. It must
 * therefore run after the document and block contents are final. ValidateDrawingUnits checks scale
 * and units, then compares the stored fingerprint with a freshly computed one.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App.BeamOutlines;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Enums;
using GalbeTor.Core.Models;
using GalbeTor.Geometry;
using GalbeTor.UI.Settings;

namespace App.BlockOverrules;

internal static class MeshAreaStorage
{
    /// <summary>
    /// Key holds the document chunks, GeometryKey holds the fingerprint hash, and DisplayKey holds
    /// the display-style JSON chunks, all in the block's extension dictionary.
    /// </summary>
    private const string Key = "VELLAVIA_GALBETOR_MESH_V1";
    private const string GeometryKey = "VELLAVIA_GALBETOR_MESH_GEOMETRY";
    private const string DisplayKey = "VELLAVIA_GALBETOR_MESH_DISPLAY";
    /// <summary>
    /// Only the document entry counts, and an entity with no extension dictionary is treated as
    /// having none.
    /// </summary>
    internal static bool HasMeshExtension(Entity entity, Transaction tr) => !entity.ExtensionDictionary.IsNull && ((DBDictionary)tr.GetObject(entity.ExtensionDictionary,OpenMode.ForRead)).Contains(Key);
    internal static MeshAreaDocument? LoadDocument(BlockReference block, Transaction tr)
    {
        if(!HasMeshExtension(block,tr)) return null;
        var dict=(DBDictionary)tr.GetObject(block.ExtensionDictionary,OpenMode.ForRead);
        using var data=((Xrecord)tr.GetObject(dict.GetAt(Key),OpenMode.ForRead)).Data;
        // An Xrecord whose data buffer is empty or missing is reported as a missing document.
        var values=data?.AsArray();if(values==null) throw new ArgumentException(Message.t("error.meshManagedMiss"));
        // The 10,000-entry limit matches what SaveDocument can write: 2,000,000 characters at 200
        // per chunk. Every entry must be a Text string before the chunks are joined.
        if(values.Length>10000 || values.Any(v=>v.TypeCode!=(short)DxfCode.Text || !(v.Value is string))) throw new ArgumentException(Message.t("error.meshManagedChunk"));
        var document=MeshAreaDocument.Deserialize(string.Concat(values.Select(v=>(string)v.Value!)));
        // The element name is refreshed from the catalogue on each load, and if the element is not
        // found the stored document is returned as it is.
        var pier=CatalogueStore.LoadCatalogue(block.Database,tr).Find(document.ElementId,null);
        return pier is null?document:document with{ElementName=pier.Name};
    }
    internal static void SaveDocument(BlockReference block, Transaction tr, MeshAreaDocument document)
    {
        var text=document.Serialize();
        // This cap keeps the chunk count within the 10,000 entries that LoadDocument accepts.
        if(text.Length>2_000_000) throw new ArgumentException(Message.t("error.meshManagedTooLarge"));
        if(!block.IsWriteEnabled)block.UpgradeOpen();
        if(block.ExtensionDictionary.IsNull)block.CreateExtensionDictionary();
        var dict=(DBDictionary)tr.GetObject(block.ExtensionDictionary,OpenMode.ForWrite);
        // The chunk count rounds up, so 450 characters give (450+199)/200 = 3 chunks of 200, 200
        // and 50.
        var chunks=Enumerable.Range(0,(text.Length+199)/200).Select(i=>new TypedValue((int)DxfCode.Text,text.Substring(i*200,Math.Min(200,text.Length-i*200)))).ToArray();
        using var data=new ResultBuffer(chunks);
        // An existing Xrecord has its data replaced in place, and only a missing one is created
        // and added to the transaction.
        if(dict.Contains(Key)){((Xrecord)tr.GetObject(dict.GetAt(Key),OpenMode.ForWrite)).Data=data;return;}
        using var xrecord=new Xrecord{Data=data};dict.SetAt(Key,xrecord);tr.AddNewlyCreatedDBObject(xrecord,true);
    }
    internal static ObjectId BuildMeshBlock(Database db, Transaction tr, MeshAreaDocument document, MeshLayout layout, MeshDisplayStyle? display = null)
    {
        // If no style is passed, the settings' mesh style for the current space is used, and
        // either way it is adapted by MeshSingleSheet.Presentation before validation.
        display = MeshSingleSheet.Presentation(document, display ?? LayoutUnits.GetMeshStyle(GalbeTorSettingsStore.Load(), db, db.CurrentSpaceId, tr));
        display.Validate();

        // This estimates the wire count as panels × (ceil(length/spacingY) +
        // ceil(width/spacingX)). For example, 2 panels of 6000×2400 at 150 spacing give 2×(40+16)
        // = 112. The estimate is checked only in WELDLINE mode.
        double linework=layout.Panels.Count*(Math.Ceiling(document.Product.LengthMm/document.Product.SpacingY)+Math.Ceiling(document.Product.WidthMm/document.Product.SpacingX));
        if(display.Mode=="WELDLINE" && linework>100_000)throw new ArgumentException(Message.t("error.meshWeldlineTooLarge"));
        // The "*U" prefix plus a GUID gives each mesh sheet its own anonymous, non-explodable
        // definition.
        var table=(BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForWrite);var definition=new BlockTableRecord{Name="*U_GALBETOR_MESH_SHEET_"+Guid.NewGuid().ToString("N"),Explodable=false};
        try{
            table.Add(definition);tr.AddNewlyCreatedDBObject(definition,true);int entities=0;double lineWidthMm=GalbeTorSettingsStore.Load().DisplayWidth(PathKeyPairs.Width,document.DrawingUnitMm);
            foreach(var panel in layout.Panels)
            {
                foreach(var ring in panel.CutRingsMm)
                {
                    using var pl=new Polyline();
                    for(int i=0;i<ring.Length;i++){var p=ToWorld(ring[i],ref layout,ref document,ref definition,ref tr,ref entities);pl.AddVertexAt(i,new(p.X,p.Y),0,0,0);}
                    // Colour and width are set after AddEntity because AddEntity resets layer,
                    // colour and lineweight to the block defaults.
                    pl.Closed=true;AddEntity(pl,ref definition,ref layout,ref document,ref tr,ref entities);if(display.ContourColor is {} c0)pl.Color=LayoutUnits.ToColor(c0);pl.ConstantWidth=lineWidthMm;pl.LineWeight=LineWeight.LineWeight000;
                }
                // WELDLINE mode draws every wire of the product, and any other mode draws only the
                // panel's symbol lines.
                foreach(var wire in display.Mode=="WELDLINE"?MeshAreaPlanner.Wires(panel,document.Product):MeshPanelPresentation.SymbolLines(panel))
                {
                    using var line=new Polyline();var a=ToWorld(wire.Start,ref layout,ref document,ref definition,ref tr,ref entities);var b=ToWorld(wire.End,ref layout,ref document,ref definition,ref tr,ref entities);
                    line.AddVertexAt(0,new(a.X,a.Y),0,0,0);line.AddVertexAt(1,new(b.X,b.Y),0,0,0);AddEntity(line,ref definition,ref layout,ref document,ref tr,ref entities);
                    // The grid colour applies only to weld lines, so symbol lines keep the ByBlock
                    // colour set by AddEntity.
                    if(display.Mode=="WELDLINE" && display.GridColor is {} c1)line.Color=LayoutUnits.ToColor(c1);line.ConstantWidth=lineWidthMm;line.LineWeight=LineWeight.LineWeight000;
                }
                var label=MeshPanelPresentation.Label(panel,document.Product,display,document.Options.SingleSheet?MeshSingleSheet.LabelText(document):null,document.DrawingUnitMm);
                if(label!=null)
                {
                    // The label height is given in millimetres and converted to drawing units.
                    using var text=new DBText();AddEntity(text,ref definition,ref layout,ref document,ref tr,ref entities);text.TextString=label.Text;text.Height=label.HeightMm/document.DrawingUnitMm;
                    // The combined angle is folded into -90..90 degrees so text never reads upside
                    // down. For example, 120 + 100 = 220 becomes -140 and then 40.
                    double angle=(label.AngleDegrees+layout.AngleDegrees)%360;if(angle>180)angle-=360;if(angle<-180)angle+=360;if(angle>90)angle-=180;if(angle<-90)angle+=180;text.Rotation=angle*Math.PI/180;
                    text.HorizontalMode=TextHorizontalMode.TextCenter;text.VerticalMode=TextVerticalMode.TextVerticalMid;text.AlignmentPoint=ToWorld(label.PositionMm,ref layout,ref document,ref definition,ref tr,ref entities);
                    // AdjustAlignment runs last so the text's position reflects the alignment
                    // point, style and height set above.
                    text.TextStyleId=TextStyleHelper.GetOrCreateTextStyle(db,tr,display.Font);if(display.TextColor is {} c2)text.Color=LayoutUnits.ToColor(c2);text.AdjustAlignment(db);
                }
            }
            return definition.ObjectId;
        }finally{definition.Dispose();}
    }
    /// <summary>
    /// Any block entity other than a line, polyline or text makes fingerprinting fail. Numbers are
    /// written in round-trip invariant form, so the same drawing hashes the same under any culture.
    /// </summary>
    private static string Fingerprint(BlockReference block, Transaction tr)
    {
        var sb=new StringBuilder();var product=LoadDocument(block,tr)??throw new ArgumentException(Message.t("error.meshManagedMiss"));
        sb.Append(JsonSerializer.Serialize(new{product.Product,product.Boundary,product.Options,product.DrawingUnitMm}));
        // Sheet mark and display mode join the hash only when either is set.
        if(product.SheetMark!=null || product.SheetDisplayMode!=null)sb.Append(JsonSerializer.Serialize(new{product.SheetMark,product.SheetDisplayMode}));
        var dict=(DBDictionary)tr.GetObject(block.ExtensionDictionary,OpenMode.ForRead);bool display=false;
        // Text font and colour are hashed only when the stored display JSON contains
        // SymbolFurtherCornerColor.
        if(dict.Contains(DisplayKey)){using var displayData=((Xrecord)tr.GetObject(dict.GetAt(DisplayKey),OpenMode.ForRead)).Data;string displayText=string.Concat(displayData?.AsArray().Select(v=>v.Value as string)??[]);sb.Append("|display|").Append(displayText);using var displayDocument=JsonDocument.Parse(displayText);display=displayDocument.RootElement.TryGetProperty(nameof(MeshDisplayStyle.SymbolFurtherCornerColor),out _);}
        foreach(ObjectId id in (BlockTableRecord)tr.GetObject(block.BlockTableRecord,OpenMode.ForRead))
        {
            if(id.IsErased)continue;var entity=tr.GetObject(id,OpenMode.ForRead);
            if(entity is Line line){sb.Append('L');Xy(line.StartPoint,ref sb);Xy(line.EndPoint,ref sb);continue;}
            if(entity is Polyline poly){sb.Append(poly.Closed?'C':'P');for(int i=0;i<poly.NumberOfVertices;i++){Xy(poly.GetPoint3dAt(i),ref sb);N(poly.GetBulgeAt(i),ref sb);}continue;}
            // The length prefix keeps text content from running into the numbers that follow.
            // Left/base text is located by Position, and all other alignments by AlignmentPoint.
            if(entity is DBText text){sb.Append('T').Append(text.TextString.Length).Append(':').Append(text.TextString);Xy(text.HorizontalMode==TextHorizontalMode.TextLeft && text.VerticalMode==TextVerticalMode.TextBase?text.Position:text.AlignmentPoint,ref sb);
                N(text.Normal.X,ref sb);N(text.Normal.Y,ref sb);N(text.Normal.Z,ref sb);N(text.Rotation,ref sb);N(text.Height,ref sb);N(text.WidthFactor,ref sb);
                sb.Append((int)text.HorizontalMode).Append(',').Append((int)text.VerticalMode);if(!display)continue;
                var font=((TextStyleTableRecord)tr.GetObject(text.TextStyleId,OpenMode.ForRead)).Font;sb.Append("|font").Append(font.TypeFace).Append('|').Append(font.Bold).Append('|').Append(font.Italic);
                sb.Append("|dbtext").Append((int)text.Color.ColorMethod).Append('|').Append(text.Color.ColorMethod==Autodesk.AutoCAD.Colors.ColorMethod.ByColor?text.Color.ColorValue.ToArgb():text.ColorIndex);continue;}
            throw new ArgumentException(Message.t("error.meshDrawingUnsupported"));
        }
        // The hash is the uppercase hex form of SHA-256 over the UTF-8 bytes of the built string.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }
    /// <summary>
    /// The extension dictionary must already exist. Passing null keeps any stored style and only
    /// refreshes the fingerprint.
    /// </summary>
    internal static void SaveDisplayStyle(BlockReference block, Transaction tr, MeshDisplayStyle? display = null)
    {
        var dict=(DBDictionary)tr.GetObject(block.ExtensionDictionary,OpenMode.ForWrite);
        if(display!=null)
        {
            display=MeshSingleSheet.Presentation(LoadDocument(block,tr)??throw new ArgumentException(Message.t("error.meshManagedMiss")),display);
            display.Validate();var json=JsonSerializer.Serialize(display);
            var chunks=Enumerable.Range(0,(json.Length+199)/200).Select(i=>new TypedValue((int)DxfCode.Text,json.Substring(i*200,Math.Min(200,json.Length-i*200)))).ToArray();
            using(var data=new ResultBuffer(chunks)){if(dict.Contains(DisplayKey))((Xrecord)tr.GetObject(dict.GetAt(DisplayKey),OpenMode.ForWrite)).Data=data;else{using var x=new Xrecord{Data=data};dict.SetAt(DisplayKey,x);tr.AddNewlyCreatedDBObject(x,true);}}
        }
        // The fingerprint is computed after the style is written, so it includes the new display
        // JSON.
        using var d=new ResultBuffer(new TypedValue((int)DxfCode.Text,Fingerprint(block,tr)));
        if(dict.Contains(GeometryKey)){((Xrecord)tr.GetObject(dict.GetAt(GeometryKey),OpenMode.ForWrite)).Data=d;return;}
        using var x2=new Xrecord{Data=d};dict.SetAt(GeometryKey,x2);tr.AddNewlyCreatedDBObject(x2,true);
    }
    internal static void ValidateDrawingUnits(BlockReference block,Transaction tr,MeshAreaDocument document,double drawingUnitMm)
    {
        // Mirroring is allowed since only the absolute scale is compared with 1 within 1e-9, but
        // the drawing unit must match exactly.
        if(Math.Abs(Math.Abs(block.ScaleFactors.X)-1)>1e-9 || Math.Abs(Math.Abs(block.ScaleFactors.Y)-1)>1e-9 || Math.Abs(Math.Abs(block.ScaleFactors.Z)-1)>1e-9 || drawingUnitMm!=document.DrawingUnitMm)
            throw new ArgumentException(Message.t("error.meshManagedScale",new{handle=block.Handle}));
        var dict=(DBDictionary)tr.GetObject(block.ExtensionDictionary,OpenMode.ForRead);
        if(!dict.Contains(GeometryKey))throw new ArgumentException(Message.t("error.meshManagedCorrupt",new{handle=block.Handle}));
        using var data=((Xrecord)tr.GetObject(dict.GetAt(GeometryKey),OpenMode.ForRead)).Data;
        var hash=(data?.AsArray().FirstOrDefault().Value) as string;
        // A missing hash and a differing hash are both reported as an edited block.
        if(hash==null || hash!=Fingerprint(block,tr))throw new ArgumentException(Message.t("error.meshManagedEdited",new{handle=block.Handle}));
    }
    internal static void ApplyLayerSettings(BlockReference block, Transaction tr, GalbeTorSettings settings)
    {
        if(!block.IsWriteEnabled)block.UpgradeOpen();var layers=(LayerTable)tr.GetObject(block.Database.LayerTableId,OpenMode.ForRead);
        // The mesh layer is created on first use, and the layer table is upgraded to write only
        // then.
        if(!layers.Has(settings.Layers.Mesh)){layers.UpgradeOpen();using var l=new LayerTableRecord{Name=settings.Layers.Mesh};layers.Add(l);tr.AddNewlyCreatedDBObject(l,true);}
        block.Layer=settings.Layers.Mesh;
        block.LineWeight=(LineWeight)settings.LineweightHundredthsMm;
        // Without a configured colour the block falls back to colour index 4.
        if(settings.ColorFor(PathKeyPairs.Width) is {} color){var c=System.Drawing.ColorTranslator.FromHtml(color);block.Color=Autodesk.AutoCAD.Colors.Color.FromRgb(c.R,c.G,c.B);}else block.ColorIndex=4;
    }
    private static Point3d ToWorld(Point2 local,ref MeshLayout layout,ref MeshAreaDocument document,ref BlockTableRecord definition,ref Transaction tr,ref int entities)
    {
        var p=MeshAreaPlanner.Rotate(local,layout.AngleDegrees);
        return new(p.X/document.DrawingUnitMm,p.Y/document.DrawingUnitMm,0);
    }
    private static void AddEntity(Entity entity,ref BlockTableRecord definition,ref MeshLayout layout,ref MeshAreaDocument document,ref Transaction tr,ref int entities)
    {
        // The counter is shared across all panels of one build, so the limit of 200,000 covers the
        // whole sheet.
        if(++entities>200000)throw new ArgumentException(Message.t("error.meshComplexity"));
        // Entities use ByBlock colour and lineweight so the reference's own settings from
        // ApplyLayerSettings control their appearance.
        entity.SetDatabaseDefaults(definition.Database);entity.Layer=GalbeTorLayers.MeshSymbol;entity.ColorIndex=0;entity.LineWeight=LineWeight.ByBlock;
        definition.AppendEntity(entity);tr.AddNewlyCreatedDBObject(entity,true);
    }
    /// <summary>
    /// Each number ends with ';' so adjacent values in the fingerprint cannot merge.
    /// </summary>
    private static void N(double value,ref StringBuilder sb)=>sb.Append(value.ToString("R",CultureInfo.InvariantCulture)).Append(';');
    private static void Xy(Point3d p,ref StringBuilder sb){N(p.X,ref sb);N(p.Y,ref sb);N(p.Z,ref sb);}
}
