namespace App.BeamOutlines;

/// <summary>Name prefix of the blocks the plug-in defines.</summary>
internal static class BlockUtils
{
    internal const string BlockPrefix = "GALBETOR_BLOCK_";
}
