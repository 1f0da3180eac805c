using Autodesk.AutoCAD.DatabaseServices;

namespace App.BeamOutlines;

internal static partial class RebarUpdateQueue
{
    private sealed partial class TransactionHolder
    {
        /// <summary>Whether the id is a slab-rebar display block whose outline still carries its record.</summary>
        public bool IsSlabRebarOutline(ObjectId id) =>
            !id.IsErased && Transaction.GetObject(id, OpenMode.ForRead) is BlockReference display &&
            SlabRebarPlacement.GetBoundaryPolyline(display, Transaction) is not null;
    }
}
