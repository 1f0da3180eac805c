/*
 * Enumerates the three grip kinds of a bar mark.
 */
using System.Numerics;
using GalbeTor.Geometry;
using DetailingPoint3 = GalbeTor.Geometry.Vector3;

namespace GalbeTor.Core.Detailing;

public enum BarMarkGripKind
{
    Attachment,
    Position,
    TextDirection
}
