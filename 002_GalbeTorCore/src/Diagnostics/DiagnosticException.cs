namespace GalbeTor.Core.Diagnostics;

/// <summary>An exception as the log and the marker keep it.</summary>
public sealed record DiagnosticException(string Type, string Message, int HResult, string Details, string? Code);
