/*
 * Prompts and a keyword for the batch-scale jigs; the leading newline starts each prompt on a
 * fresh line.
 */
namespace GalbeTor.Cad.Commands.BatchScale;

/// <summary>Prompts and keyword of the batch-scale jigs.</summary>
internal static class BatchScaleCommand
{
    internal const string AnchorMessage = "\nBase point: ";
    internal const string DirectionMessage = "\nDirection: ";
    internal const string TargetMessage = "\nTarget point: ";
    internal const string RotateKeyword = "Rotate";
}
