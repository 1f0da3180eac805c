/*
 * Lists five ways a beam bar's placement can be specified, from explicit coordinates to custom.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using DetailingPoint3 = GalbeTor.Geometry.Vector3;

namespace GalbeTor.Core.Detailing;

public enum BeamBarPlacementKind
{
    Coordinates,
    WholeBeam,
    OverSupport,
    InSpan,
    Custom
}
