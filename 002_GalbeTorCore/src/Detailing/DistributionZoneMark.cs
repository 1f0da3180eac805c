/*
 * Records one zone's label: count, spacing, span, circle, text placement, horizontal extent and
 * row.
 */
using GalbeTor.Geometry;
using System.Runtime.CompilerServices;

namespace GalbeTor.Core.Detailing;

public sealed record DistributionZoneMark(int ZoneIndex,int Count,double SpacingMm,double StartMm,double EndMm,Point2 CircleCentre,double CircleRadius,Point2 TextOrigin,string Text,double MinX,double MaxX,int Row);
