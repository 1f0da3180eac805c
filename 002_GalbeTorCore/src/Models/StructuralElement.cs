namespace GalbeTor.Core.Models;

/// <summary>One structural element of the project catalogue; Count is how many identical ones are built.</summary>
public sealed record StructuralElement(string Id, string Name, string Kind, int Count = 1);

/// <summary>Kinds of structural element.</summary>
public static class StructuralElementKind
{
    public const string Plan = "Plan", Section = "Section", Stair = "Stair", Formwork = "Formwork";
}
