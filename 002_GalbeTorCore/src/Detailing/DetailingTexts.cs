using System.Globalization;
using GalbeTor.Core.Persistence;

namespace GalbeTor.Core.Detailing;

// Texts of the detailing rules: readable names give short plain text; a value that is also a
// kind, role or mode refers to the holder of that concept.

/// <summary>Texts of the beam detailing plan.</summary>
public static class AppText
{
    public const string BeamAutomaticStirrupLimit = "Beam automatic stirrup limit";
    public const string BeamBarEditMismatch = "Beam bar edit mismatch";
    public const string BeamBarError = "Beam bar error";
    public const string BeamBarHeightError = "Beam bar height error";
    /// <summary>
    /// The leading and trailing spaces belong to these fragments, so they join the values around
    /// them without extra spacing.
    /// </summary>
    public const string BeamBarLaneClearGap = " with clear gap ";
    public const string BeamBarLaneRegion = "does not fit its lane in region ";
    public const string BeamBarLaneSuffix = " mm";
    /// <summary>
    /// This fragment goes before the region name, and the suffix below closes the sentence with a
    /// full stop.
    /// </summary>
    public const string BeamBarOutsideRegion = "lies outside region ";
    public const string BeamBarOutsideRegionSuffix = ".";
    public const string BeamBarRangeError = "Beam bar range error";
    public const string BeamCoverError = "Beam cover error";
    public const string BeamCutError = "Beam cut error";
    public const string BeamDescriptionSuffix = " beam";
    public const string BeamDimensionRangeError = "Beam dimension range error";
    public const string BeamDimensionsError = "Beam dimensions error";
    public const string BeamEffectiveFlangeRequired = "Beam effective flange required";
    public const string BeamElementIdentityError = "Beam element identity error";
    public const string BeamFlangeCoverError = "Beam flange cover error";
    public const string BeamFlangeDepthError = "Beam flange depth error";
    public const string BeamFlangeInputError = "Beam flange input error";
    public const string BeamHookRunError = "Beam hook run error";
    public const string BeamIdentifierError = "Beam identifier error";
    public const string BeamIdentityError = "Beam identity error";
    public const string BeamLengthError = "Beam length error";
    public const string BeamMarkError = "Beam mark error";
    public const string BeamNameError = "Beam name error";
    public const string BeamNumberError = "Beam number error";
    public const string BeamOverlappingStirrups = "Beam overlapping stirrups";
    public const string BeamSchemeSpanMismatch = "Beam scheme span mismatch";
    /// <summary>
    /// Both suffixes begin with " mm", so the number placed before them is in millimetres.
    /// </summary>
    public const string BeamSectionClearanceSuffix = " mm: clearance";
    public const string BeamSectionCoverSuffix = " mm: cover";
    public const string BeamSectionError = "Beam section error";
    public const string BeamSectionLayoutError = "Beam section layout error";
    public const string BeamSectionPointOutside = "Beam section point outside";
    public const string BeamSectionRegionError = "Beam section region error";
    /// <summary>
    /// Unlike its neighbours, this text starts a sentence, and the station follows directly after
    /// its trailing space.
    /// </summary>
    public const string BeamSectionSpacingError = "Section bar spacing error at station ";
    public const string BeamSectionSpacingLimit = "Beam section spacing limit";
    public const string BeamSpanLayoutError = "Beam span layout error";
    /// <summary>
    /// This is the same edition text as S.Sheet_LapBasis.
    /// </summary>
    public const string BeamStandardEdition = "EN 1992-1-1:2004";
    /// <summary>
    /// The stirrup goes between this fragment and the full stop of the suffix below.
    /// </summary>
    public const string BeamStirrupClashError = "clashes with stirrup ";
    public const string BeamStirrupClashSuffix = ".";
    public const string BeamStirrupCountError = "Beam stirrup count error";
    public const string BeamStructuredInputRequired = "Beam structured input required";
    public const string BeamSupportError = "Beam support error";
    public const string BeamZoneEditMismatch = "Beam zone edit mismatch";
    public const string BeamZoneNumberError = "Beam zone number error";
    public const string BeamZoneRangeError = "Beam zone range error";
    public const string InvalidBeamSectionScale = "Invalid beam section scale";
    /// <summary>
    /// Invariant culture makes numbers in messages use a dot decimal separator whatever the user's
    /// locale.
    /// </summary>
    public static IFormatProvider NumberFormat => CultureInfo.InvariantCulture;
    public const string SlabBarComplexityMessage = "Slab bar complexity message";
    public const string UnsupportedBeamPlanVersion = "Unsupported beam plan version";
    public const string UnsupportedBeamSteelGrade = "Unsupported beam steel grade";
}

/// <summary>Texts of the bar body edits.</summary>
public static class BarEditingText
{
    public const string ContinuationDiscontinuous = "Continuation discontinuous";
    public const string ContinuationMissing = "Continuation missing";
    public const string ContinuationZeroLength = "Continuation zero length";
    public const string ExtensionInvalid = "Extension invalid";
    public const string NewEntityIdForbiddenForModified = "New entity id forbidden for modified";
    public const string NewEntityIdInvalid = "New entity id invalid";
    public const string OperationPrimaryOnly = "Operation primary only";
    public const string PickPointInvalid = "Pick point invalid";
    public const string RetractionTooLong = "Retraction too long";
    public const string RoundtripStirrupNeeded = "Roundtrip stirrup needed";
    public const string RoundtripVertexCountInvalid = "Roundtrip vertex count invalid";
    public const string RoundtripVertexInvalid = "Roundtrip vertex invalid";
    public const string ShapeUnsupported = "Shape unsupported";
    public const string SplitDuplicateMarks = "Split duplicate marks";
    public const string SplitInvalid = "Split invalid";
    public const string SplitOutOfRange = "Split out of range";
    public const string SplitOverlapOnLine = "Split overlap on line";
    public const string TranslationFinite = "Translation finite";
    public const string TranslationGeometryUnsupported = "Translation geometry unsupported";
    public const string TranslationVertexUnsupported = "Translation vertex unsupported";
    public const string UCenterlineSpanTooSmall = "U centerline span too small";
    public const string ZPitchTooSmall = "Z pitch too small";
}

/// <summary>Texts of section arrays, projections and shape recipes.</summary>
public static class DetailingText
{
    public const string ArrayAngle = "Array angle";
    public const string ArrayCentre = "Array centre";
    public const string ArrayCount = "Array count";
    public const string ArrayPlacement = "Array placement";
    public const string ArrayReference = "Array reference";
    public const string ArraySpacing = "Array spacing";
    public const string ArraySpan = "Array span";
    public const string ArrayThresholdFeasibility = "Array threshold feasibility";
    public const string BeamSectionGeometryMustBeFinite = "Beam section geometry must be finite";
    /// <summary>
    /// These two carry mode values rather than readable texts, so they match
    /// StirrupDistributionModes.Count and MaximumSpacing exactly.
    /// </summary>
    public const string DistributionCount = StirrupDistributionModes.Count;
    public const string DistributionSpacing = StirrupDistributionModes.MaximumSpacing;
    public const string PathPlacement = "Path placement";
    public const string PathReference = "Path reference";
    public const string PathThresholdFeasibility = "Path threshold feasibility";
    public const string ProjectionRole = "Projection role";
    /// <summary>
    /// ShapeCustom and ShapeLine are BarShapeKind values, not readable texts.
    /// </summary>
    public const string ShapeCustom = BarShapeKind.Custom;
    public const string ShapeCustomContinuity = "Shape custom continuity";
    public const string ShapeCustomPath = "Shape custom path";
    public const string ShapeCustomScope = "Shape custom scope";
    public const string ShapeHooks = "Shape hooks";
    public const string ShapeHooksLine = "Shape hooks line";
    public const string ShapeKind = "Shape kind";
    public const string ShapeLine = BarShapeKind.Straight;
    public const string ShapeParameters = "Shape parameters";
}

/// <summary>Texts of distribution grips and marks.</summary>
public static class DetailingMessages
{
    public const string BoundaryGripOnlyForInteriorHybridZones = "Boundary grip only for interior hybrid zones";
    /// <summary>
    /// The trailing space lets the distribution name follow directly.
    /// </summary>
    public const string Distribution = "Distribution ";
    public const string DistributionSegmentCountChanged = "Distribution segment count changed";
    public const string Empty = "";
    /// <summary>
    /// nameof makes the value "G".
    /// </summary>
    public const string G = nameof(G);
    /// <summary>
    /// This text starts with ": ", so it is appended after a preceding name.
    /// </summary>
    public const string GeometryWasNotReconstructedOnTheSameRigidSchedule = ": geometry was not reconstructed on the same rigid schedule";
    public const string HorizontalStretchLeavesNoPositiveLength = "Horizontal stretch leaves no positive length";
    public const string LinearBoundsMustPreservePositiveHeight = "Linear bounds must preserve positive height";
    public const string QuantitySuffixMustBeControlFreeAndAtMostTwelveCharacters = "Quantity suffix must be control free and at most twelve characters";
    /// <summary>
    /// This is the transverse role value, which CategoryForRole treats as a category of its own.
    /// </summary>
    public const string Stirrup = BarCurveDocument.TransverseRole;
    public const string StirrupBoundsMustBeFiniteAndPositive = "Stirrup bounds must be finite and positive";
    public const string StirrupSetLengthMustBeAtLeastOneMillimetre = "Stirrup set length must be at least one millimetre";
    public const string TextGapFactorMustBeFiniteAndBetweenPointOneAndFive = "Text gap factor must be finite and between point one and five";
    public const string ZoneBoundaryLeavesNoPositiveLength = "Zone boundary leaves no positive length";
}

/// <summary>Names and texts of slab source placements: placement modes, display modes and member ids.</summary>
public static class DetailingVocabulary
{
    public const string DisplayBoth = "Both";
    public const string DisplayPath = "Path";
    /// <summary>
    /// This refers to MeshAreaPlanner, so both places share one representative display value.
    /// </summary>
    public const string DisplayRepresentative = MeshAreaPlanner.DisplayRepresentative;
    public const string MimBar = "bar";
    public const string MimSeparator = ":";
    /// <summary>
    /// This starts with the separator, so appending it to an id yields "id:source".
    /// </summary>
    public const string MimSourcePlacement = ":source";
    public const string ModeDrawing = "Drawing";
    public const string ModeInvalid = "Mode invalid";
    /// <summary>
    /// SlabBarSourcePlacementMode.Linear and Text.Legacy reuse this value, so all three compare
    /// equal.
    /// </summary>
    public const string ModeMesh = "PerpendicularCopies";
    /// <summary>
    /// Series mode is stored as "template".
    /// </summary>
    public const string ModeSeries = "template";
    public const string RepresentativeFraction = "Representative fraction";
    /// <summary>
    /// The bar role is the main reinforcement role, the same value as GalbeTorStrings.SketchRole.
    /// </summary>
    public const string RoleBarReinforcement = BarCurveDocument.ReinforcementRoleMain;
    public const string SourceArcCostLimit = "Source arc cost limit";
    public const string SourceCostLimit = "Source cost limit";
    public const string SourceDisplayInvalid = "Source display invalid";
    public const string SourceLayoutInvalid = "Source layout invalid";
    public const string SourceLengthLimit = "Source length limit";
    public const string SourcePlacementRequired = "Source placement required";
    public const string SourceSegmentsLimit = "Source segments limit";
    public const string SourceTemplateShared = "Source template shared";
    public const string SourceTrimInvalid = "Source trim invalid";
}

/// <summary>Bar-position actions and their texts.</summary>
public static class GalbeTorStrings
{
    public const string ArcKind = BarPathSegment.KindArc;
    /// <summary>
    /// The trailing ": " of this text and the leading ". " of ChooseCreateOrSwapAction place the
    /// position name between them.
    /// </summary>
    public const string BarPositionAlreadyExists = "Bar position already exists: ";
    /// <summary>
    /// Create, Merge and Split are short action values; the other members are messages.
    /// </summary>
    public const string BarPositionCreateAndAssign = "Create";
    public const string BarPositionRequired = "Bar position required";
    public const string CannotSwapDifferentShapes = "Cannot swap different shapes";
    public const string ChooseCreateOrSwapAction = ". Choose create or swap.";
    /// <summary>
    /// CurvedRecipeKind is a shape kind, while ArcKind and LineKind are segment kinds.
    /// </summary>
    public const string CurvedRecipeKind = BarShapeKind.Arc;
    public const string LineKind = BarPathSegment.KindLine;
    public const string MergeCannotCombineProfiles = "Merge cannot combine profiles";
    public const string MergeIntoExistingBarPosition = "Merge";
    public const string MergeTargetMustExist = "Merge target must exist";
    public const string OnlySketchBarPositionsMayBeSwapped = "Only sketch bar positions may be swapped";
    public const string SelectedBarPositionNotRetained = "Selected bar position not retained";
    public const string SelectedBarPositionUnknown = "Selected bar position unknown";
    public const string SketchRole = BarCurveDocument.ReinforcementRoleMain;
    public const string SplitIntoNewBarPosition = "Split";
    public const string SplitSetMustBeSeparate = "Split set must be separate";
    public const string SwapBarPositions = "MoveSelected"; // the value GALBETOR_BARPOSITION compares to rewrite the geometry
    public const string TargetBarPositionUnchanged = "Target bar position unchanged";
    public const string UnsupportedBarPositionAction = "Unsupported bar position action";
}

/// <summary>Numbered phrases of the bend checks.</summary>
public static class MeshText
{
    /// <summary>
    /// Narrow is the invariant culture, like AppText.NumberFormat.
    /// </summary>
    public static IFormatProvider Narrow => CultureInfo.InvariantCulture;
    /// <summary>
    /// Phrase(3) gives "Phrase3", and the number is formatted invariantly.
    /// </summary>
    public static string Phrase(int number) => nameof(Phrase) + number.ToString(CultureInfo.InvariantCulture);
}

/// <summary>Texts of scale records and dimension styles.</summary>
public static class Prompt
{
    public const string Phase4bScaleStateInvalid = "Phase4b scale state invalid";
    public const string Phase4bScaleVersionInvalid = "Phase4b scale version invalid";
    public const string Phase5DimPresentationStyleInvalid = "Phase5 dim presentation style invalid";
}

/// <summary>Texts of mark counts and mesh sheets.</summary>
public static class S
{
    public const string MarkCount_HitData = "Mark count hit data";
    public const string MarkCount_Position = "Mark count position";
    public const string MarkCount_TooMany = "Mark count too many";
    public const string MarkCount_TooManyGroups = "Mark count too many groups";
    /// <summary>
    /// The unit names alias DrawingUnit, so they compare equal to LengthUnit values.
    /// </summary>
    public const string Name_Cm = DrawingUnit.Centimetre;
    public const string Name_M = DrawingUnit.Metre;
    public const string Name_Mm = DrawingUnit.Millimetre;
    public const string Sheet_DimensionRange = "Sheet dimension range";
    public const string Sheet_LapBasis = "EN 1992-1-1:2004";
    public const string Sheet_Mark_Default = "M1";
    public const string Sheet_StandaloneLocation = "Standalone";
}

/// <summary>Texts of slab rebar annotations.</summary>
public static class Text
{
    /// <summary>
    /// Alternate has spaces on both sides to sit between values, while AlternateQuantity has only a
    /// trailing one to start a quantity.
    /// </summary>
    public const string Alternate = " alt ";
    public const string AlternateQuantity = "alt ";
    public const string Diameter = "/";
    public const string Legacy = DetailingVocabulary.ModeMesh;
    /// <summary>
    /// PositionCount and PositionSuffix hold the same text.
    /// </summary>
    public const string PositionCount = " positions";
    public const string PositionSuffix = " positions";
    public const string Positions = "Pos ";
    public const string PositiveAnnotationText = "Positive annotation text";
    public const string QuantitySeparator = "Ø";
    public const string Stations = " stations";
    /// <summary>
    /// Straight is the line segment kind, not a readable word.
    /// </summary>
    public const string Straight = BarPathSegment.KindLine;
    public const string Zone = " zone ";
}

/// <summary>Number formats.</summary>
public static class Formats
{
    /// <summary>
    /// This shows at most two decimals and drops trailing zeros: 12.50 shows as 12.5 and 12.00 as
    /// 12.
    /// </summary>
    public const string Dimension = "0.##";
}

/// <summary>Resource texts.</summary>
public static class Resources
{
    /// <summary>Texts of bar grip edits.</summary>
    public static class Messages
    {
        public const string BarGripEditingCustomBendEditable = "Bar grip editing custom bend editable";
        public const string BarGripEditingFiniteDelta = "Bar grip editing finite delta";
        public const string BarGripEditingInvalidGrip = "Bar grip editing invalid grip";
        public const string BarGripEditingOnlyBarHooks = "Bar grip editing only bar hooks";
        public const string BarGripEditingOnlyLineSegments = "Bar grip editing only line segments";
        public const string BarGripEditingStructureChanged = "Bar grip editing structure changed";
        public const string BarGripEditingUniformBends = "Bar grip editing uniform bends";
        public const string ValueMissing = "Value missing";
    }
}
