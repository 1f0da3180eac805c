/*
 * Lets users stretch a stirrup or bar distribution by dragging grips on its block reference, with
 * a live preview before anything is saved. Grip positions come from the distribution plan stored
 * on the owning polyline; a drag stores the grip index and its offset, in drawing units, as xdata
 * on the block. While that move is pending, the preview overrule redraws the block as the
 * stretched distribution. CommitStretch later applies the same stretch to the stored document and
 * clears the pending move. LoadContext and DistributionGripGeometry.Stretch are shared by all
 * three paths, so preview, validation and commit compute the same plan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using App.BeamOutlines;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.Geometry;

namespace App.BlockOverrules;

/// <summary>
/// Grip overrule for every BlockReference; it only changes behaviour when LoadContext finds an
/// owning polyline with a distribution, otherwise each override defers to the base implementation.
/// </summary>
internal sealed class DistributionGripOverrule : GripOverrule
{ private const string PendingKey="VELLAVIA_GALBETOR_DISTRIBUTION_GRIP"; private const string GripApp="VELLAVIA_GALBETOR_DIST_GRIP";
 /// <summary>
 /// The installed flag makes InstallOverrules idempotent, so each overrule is registered once per
 /// session.
 /// </summary>
 private static readonly DistributionGripOverrule Instance=new(); private static readonly DistributionPreviewOverrule Preview=new(); private static bool installed;
 /// <summary>
 /// Registers the grip overrule and the preview overrule on BlockReference and turns global
 /// overruling on; both must be active for a drag to be previewed.
 /// </summary>
 internal static void InstallOverrules(){ if(installed)return; Overrule.AddOverrule(RXObject.GetClass(typeof(BlockReference)),Instance,false);
  Overrule.AddOverrule(RXObject.GetClass(typeof(BlockReference)),Preview,false); Overrule.Overruling=true; installed=true;}
 /// <summary>
 /// Adds the registered application used as the xdata name by RecordGripMove and CommitStretch;
 /// setting XData under an unregistered name fails, so this must run first.
 /// </summary>
 internal static void EnsureRegApp(Database database,Transaction transaction){var table=(RegAppTable)transaction.GetObject(database.RegAppTableId,OpenMode.ForRead); if(table.Has(Localization.Messages.ht())) return; table.UpgradeOpen();
  var record=new RegAppTableRecord(); record.Name=Localization.Messages.ht(); using(record){table.Add(record);transaction.AddNewlyCreatedDBObject(record,true);} }
 /// <summary>
 /// While a pending move exists, draws the stretched result in place of the block and returns true
 /// to suppress normal drawing. Stirrup distributions draw as plain lines from plan.Lines; bar
 /// distributions draw one polyline per station, either shifted and rotated by MemberPoint and
 /// offset by plan.StartMm, or rebuilt by the trapezoidal geometry when the plan has a taper. Any
 /// exception falls back to the base drawing.
 /// </summary>
 private sealed class DistributionPreviewOverrule:DrawableOverrule{public override bool WorldDraw(Drawable drawable,WorldDraw draw){var blockReference=drawable as BlockReference;if(blockReference!=null)try{StirrupDistribution plan=null;BarCurveDocument model=null;double angle=0;var database=ResolveDatabase(blockReference);if(database==null)return base.WorldDraw(drawable,draw);using var transaction=database.TransactionManager.StartOpenCloseTransaction();if(!TryReadGripMove(blockReference,transaction,out int index,out double x,out double y))return base.WorldDraw(drawable,draw);var context=LoadContext(blockReference,transaction);if(!context.HasValue)return base.WorldDraw(drawable,draw);double unit=context.Value.Item2.DrawingUnitMm;plan=DistributionGripGeometry.Stretch(context.Value.Item3,(DistributionGripKind)index,new GalbeTor.Geometry.Point2(x*unit,y*unit),context.Value.Item5,context.Value.Item6);if(context.Value.Item4)foreach(var line in plan.Lines(context.Value.Item2.StirrupShape.HeightMm,context.Value.Item2.NominalCoverMm??0)){using var drawn=new Autodesk.AutoCAD.DatabaseServices.Line(new Autodesk.AutoCAD.Geometry.Point3d(line.Item1.X/unit,line.Item1.Y/unit,0),new Autodesk.AutoCAD.Geometry.Point3d(line.Item2.X/unit,line.Item2.Y/unit,0));drawn.Color=context.Value.Item1.Color;draw.Geometry.Draw(drawn);}else{model=context.Value.Item2;angle=BarDistributionGeometry.SourceDirection(model.Segments);foreach(double station in plan.StationsMm()){var members=plan.Taper==null?model.Segments.Select(s=>s with{StartMm=Member(s.StartMm,station),EndMm=Member(s.EndMm,station),CenterMm=s.CenterMm==null?null:Member(s.CenterMm.Value,station)}).ToArray():TrapezoidalDistributionGeometry.Member(model.Segments,model.DiameterMm,plan,station);using var drawn=PolylineConverter.CreatePolyline(model with{Segments=members,BarDistribution=null,Quantity=1});drawn.Color=context.Value.Item1.Color;draw.Geometry.Draw(drawn);}}return true;GalbeTor.Geometry.Point2 Member(GalbeTor.Geometry.Point2 p,double station){var value=BarDistributionGeometry.MemberPoint(p,model.Segments[0].StartMm,plan,station,angle);return new(value.X+plan.StartMm.X,value.Y+plan.StartMm.Y);}}catch(System.Exception){}return base.WorldDraw(drawable,draw);}}
 /// <summary>
 /// A block that is not yet database-resident, as during a drag, has no Database, so the database
 /// of its block definition is used; null only when neither exists.
 /// </summary>
 private static Database ResolveDatabase(BlockReference reference){var database=reference.Database; if(database==null){if(reference.BlockTableRecord.IsNull)return null;database=reference.BlockTableRecord.Database;}return database;}
 /// <summary>
 /// Returns the host polyline, its document, the plan, whether it is a single stirrup distribution,
 /// and the perpendicular extent min and max in mm. A stirrup owner is looked up first, otherwise a
 /// bar curve owner. For bars, 32 sampled points of the source curve are placed at station zero and
 /// projected onto the normal of the distribution axis with a cross product; if the span is under 1
 /// mm it is widened to the bar diameter, for example min 5 and diameter 12 gives max 17.
 /// </summary>
 private static (Autodesk.AutoCAD.DatabaseServices.Polyline,BarCurveDocument,StirrupDistribution,bool,double,double)? LoadContext(BlockReference reference,Transaction transaction){var center=StirrupDistributor.FindOwnerObject(reference,transaction);bool single=!center.IsNull;if(!single)center=BarDistributionOps.FindBarCurveOwner(reference,transaction);if(center.IsNull||!center.IsValid||center.IsErased||transaction.GetObject(center,OpenMode.ForRead)is not Autodesk.AutoCAD.DatabaseServices.Polyline host)return null;var document=BarCurveStorage.ReadDocument(host,transaction,false);var plan=single?document?.Distribution:document?.BarDistribution;if(document==null||plan==null)return null;double min,max;if(single){var range=plan.SteelRange(document.StirrupShape.HeightMm,document.NominalCoverMm??0);min=range.Item1;max=range.Item2;}else{double dx=(plan.EndMm.X-plan.StartMm.X)/plan.LengthMm,dy=(plan.EndMm.Y-plan.StartMm.Y)/plan.LengthMm;double direction=BarDistributionGeometry.SourceDirection(document.Segments);var anchor=document.Segments[0].StartMm;double[] values=BarCurvePreviewSampler.Sample(document with{BarDistribution=null,Quantity=1},32).Select(p=>{var q=BarDistributionGeometry.MemberPoint(p,anchor,plan,0,direction);return -q.X*dy+q.Y*dx;}).ToArray();min=values.Min();max=values.Max();if(max-min<1)max=min+Math.Max(1,document.DiameterMm);}return(host,document,plan,single,min,max);}
 /// <summary>
 /// Returns grip positions in drawing units by dividing the mm points by DrawingUnitMm; returns
 /// false, and so defers to base grips, when LoadContext fails, LoadContext throws or
 /// LoadContext.AllowsRuntime is false.
 /// </summary>
 private static bool TryGetGripPoints(Entity entity,out IReadOnlyList<GalbeTor.Geometry.Point2> points){points=Array.Empty<GalbeTor.Geometry.Point2>();if(!LicenseGuard.AllowsRuntime)return false;if(entity is not BlockReference reference||reference.IsErased)return false;try{var database=ResolveDatabase(reference);if(database==null)return false;using var transaction=database.TransactionManager.StartOpenCloseTransaction();var values=LoadContext(reference,transaction);if(!values.HasValue)return false;points=DistributionGripGeometry.Points(values.Value.Item3,values.Value.Item5,values.Value.Item6).Select(p=>new GalbeTor.Geometry.Point2(p.Item2.X/values.Value.Item2.DrawingUnitMm,p.Item2.Y/values.Value.Item2.DrawingUnitMm)).ToArray();return true;}catch(System.Exception){return false;}}
 /// <summary>
 /// Legacy grip API: adds each distribution grip as a plain point.
 /// </summary>
 public override void GetGripPoints(Entity entity,Point3dCollection grips,IntegerCollection snaps,IntegerCollection ids){if(TryGetGripPoints(entity,out var points))foreach(var item in points)grips.Add(new Autodesk.AutoCAD.Geometry.Point3d(item.X,item.Y,0));else base.GetGripPoints(entity,grips,snaps,ids);}
 /// <summary>
 /// Each grip records its position in the list as Index, which MoveGripPointsAt passes on as the
 /// grip kind.
 /// </summary>
 public override void GetGripPoints(Entity entity,GripDataCollection grips,double viewSize,int gripSize,Vector3d direction,GetGripPointsFlags flags){if(TryGetGripPoints(entity,out var points))for(int i=0;i<points.Count;i++)grips.Add(new DistributionGripData{Index=i,GripPoint=new Autodesk.AutoCAD.Geometry.Point3d(points[i].X,points[i].Y,0),DrawAtDragImageGripPoint=true});else base.GetGripPoints(entity,grips,viewSize,gripSize,direction,flags);}
 /// <summary>
 /// Carries the grip index from GetGripPoints to MoveGripPointsAt.
 /// </summary>
 private sealed class DistributionGripData : GripData { internal int Index { get; init; } }
 /// <summary>
 /// Only the first selected index is applied, and only when the block currently exposes
 /// distribution grips.
 /// </summary>
 public override void MoveGripPointsAt(Entity entity,IntegerCollection indices,Vector3d offset){if(entity is BlockReference reference&&indices.Count>0&&TryGetGripPoints(reference,out _))RecordGripMove(reference,indices[0],offset);else base.MoveGripPointsAt(entity,indices,offset);}
 /// <summary>
 /// Only a grip created by this overrule is treated as a distribution grip; any other grip goes to
 /// the base handler.
 /// </summary>
 public override void MoveGripPointsAt(Entity entity,GripDataCollection grips,Vector3d offset,MoveGripPointsFlags flags){if(entity is BlockReference reference&&grips.Count>0&&grips[0] is DistributionGripData grip)RecordGripMove(reference,grip.Index,offset);else base.MoveGripPointsAt(entity,grips,offset,flags);}
 /// <summary>
 /// Ignores indices outside 0 to 108, non-finite offsets and any Z offset. Index 4 simply
 /// translates the block. Other moves are dry-run through Stretch, and for tapered plans through
 /// ValidateMembers, so a failing stretch throws, is traced and stores nothing. The stored xdata
 /// layout of name, short index and two doubles is what TryReadGripMove expects.
 /// </summary>
 private static void RecordGripMove(BlockReference reference,int gripIndex,Autodesk.AutoCAD.Geometry.Vector3d offset){if(!LicenseGuard.AllowsRuntime)return;try{if(gripIndex is < 0 or > 108||!double.IsFinite(offset.X)||!double.IsFinite(offset.Y)||Math.Abs(offset.Z)>1e-7)return;if(gripIndex==4){reference.TransformBy(Matrix3d.Displacement(offset));return;}var database=ResolveDatabase(reference);if(database==null)return;using(var transaction=database.TransactionManager.StartOpenCloseTransaction()){var context=LoadContext(reference,transaction);if(!context.HasValue)return;var plan=DistributionGripGeometry.Stretch(context.Value.Item3,(DistributionGripKind)gripIndex,new GalbeTor.Geometry.Point2(offset.X*context.Value.Item2.DrawingUnitMm,offset.Y*context.Value.Item2.DrawingUnitMm),context.Value.Item5,context.Value.Item6);if(plan.Taper!=null)TrapezoidalDistributionGeometry.ValidateMembers(context.Value.Item2.Segments,context.Value.Item2.DiameterMm,plan);}if(!reference.IsWriteEnabled)reference.UpgradeOpen();using var buffer=new ResultBuffer(new TypedValue(1001,Localization.Messages.ht()),new TypedValue(1070,(short)gripIndex),new TypedValue(1040,offset.X),new TypedValue(1040,offset.Y));reference.XData=buffer;if(!reference.ObjectId.IsNull){reference.RecordGraphicsModified(true);PendingRefreshQueue.MarkRefresh(database);}}catch(System.Exception exception){Trace.WriteLine(Localization.Messages.hU()+exception.Message);}}
 /// <summary>
 /// Reads the pending move from the four-value xdata first, then from a three-value Xrecord of int
 /// and two doubles in the extension dictionary; outputs stay zero when neither matches.
 /// </summary>
 private static bool TryReadGripMove(BlockReference reference,Transaction transaction,out int gripIndex,out double offsetX,out double offsetY){gripIndex=0;offsetX=offsetY=0;using var buffer=reference.GetXDataForApplication(Localization.Messages.ht());var data=buffer?.AsArray();if(data?.Length==4&&data[1].Value is short index&&data[2].Value is double x&&data[3].Value is double y){gripIndex=index;offsetX=x;offsetY=y;return true;}if(reference.ExtensionDictionary.IsNull)return false;var dictionary=(DBDictionary)transaction.GetObject(reference.ExtensionDictionary,OpenMode.ForRead);if(!dictionary.Contains(Localization.Messages.hu()))return false;using var record=((Xrecord)transaction.GetObject(dictionary.GetAt(Localization.Messages.hu()),OpenMode.ForRead)).Data;var values=record?.AsArray();if(values?.Length==3&&values[0].Value is int n&&values[1].Value is double px&&values[2].Value is double py){gripIndex=n;offsetX=px;offsetY=py;return true;}return false;}
 /// <summary>
 /// Applies the pending move to the host document, sets Quantity to the new station count,
 /// validates, saves and moves the block to the plan start. Unlike preview, the offset is scaled by
 /// the caller's source document. Writing xdata with only the application name removes the pending
 /// values, and the Xrecord fallback is removed and erased, so the move is not applied twice.
 /// </summary>
 internal static bool CommitStretch(BlockReference reference,Transaction transaction,Autodesk.AutoCAD.DatabaseServices.Polyline host,BarCurveDocument source,bool single){if(!TryReadGripMove(reference,transaction,out var index,out var x,out var y))return false;var loaded=LoadContext(reference,transaction);if(!loaded.HasValue)return false;var context=loaded.Value;var plan=DistributionGripGeometry.Stretch(context.Item3,(DistributionGripKind)index,new GalbeTor.Geometry.Point2(x*source.DrawingUnitMm,y*source.DrawingUnitMm),context.Item5,context.Item6);var document=single?source with{Distribution=plan,Quantity=plan.StationsMm().Count}:source with{BarDistribution=plan,Quantity=plan.StationsMm().Count};document.Validate();host.UpgradeOpen();BarCurveStorage.SaveDocument(host,transaction,document,true,true);reference.UpgradeOpen();reference.Position=new Autodesk.AutoCAD.Geometry.Point3d(plan.StartMm.X/source.DrawingUnitMm,plan.StartMm.Y/source.DrawingUnitMm,0);using var buffer=new ResultBuffer(new TypedValue(1001,Localization.Messages.ht()));reference.XData=buffer;if(!reference.ExtensionDictionary.IsNull){var dictionary=(DBDictionary)transaction.GetObject(reference.ExtensionDictionary,OpenMode.ForRead);if(dictionary.Contains(Localization.Messages.hu())){var index2=transaction.GetObject(dictionary.GetAt(Localization.Messages.hu()),OpenMode.ForWrite);dictionary.UpgradeOpen();dictionary.Remove(Localization.Messages.hu());index2.Erase();}}return true;}
}
