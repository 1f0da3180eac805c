/*
 * Records the bar polylines in the current space before an edit and, after it, brings their stored
 * bar data into line with the edited geometry. CaptureSnapshot keeps each bar's raw vertices and
 * bulges by handle, plus the block references that point at an owner with a tapered distribution.
 * ReconcileDocument treats bars whose handle is in the snapshot as pre-existing and other bars as
 * copies, rewriting changed or copied bars one at a time. It then clears tapered distributions
 * whose references are gone, refreshes dependent content and commits only if something changed.
 */
using App.BeamOutlines;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GalbeTor.Core.Detailing;
using GalbeTor.Core.Persistence;
using GalbeTor.UI.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using Vertex = GalbeTor.Core.Detailing.BarPolylineBulgeGeometry.Vertex;

namespace App.BlockOverrules;
/// <summary>
/// Snapshot of the bar polylines taken before an edit, compared with the drawing
/// afterwards so that stored bar data follows the edited geometry.
/// </summary>
internal static class BarCurveSync
{
    /// <summary>
    /// Reads only the current space, in a read-only transaction that is never committed; vertices
    /// stay in drawing units and are converted to millimetres later using each bar's own stored
    /// unit size.
    /// </summary>
    internal static SnapshotState CaptureSnapshot(Database database)
    {
        var curves=new Dictionary<string,Vertex[]>(StringComparer.OrdinalIgnoreCase);
        var variables=new Dictionary<ObjectId,ObjectId>();
        using(var transaction=database.TransactionManager.StartTransaction())
        {
            var blockTableRecord=(BlockTableRecord)transaction.GetObject(database.CurrentSpaceId,OpenMode.ForRead);
            foreach(ObjectId id in blockTableRecord){if(transaction.GetObject(id,OpenMode.ForRead)is Polyline polyline&&BarCurveStorage.HasDocument(polyline,transaction)){curves.Add(polyline.Handle.ToString(),ReadVertices(polyline));}}
            // Maps each block reference whose bar owner carries a tapered distribution to that
            // owner, so reconciliation can find owners left without any reference after the edit.
            foreach(ObjectId id in blockTableRecord)
            {
                if(id.IsErased){continue;}
                if(transaction.GetObject(id,OpenMode.ForRead)is not BlockReference reference){continue;}
                var ownerId=BarDistributionOps.FindBarCurveOwner(reference,transaction);
                if(ownerId.IsNull||ownerId.IsErased){continue;}
                if(transaction.GetObject(ownerId,OpenMode.ForRead)is not Polyline owner){continue;}
                var metadata=BarCurveStorage.ReadDocument(owner,transaction,false);
                if(metadata?.BarDistribution?.Taper is not null){variables[id]=ownerId;}
            }
            return new SnapshotState(curves,variables);
        }
    }

    /// <summary>
    /// After the edit completes, compare each bar polyline with the snapshot and write
    /// changed or newly copied bars back into their stored bar data, then refresh the
    /// dependent drawing content. Errors from individual bars are counted so one
    /// failure does not abort the rest of the synchronization.
    /// </summary>
    /// <returns>
    /// A tuple containing the number of entities modified and the number of errors
    /// encountered during synchronization.
    /// </returns>
    internal static (int Modified, int Errors) ReconcileDocument(Document document, SnapshotState snapshot)
    {
        Dictionary<string,Vertex[]> caches=snapshot.Curves;
        using(var transaction=document.Database.TransactionManager.StartTransaction())
        {
            var blockTableRecord=(BlockTableRecord)transaction.GetObject(document.Database.CurrentSpaceId,OpenMode.ForRead);
            // Orphan cleanup and slab rebar updates run before the bar scan; the erased count is
            // added to the total further down.
            int erased=DetailScaleHelper.EraseOrphanedSources(blockTableRecord,transaction);
            int modified=SlabRebarPlacement.UpdateSlabRebars(blockTableRecord,transaction,GalbeTorSettingsStore.Load());
            var writableBarCurveHandles=new List<ObjectId>();
            var discardOnlyBarCurveHandles=new List<ObjectId>();
            // Bars without a distribution are split by whether their handle existed at snapshot
            // time; both lists are processed below, and the list of new handles is also passed to
            // UpdateBarDistributions.
            foreach(ObjectId objectId in blockTableRecord)
            {
                if(!objectId.IsErased&&transaction.GetObject(objectId,OpenMode.ForRead)is Polyline candidate&&BarCurveStorage.HasDocument(candidate,transaction)&&!DistributionTools.HasDistribution(candidate,transaction))
                {
                    (caches.ContainsKey(candidate.Handle.ToString())?writableBarCurveHandles:discardOnlyBarCurveHandles).Add(objectId);
                }
            }
            var tentativeBarCurveHandleSet=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var nativeMovedBarCurveIdentityHandles=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Pre-pass over pre-existing bars: a stored EntityId seen twice means two polylines
            // share one identity. For example, if handles A and B both store id X, X is marked and
            // the main pass counts both as errors without writing either.
            foreach(ObjectId objectId in writableBarCurveHandles)
            {
                try
                {
                    BarCurveDocument? candidateMetadata=BarCurveStorage.ReadDocument((Polyline)transaction.GetObject(objectId,OpenMode.ForRead),transaction,false);
                    if(candidateMetadata is not null&&!tentativeBarCurveHandleSet.Add(candidateMetadata.EntityId)){nativeMovedBarCurveIdentityHandles.Add(candidateMetadata.EntityId);}
                }
                catch
                {
                    // Malformed candidates are handled by the per-entity pass below.
                }
            }
            modified+=erased;
            int errors=0;
            foreach(ObjectId objectId in writableBarCurveHandles.Concat(discardOnlyBarCurveHandles))
            {
                Polyline polyline=(Polyline)transaction.GetObject(objectId,OpenMode.ForRead);
                try
                {
                BarCurveDocument? saved=BarCurveStorage.ReadDocument(polyline,transaction,false);
                // Scales positions by the bar's DrawingUnitMm; it is only called after the null
                // check below, so saved is set by then.
                Vertex[] ConvertVertices(Vertex[] vertices)=>vertices.Select(v=>v with{PositionMm=DrawingUnits.ToMm(v.PositionMm,saved.DrawingUnitMm)}).ToArray();
                // Rejects missing data, closed polylines and anything not flat in world XY: the
                // scaled elevation must be within 0.01 mm of zero and the normal within 1e-8 of
                // (0,0,1). For example, with DrawingUnitMm 10 an elevation of 0.002 gives 0.02 mm
                // and is counted as an error.
                if(saved is null||polyline.Closed||!double.IsFinite(polyline.Elevation)||!double.IsFinite(polyline.Normal.X)||!double.IsFinite(polyline.Normal.Y)||!double.IsFinite(polyline.Normal.Z)||Math.Abs(polyline.Elevation*saved.DrawingUnitMm)>.01||Math.Abs(polyline.Normal.X)>1e-8||Math.Abs(polyline.Normal.Y)>1e-8||Math.Abs(polyline.Normal.Z-1.0)>1e-8){errors++;continue;}
                if(nativeMovedBarCurveIdentityHandles.Contains(saved.EntityId))
                {
                    // More than one live polyline carries the same stored identity.
                    errors++; continue;
                }
                Vertex[] currentVertices=ConvertVertices(ReadVertices(polyline));
                bool known=caches.TryGetValue(polyline.Handle.ToString(),out Vertex[]? snapshotVertices);
                if(known)
                {
                    // For a pre-existing bar, the snapshot geometry is checked against the stored
                    // document with a 0.01 tolerance; a bar whose vertices equal the snapshot
                    // exactly is skipped with no write.
                    BarPolylineBulgeGeometry.ValidateAgainst(saved,ConvertVertices(snapshotVertices!),.01);
                    if(ConvertVertices(snapshotVertices!).AsSpan().SequenceEqual(currentVertices)){continue;}
                }
                bool created=!known;
                // A copy gets a new random GUID, drawn again while it matches any identity already
                // seen in this pass.
                string? movedStableId=created?Guid.NewGuid().ToString("D"):null;
                if(created)
                {
                    while(tentativeBarCurveHandleSet.Contains(movedStableId!))
                    {
                        movedStableId=Guid.NewGuid().ToString("D");
                    }
                }
                // Copies are reconciled as a translation under their new identity; pre-existing
                // bars go through the general geometry reconciliation.
                BarCurveDocument updated=created?BarCurveNativeEditReconciler.ReconcileTranslation(saved,currentVertices,true,movedStableId,.01):BarCurveNativeEditReconciler.ReconcileGeometry(saved,currentVertices);
                if(created)
                {
                    // Copies drop section links and distributions; quantity is kept only if the
                    // source had neither distribution type, otherwise it becomes 1.
                    updated=updated with{SectionReference=null,SectionBars=Array.Empty<SectionBarSource>(),Distribution=null,BarDistribution=null,Quantity=saved.Distribution is null&&saved.BarDistribution is null?updated.Quantity:1};
                }
                // A pre-existing bar whose current geometry already equals its stored geometry is
                // not rewritten, though its identity is still registered below.
                if(created||!BarPolylineBulgeGeometry.Convert(saved).SequenceEqual(currentVertices))
                {
                    // Each write uses its own transaction, which opens the polyline for write and
                    // is committed per bar.
                    using(var writeTransaction=document.Database.TransactionManager.StartTransaction())
                    {
                        Polyline writable=(Polyline)writeTransaction.GetObject(objectId,OpenMode.ForWrite);
                        IReadOnlyList<string> violations=RegulationAuthority.BarViolations(updated,true);
                        // Rule violations are reported to the editor, joined with a separator
                        // character, but do not stop the save.
                        if(violations.Count>0)
                        {
                            document.Editor.WriteMessage("\n"+Strings.GripMoveValidationReject+updated.Mark+"\u00FE"+string.Join("\u00FE",violations));
                        }
                        BarCurveStorage.SaveDocument(writable,writeTransaction,updated,true,false);
                        BeamOutlineHelper.UpsertOutline(writable,writeTransaction,updated);
                        writeTransaction.Commit();
                        // Counted only after the write transaction commits.
                        modified++;
                    }
                }
                // Registering the resulting identity stops later copies from drawing the same
                // GUID.
                tentativeBarCurveHandleSet.Add(updated.EntityId);
                }
                catch(Exception)
                {
                    // Any exception for one bar adds one error and moves on to the next bar.
                    errors++;
                }
            }

            // Each tapered owner is handled once even if several references pointed at it. If no
            // live block reference still resolves to it, its tapered distribution is removed and
            // its quantity is set to 1.
            foreach(ObjectId owner in snapshot.VariableOwners.Values.Distinct())
            {
                if(owner.IsNull||owner.IsErased){continue;}
                if(transaction.GetObject(owner,OpenMode.ForRead)is not Polyline ownerPolyline){continue;}
                if(blockTableRecord.Cast<ObjectId>().Where(id=>!id.IsErased).Any(id=>transaction.GetObject(id,OpenMode.ForRead)is BlockReference reference&&BarDistributionOps.FindBarCurveOwner(reference,transaction)==owner)){continue;}
                BarCurveDocument? metadata=BarCurveStorage.ReadDocument(ownerPolyline,transaction,true);
                if(metadata?.BarDistribution?.Taper is not null)
                {
                    // The owner was opened for read in the outer transaction, so it must be
                    // upgraded before saving.
                    ownerPolyline.UpgradeOpen();
                    BarCurveStorage.SaveDocument(ownerPolyline,transaction,metadata with{BarDistribution=null,Quantity=1},true,true);
                    modified++;
                }
            }
            // Dependent refreshes run in this fixed order, and each adds its own change count.
            modified+=DistributionTools.RefreshDistributions(blockTableRecord,transaction,true);
            modified+=BarSectionDrawing.RefreshSectionBlocks(document.Database,transaction);
            modified+=SectionBarSynchronizer.SyncSectionBars(blockTableRecord,transaction);
            modified+=StirrupDistributor.DistributeStirrups(blockTableRecord,transaction);
            modified+=BarDistributionOps.UpdateBarDistributions(blockTableRecord,transaction,discardOnlyBarCurveHandles.ToHashSet());
            modified+=MarkPlacement.RefreshMarks(blockTableRecord,transaction,null);
            // With no changes the outer transaction is disposed without committing.
            if(modified>0){transaction.Commit();}
            return (modified,errors);
        }
    }

    /// <summary>
    /// Copies each vertex's 2D position and bulge in index order, in drawing units.
    /// </summary>
    private static Vertex[] ReadVertices(Polyline polyline)
    {
        var vertices=new Vertex[polyline.NumberOfVertices];
        for(int i=0;i<vertices.Length;i++)
        {
            Point2d point=polyline.GetPoint2dAt(i);
            vertices[i]=new Vertex(new(point.X,point.Y),polyline.GetBulgeAt(i));
        }
        return vertices;
    }

    /// <summary>
    /// Curves is keyed by handle string, compared case-insensitively; VariableOwners maps a block
    /// reference id to its owner polyline id.
    /// </summary>
    internal sealed record SnapshotState(Dictionary<string,Vertex[]> Curves,Dictionary<ObjectId,ObjectId> VariableOwners);
}
