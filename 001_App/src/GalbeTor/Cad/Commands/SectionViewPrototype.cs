namespace GalbeTor.Cad.Commands;

/// <summary>Name prefix and description of the section callout linetypes.</summary>
internal static class SectionViewPrototype
{
    internal const string CalloutLinetypePrefix = "GALBETOR_CALLOUT_";
    internal const string BuiltInCalloutLinetypeDescription = "GalbeTor section callout __ __ __";
}
