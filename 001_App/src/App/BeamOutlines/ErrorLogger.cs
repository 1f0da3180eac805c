/*
 * Builds a log file path under the user's roaming application data folder and sends log messages
 * to DiagnosticsTracker.
 */
using System.IO;
using App.BlockOverrules;
using Localization;

namespace App.BeamOutlines;

internal static class ErrorLogger
{
    internal static string FilePath => System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), Messages.gx(), Messages.gY(), Messages.Mu());
    /// <summary>
    /// Any exception thrown by the tracker is caught and dropped, so a logging failure never
    /// reaches the caller.
    /// </summary>
    internal static void Log(string message, System.Exception? error = null) { try { DiagnosticsTracker.Log(message, error); } catch (System.Exception) { } }
}
