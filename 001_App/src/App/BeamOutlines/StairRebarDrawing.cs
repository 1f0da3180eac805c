/*
 * Draws a reinforced stair in an AutoCAD space and keeps it in sync with its plan. A closed
 * concrete outline acts as the root: it stores the plan as chunked JSON in its extension
 * dictionary and links to one editable bar polyline per reinforcement family through slot keys.
 * DrawRebarGroup creates or updates the root and those slot bars, then MovePart regenerates the
 * plan-view pieces, which link back to the root and to their slot bar. MovePart skips that work
 * when a fingerprint of the plan, the bar documents and the settings is unchanged. ReanchorStairs
 * finds roots that have been moved, shifts their bars by the same delta and reruns MovePart, while
 * BuildStairBlock draws the same result into a standalone block definition.
 */
using System.Text.Json;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using App.BlockOverrules;
using GalbeTor.Cad;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;
using GalbeTor.UI.Settings;

using Point2 = GalbeTor.Geometry.Point2;
using Point3d = Autodesk.AutoCAD.Geometry.Point3d;
using Vector3d = Autodesk.AutoCAD.Geometry.Vector3d;

namespace App.BeamOutlines;

internal static class StairRebarDrawing
{
    /// <summary>
    /// Xrecord name under which the serialized Record is kept in the root outline's extension
    /// dictionary.
    /// </summary>
    private const string Key = "VELLAVIA_GALBETOR_STAIR";
    /// <summary>
    /// Link name on a plan-view piece that points to the slot bar polyline it was derived from.
    /// </summary>
    private const string Owner = "VELLAVIA_GALBETOR_STAIR_OWNER";
    /// <summary>
    /// Link name on a plan-view piece that points back to the root outline; MovePart finds its
    /// pieces by this link.
    /// </summary>
    private const string Source = "VELLAVIA_GALBETOR_STAIR_SOURCE";
    /// <summary>
    /// Prefix for the root's links to its main bar polylines; the family's index in plan.Families
    /// is appended, e.g. the prefix plus "2" for the third family.
    /// </summary>
    private const string Slot = "VELLAVIA_GALBETOR_STAIR_SLOT_";

    /// <summary>
    /// Persisted state of a drawn stair. OriginMm is the model position, in millimetres, of the
    /// stair's local origin, and UnitMm is millimetres per drawing unit. Fingerprint is empty until
    /// MovePart has rebuilt the plan pieces.
    /// </summary>
    internal sealed record Record(
        int Version,
        StairReinforcementPlan Plan,
        double UnitMm,
        Point2 OriginMm,
        string Fingerprint = "");

    /// <summary>
    /// Returns null when the entity carries no record, but throws when a record exists with an
    /// unknown version or a unit other than 1, 10 or 1000.
    /// </summary>
    internal static Record? ReadRecord(Entity target, Transaction tr)
    {
        if (target.ExtensionDictionary.IsNull) return null;
        var dict=(DBDictionary)tr.GetObject(target.ExtensionDictionary,OpenMode.ForRead);
        if(!dict.Contains(Key)) return null;
        using var data=((Xrecord)tr.GetObject(dict.GetAt(Key),OpenMode.ForRead)).Data;
        // Write splits the JSON into text values of up to 1000 characters, so they are joined back
        // in order here.
        var json=string.Concat(data!.AsArray().Select(v=>(string)v.Value!));
        var record=JsonSerializer.Deserialize<Record>(json)
            ??throw new ArgumentException("نورمێ تووشی هوندورییەکا بوو");
        if(record.Version!=1 || record.UnitMm is not (1 or 10 or 1000))
            throw new ArgumentException("نورمێ گرێکی پیرەکردنێیه، شێوازا بنچینەیی دهێتە بکارئینان");
        return record;
    }

    /// <summary>
    /// Serializes the record and splits it into 1000-character text values, because a single text
    /// entry has a length limit. For example, 2500 characters give (2500+999)/1000 = 3 chunks of
    /// 1000, 1000 and 500. The existing xrecord's data is replaced, or a new xrecord is created.
    /// </summary>
    private static void Write(Entity target, Transaction tr,Record record)
    {
        if(!target.IsWriteEnabled)target.UpgradeOpen();
        if(target.ExtensionDictionary.IsNull)target.CreateExtensionDictionary();
        var dict=(DBDictionary)tr.GetObject(target.ExtensionDictionary,OpenMode.ForWrite);
        var values=JsonSerializer.Serialize(record);
        var data=new ResultBuffer(Enumerable.Range(0,(values.Length+999)/1000).Select(
            i=>new TypedValue((int)DxfCode.Text,values.Substring(i*1000,Math.Min(1000,values.Length-i*1000)))).ToArray());
        try{
            if(dict.Contains(Key))((Xrecord)tr.GetObject(dict.GetAt(Key),OpenMode.ForWrite)).Data=data;
            else{var x=new Xrecord{Data=data};dict.SetAt(Key,x);tr.AddNewlyCreatedDBObject(x,true);}
        }finally{data.Dispose();}
    }

    internal static ObjectId GetOwnerObjectId(Entity target,Transaction tr)=>BeamOutlineHelper.GetLinkedId(target,tr,Owner);
    internal static ObjectId ResolveRootId(Entity target,Transaction tr)=>ReadRecord(target,tr)is null?
        BeamOutlineHelper.GetLinkedId(target,tr,Source):target.ObjectId;

    /// <summary>
    /// Builds an open or closed polyline from millimetre points by dividing each coordinate by the
    /// unit. For example, (2500, 300) at unit 1000 becomes (2.5, 0.3).
    /// </summary>
    private static Polyline Polyline(IEnumerable<Point2> points,double unit,bool closed=false)
    {
        var p=new Polyline();
        foreach(var point in points)p.AddVertexAt(p.NumberOfVertices,new Point2d(point.X/unit,point.Y/unit),0,0,0);
        p.Closed=closed;
        return p;
    }

    /// <summary>
    /// Reshapes an existing polyline in place so it keeps its handle, links and properties. It
    /// first appends or removes trailing vertices until the count matches, then rewrites every
    /// point and clears every bulge. For example, 4 vertices and 6 points adds vertices 4 and 5,
    /// then sets all 6 points.
    /// </summary>
    private static void Update(Polyline target,IEnumerable<Point2> points,double unit)
    {
        var array=points.ToArray();
        for(var i=target.NumberOfVertices;i<array.Length;i++)
            target.AddVertexAt(i,new Point2d(array[i].X/unit,array[i].Y/unit),0,0,0);
        while(target.NumberOfVertices>array.Length)target.RemoveVertexAt(target.NumberOfVertices-1);
        for(var i=0;i<array.Length;i++)
        {target.SetPointAt(i,new Point2d(array[i].X/unit,array[i].Y/unit));target.SetBulgeAt(i,0);}
    }

    private static Point2 Add(Point2 a,Point2 b)=>new(a.X+b.X,a.Y+b.Y);

    /// <summary>
    /// Returns a copy of the curve whose segments have been passed through the transform with the
    /// given offset; every other field is kept by the with expression.
    /// </summary>
    private static BarCurveDocument Offset(BarCurveDocument curve,Point2 by)=>
        curve with{Segments=StirrupShapeFactory.Transform(curve.Segments,by,0)};

    /// <summary>
    /// Links are set only after the entity is appended and registered, because they are stored on
    /// an object that is already in the database. Defaults (null ids) skip the link.
    /// </summary>
    private static void AddPart(BlockTableRecord space,Transaction tr,Entity entity,
        ObjectId bar=default,ObjectId role=default)
    {
        entity.SetDatabaseDefaults(space.Database);
        if(!space.IsWriteEnabled)space.UpgradeOpen();
        space.AppendEntity(entity);
        tr.AddNewlyCreatedDBObject(entity,true);
        if(!bar.IsNull)BeamOutlineHelper.SetLinkedId(entity,tr,Source,bar);
        if(!role.IsNull)BeamOutlineHelper.SetLinkedId(entity,tr,Owner,role);
    }

    /// <summary>
    /// Draws the stair at the local origin into a new uniquely named block definition: the concrete
    /// outline and plan outlines in colour 8, the bars in colour 4. It returns a reference that is
    /// not yet appended to any space, so the caller must add it.
    /// </summary>
    internal static BlockReference BuildStairBlock(Database db,Transaction tr,
        StairReinforcementResult result,double unit)
    {
        var table=(BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForWrite);
        var definition=new BlockTableRecord{Name=$"{BlockUtils.BlockPrefix}{Guid.NewGuid():N}"};
        table.Add(definition);
        tr.AddNewlyCreatedDBObject(definition,true);
        void Add(Entity e,short color)
        {
            e.SetDatabaseDefaults(db);
            e.ColorIndex=color;
            definition.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e,true);
        }
        Add(Polyline(result.Concrete,unit,true),8);
        if(result.Plan.PlanView)
            foreach(var outline in result.PlanConcrete)
                Add(Polyline(outline,unit),8);
        foreach(var bar in result.Bars)
        {
            Add(PolylineConverter.CreatePolyline(bar.Source),4);
            if(!result.Plan.PlanView)continue;
            // Bars in "Plan" slots skip their first plan line, the same way MovePart numbers them
            // from 1.
            foreach(var line in bar.PlanLines.Skip(bar.Family.Slot.StartsWith("Plan")?1:0))
                Add(Polyline(line,unit),4);
        }
        return new BlockReference(Point3d.Origin,definition.ObjectId);
    }

    /// <summary>
    /// Creates the stair when root is null and otherwise updates it in place. Marks and dimensions
    /// are drawn only on creation, so a later update leaves edited annotations alone.
    /// </summary>
    internal static Polyline? DrawRebarGroup(BlockTableRecord space,Transaction tr,StairReinforcementPlan plan,
        Point2 origin,double unit,Polyline? root=null)
    {
        var result=StairReinforcement.Build(plan,unit);
        var settings=GalbeTorSettingsStore.Load();
        var creating=root is null;
        Point2 ToModelMm(Point2 p)=>Add(p,origin);
        Point3d ToModel(double x,double y)=>new((origin.X+x)/unit,(origin.Y+y)/unit,0);
        var layers=(LayerTable)tr.GetObject(space.Database.LayerTableId,OpenMode.ForRead);
        // The bar layer is created on demand; a layer that exists but is locked, off or frozen
        // stops the whole draw with an exception.
        if(!layers.Has(settings.BarLayer)){layers.UpgradeOpen();var l=new LayerTableRecord{Name=settings.BarLayer};layers.Add(l);tr.AddNewlyCreatedDBObject(l,true);}
        var layer=(LayerTableRecord)tr.GetObject(layers[settings.BarLayer],OpenMode.ForRead);
        if(layer.IsLocked||layer.IsOff||layer.IsFrozen)
            throw new ArgumentException("ڕێچکا شاردن ئاریشەیە لەنك فک پڕوژە");

        if(root is null)
        {
            root=Polyline(result.Concrete.Select(ToModelMm),unit,true);
            AddPart(space,tr,root,default,default);
            root.ColorIndex=8;
        }
        else
        {
            if(!root.IsWriteEnabled)root.UpgradeOpen();
            Update(root,result.Concrete.Select(ToModelMm),unit);
            root.Closed=true;
        }
        // The record is written with an empty fingerprint, so the MovePart call below always
        // rebuilds the plan pieces.
        Write(root,tr,new Record(1,plan,unit,origin));

        var synced=new HashSet<int>();
        foreach(var generated in result.Bars)
        {
            // The slot key is the family's position in plan.Families, so reordering families
            // changes which polyline a family reuses.
            var index=Array.FindIndex(plan.Families,f=>f.Id==generated.Family.Id);
            synced.Add(index);
            var reference=BeamOutlineHelper.GetLinkedId(root,tr,Slot+index);
            var curve=Offset(generated.Source,origin);
            Polyline main;
            // A live linked polyline is reshaped so edits to its style and links survive; a
            // missing or erased link gets a new polyline, which is then linked under the slot key.
            if(!reference.IsNull && reference.IsValid && !reference.IsErased)
            {
                main=(Polyline)tr.GetObject(reference,OpenMode.ForWrite);
                if(((LayerTableRecord)tr.GetObject(main.LayerId,OpenMode.ForRead)).IsLocked)
                    throw new ArgumentException("ڕێچکا شاردنا ئاسنا ئاریشەیە");
                PolylineConverter.ApplyToPolyline(main,curve);
            }
            else
            {
                main=PolylineConverter.CreatePolyline(curve);
                AddPart(space,tr,main);
                BeamOutlineHelper.SetLinkedId(root,tr,Slot+index,main.ObjectId);
            }
            GalbeTorCommands.ApplyBarStyle(main,settings,true,generated.Family.Id);
            main.ConstantWidth=settings.DisplayWidth(settings.BarLayer,unit);
            // Overwrites a stored curve document when one exists; otherwise the curve is written
            // fresh.
            if(BarCurveStorage.HasDocument(main,tr))
                BarCurveStorage.SaveDocument(main,tr,curve,true,true);
            else BarCurveStorage.WriteDocument(main,tr,curve);
            if(!creating||!plan.ShowMarks)continue;
            var height=settings.DrawingPresentation.Marks(settings.BarMarks).TextHeightMm;
            // Marks are stacked 600 mm to the right of the stair, going down 2.7 text heights per
            // family index. For example, with origin (0,0), TotalMm 3000, HeightMm 1500, text
            // height 2.5, index 2 and unit 1, the mark sits at (3600, 1486.5).
            var insertion=new Point3d((origin.X+plan.TotalMm+600)/unit,
                (origin.Y+plan.HeightMm-index*height*2.7)/unit,0);
            var leader=main.GetPointAtDist(main.Length/2);
            MarkPlacement.InsertMarkForCurve(space,tr,main.ObjectId,curve,
                insertion,leader,settings.DrawingPresentation.Marks(settings.BarMarks),
                insertion+Vector3d.XAxis);
        }
        // Slot bars of families that produced no bar this time are erased, so removing a family
        // from the result clears its drawing.
        for(var i=0;i<plan.Families.Length;i++)
            if(!synced.Contains(i)&&BeamOutlineHelper.GetLinkedId(root,tr,Slot+i)is{IsNull:false}old&&old.IsValid&&!old.IsErased)
                ((Entity)tr.GetObject(old,OpenMode.ForWrite)).Erase();

        MovePart(space,tr,root,new Record(1,plan,unit,origin),result);
        if(creating&&plan.ShowDimensions)
        {
            // Dimension text is the length divided by the unit and rounded, so 3000 mm at unit 10
            // reads "300". The dimension lines sit 3 model text heights below the lower thickness
            // and to the left of the stair.
            var t=settings.DrawingPresentation.ModelSize(settings.Dimensions.TextHeightPaperMm);
            using var top=new RotatedDimension(0,ToModel(0,-plan.LowerThicknessMm),
                ToModel(plan.TotalMm,-plan.LowerThicknessMm),
                ToModel(plan.TotalMm/2,-plan.LowerThicknessMm-3*t),
                (plan.TotalMm/unit).ToString("0",System.Globalization.CultureInfo.InvariantCulture),
                space.Database.Dimstyle);
            AddPart(space,tr,top);
            using var side=new RotatedDimension(Math.PI/2,
                ToModel(0,0),ToModel(0,plan.HeightMm),
                ToModel(-3*t,plan.HeightMm/2),
                (plan.HeightMm/unit).ToString("0",System.Globalization.CultureInfo.InvariantCulture),
                space.Database.Dimstyle);
            AddPart(space,tr,side);
        }
        return root;
    }

    /// <summary>
    /// Serializes the plan, the bar documents and the width and presentation settings together; a
    /// change to any of them produces a different string and forces MovePart to rebuild.
    /// </summary>
    private static string Fingerprint(StairReinforcementPlan plan,IEnumerable<BarCurveDocument> bars)=>
        JsonSerializer.Serialize(new{plan,bars,sizes=GalbeTorSettingsStore.Load().ReinforcementWidths,
            presentation=GalbeTorSettingsStore.Load().DrawingPresentation});

    /// <summary>
    /// Regenerates the plan-view pieces from the bar documents stored on the slot polylines, so
    /// edits to those polylines flow into the plan. Pieces are matched by instance key, so an
    /// existing piece is reshaped rather than replaced.
    /// </summary>
    private static void MovePart(BlockTableRecord space,Transaction tr,Polyline root,Record record,
        StairReinforcementResult result)
    {
        var current=new List<BarCurveDocument>();
        var sources=new Dictionary<string,(Polyline Polyline,BarCurveDocument Document)>();
        foreach(var generated in result.Bars)
        {
            var index=Array.FindIndex(record.Plan.Families,f=>f.Id==generated.Family.Id);
            var reference=BeamOutlineHelper.GetLinkedId(root,tr,Slot+index);
            if(reference.IsNull||reference.IsErased)continue;
            var polyline=(Polyline)tr.GetObject(reference,OpenMode.ForRead);
            var document=BarCurveStorage.ReadDocument(polyline,tr,false);
            if(document is null)continue;
            current.Add(document);
            sources[generated.Family.Id]=(polyline,document);
        }
        var fingerprint=Fingerprint(record.Plan,current);
        // An unchanged fingerprint means nothing that affects the plan pieces has changed, so none
        // is touched.
        if(record.Fingerprint==fingerprint)return;

        var existing=new Dictionary<string,Polyline>();
        var others=new List<Entity>();
        // The ids are copied to an array before new entities are appended below. Only entities
        // whose Source link points at this root are considered, and one on a locked layer aborts
        // the rebuild.
        foreach(var id in space.Cast<ObjectId>().ToArray())
        {
            if(id.IsErased)continue;
            if(tr.GetObject(id,OpenMode.ForRead)is not Entity entity||
               BeamOutlineHelper.GetLinkedId(entity,tr,Source)!=root.ObjectId)continue;
            if(((LayerTableRecord)tr.GetObject(entity.LayerId,OpenMode.ForRead)).IsLocked)
                throw new ArgumentException("ڕێچکا شاردنا دۆندک فک پڕوژە");
            if(entity is Polyline curve
               && curve.ExtensionDictionary is{IsNull:false} dictionaryId
               && tr.GetObject(dictionaryId,OpenMode.ForRead) is DBDictionary dict
               && dict.Contains("VELLAVIA_GALBETOR_BAR_INSTANCE"))
            {
                using var data=((Xrecord)tr.GetObject(dict.GetAt("VELLAVIA_GALBETOR_BAR_INSTANCE"),
                    OpenMode.ForRead)).Data!;
                var key=(string)data.AsArray()[0].Value;
                // The first polyline with a given key is kept for reuse; a duplicate falls through
                // to others and is erased.
                if(existing.TryAdd(key,curve))continue;
            }
            others.Add(entity);
        }

        var settings=GalbeTorSettingsStore.Load();
        // Points are stair-local millimetres and are shifted by the record's origin. A reused
        // piece is removed from existing so that what remains there at the end is stale. Pieces
        // without a source are concrete outlines (colour 8, zero width); the others are linked to
        // their slot bar and styled as bars.
        void Upsert(string key,IEnumerable<Point2> points,ObjectId source=default)
        {
            var shifted=points.Select(p=>Add(p,record.OriginMm)).ToArray();
            Polyline polyline;
            if(existing.Remove(key,out var found))
            {
                polyline=found;
                polyline.UpgradeOpen();
                Update(polyline,shifted,record.UnitMm);
            }
            else
            {
                polyline=Polyline(shifted,record.UnitMm);
                AddPart(space,tr,polyline,root.ObjectId,source);
                var dict=(DBDictionary)tr.GetObject(polyline.ExtensionDictionary,OpenMode.ForWrite);
                using var data=new ResultBuffer(new TypedValue((int)DxfCode.Text,key));
                var x=new Xrecord{Data=data};
                dict.SetAt("VELLAVIA_GALBETOR_BAR_INSTANCE",x);
                tr.AddNewlyCreatedDBObject(x,true);
            }
            if(source.IsNull){polyline.ColorIndex=8;polyline.ConstantWidth=0;return;}
            BeamOutlineHelper.SetLinkedId(polyline,tr,Owner,source);
            GalbeTorCommands.ApplyBarStyle(polyline,settings,false,key);
            polyline.ConstantWidth=settings.DisplayWidth(settings.BarLayer,record.UnitMm);
        }

        if(record.Plan.PlanView)
        {
            var slab=0;
            foreach(var outline in result.PlanConcrete)Upsert($"G{slab++}",outline);
            foreach(var item in result.Bars)
            {
                if(!sources.TryGetValue(item.Family.Id,out var source))continue;
                var fixedBar=item.Family.Slot.StartsWith("Plan");
                var rows=item.PlanLines;
                double x=0,py=0,c=0,b=0;
                // Bars outside "Plan" slots get synthetic plan rows: Quantity rows (at most
                // 10,000) spread evenly across the width inside the cover, spanning the bar's
                // x-extent, at HeightMm+ViewGapMm above the local origin. For example, width 1000,
                // cover 25 and diameter 12 give c = 31, and Quantity 5 gives a spacing of 938/4 =
                // 234.5. Quantity 1 gives a single row at c, and 0 gives none.
                if(!fixedBar)
                {
                    c=record.Plan.CoverMm+source.Document.DiameterMm/2;
                    py=record.Plan.HeightMm+record.Plan.ViewGapMm;
                    var xs=source.Document.Segments.SelectMany(s=>
                        new[]{s.StartMm,s.EndMm}).ToArray();
                    // The document's segments are in model millimetres, so the origin is
                    // subtracted here and added back by Upsert.
                    x=xs.Min(p=>p.X)-record.OriginMm.X;
                    b=xs.Max(p=>p.X)-record.OriginMm.X;
                    rows=Enumerable.Range(0,Math.Min(source.Document.Quantity,10_000)).Select(i=>
                        new[]{new Point2(x,py+c+(record.Plan.WidthMm-2*c)*i/
                            Math.Max(1,source.Document.Quantity-1)),
                              new Point2(b,py+c+(record.Plan.WidthMm-2*c)*i/
                                Math.Max(1,source.Document.Quantity-1))}).ToArray();
                }
                var number=fixedBar?1:0;
                foreach(var row in rows.Skip(fixedBar?1:0))
                    Upsert($"{item.Family.Id}:{number++}",row,source.Polyline.ObjectId);
            }
        }
        // Erases leftover pieces and unclaimed keyed pieces; with PlanView off this clears every
        // plan piece of the stair.
        foreach(var entity in others.Concat(existing.Values))
        {
            entity.UpgradeOpen();
            entity.Erase();
        }
        Write(root,tr,record with{Fingerprint=fingerprint});
    }

    /// <summary>
    /// Runs over every polyline in the current space that carries a record and commits once at the
    /// end. Any exception, including one from ReadRecord on a bad record, only prints a message,
    /// and the uncommitted transaction discards every change.
    /// </summary>
    internal static void ReanchorStairs(Autodesk.AutoCAD.ApplicationServices.Document document)
    {
        try
        {
            using var tr=document.Database.TransactionManager.StartTransaction();
            var space=(BlockTableRecord)tr.GetObject(document.Database.CurrentSpaceId,OpenMode.ForRead);
            foreach(var (root,stored)in space.Cast<ObjectId>().Where(id=>!id.IsErased)
                .Select(id=>tr.GetObject(id,OpenMode.ForRead)).OfType<Polyline>()
                .Select(root=>(root,ReadRecord(root,tr))).Where(item=>item.Item2 is not null).ToArray())
            {
                var record=stored!;
                var result=StairReinforcement.Build(record.Plan,record.UnitMm);
                var sample=root.GetPoint2dAt(0);
                // The origin is recovered from the root's first vertex: model millimetres minus
                // the first concrete point. For example, vertex (12.5, 3) at unit 1000 with a
                // concrete start of (0,0) gives (12500, 3000).
                var minimum=new Point2(sample.X*record.UnitMm-result.Concrete[0].X,
                    sample.Y*record.UnitMm-result.Concrete[0].Y);
                if(minimum.DistanceTo(record.OriginMm)>1e-3)
                {
                    // A moved root on a locked layer is skipped entirely, including MovePart.
                    if(((LayerTableRecord)tr.GetObject(root.LayerId,OpenMode.ForRead)).IsLocked)continue;
                    var delta=new Point2(minimum.X-record.OriginMm.X,minimum.Y-record.OriginMm.Y);
                    for(var i=0;i<record.Plan.Families.Length;i++)
                    {
                        var reference=BeamOutlineHelper.GetLinkedId(root,tr,Slot+i);
                        if(reference.IsNull||reference.IsErased)continue;
                        var curveEntity=(Polyline)tr.GetObject(reference,OpenMode.ForWrite);
                        if(((LayerTableRecord)tr.GetObject(curveEntity.LayerId,OpenMode.ForRead)).IsLocked)
                            throw new ArgumentException("ڕێچکا شاردنا ئاسنا ئاریشەیە");
                        var curveDocument=BarCurveStorage.ReadDocument(curveEntity,tr,false);
                        if(curveDocument is null)continue;
                        // Each slot bar is shifted by the same delta as the root so the bars keep
                        // their position relative to the concrete.
                        curveDocument=Offset(curveDocument,delta);
                        PolylineConverter.ApplyToPolyline(curveEntity,curveDocument);
                        BarCurveStorage.SaveDocument(curveEntity,tr,curveDocument,true,true);
                    }
                    // Clearing the fingerprint forces MovePart to redraw the plan pieces at the
                    // new origin.
                    record=record with{OriginMm=minimum,Fingerprint=""};
                }
                MovePart(space,tr,root,record,result);
            }
            tr.Commit();
        }
        catch(Exception exception)
        {document.Editor.WriteMessage("هەڵەیەکی نەچاوەڕوان: "+exception.Message);}
    }
}
