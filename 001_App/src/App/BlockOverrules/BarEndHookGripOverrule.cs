using App.BeamOutlines;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace App.BlockOverrules;

/// <summary>
/// A grip at each hooked end of a bar; clicking it queues a rotation request, which
/// GALBETOR_ENDHOOK takes up to aim that end's hook anew.
/// </summary>
internal sealed class BarEndHookGripOverrule : GripOverrule
{
    private static readonly BarEndHookGripOverrule Instance = new();
    private static bool _installed;

    internal static void Install()
    {
        if (_installed) return;
        Overrule.AddOverrule(RXObject.GetClass(typeof(Polyline)), Instance, false);
        Overrule.Overruling = true;
        _installed = true;
    }

    public override void GetGripPoints(Entity entity, GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
    {
        base.GetGripPoints(entity, grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
        // Without runtime permission the bar keeps only its own grips.
        if (!LicenseGuard.AllowsRuntime || entity is not Polyline polyline || polyline.Database is null) return;
        using var transaction = polyline.Database.TransactionManager.StartOpenCloseTransaction();
        if (!BarCurveStorage.HasDocument(polyline, transaction) || BarCurveStorage.ReadDocument(polyline, transaction, false) is not { } bar) return;
        if (bar.StartHookDegrees is int start and > 0) grips.Add(new HookGrip(true, start) { GripPoint = polyline.StartPoint });
        if (bar.FinishHookDegrees is int finish and > 0) grips.Add(new HookGrip(false, finish) { GripPoint = polyline.EndPoint });
    }

    /// <summary>The grip of one hooked end, with the hook's angle.</summary>
    internal sealed class HookGrip(bool start, int degrees) : GripData
    {
        public override ReturnValue OnHotGrip(ObjectId entityId, Context contextFlags)
        {
            RotationQueue.Enqueue(entityId, start, degrees, false);
            return ReturnValue.GetNewGripPoints;
        }
    }
}
