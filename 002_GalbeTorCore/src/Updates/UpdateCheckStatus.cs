/*
 * Enumerates the states an update check can be in.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace GalbeTor.Core.Updates;

public enum UpdateCheckStatus
{
    /// <summary>
    /// Has value zero, so an unset status reads as NotChecked.
    /// </summary>
    NotChecked,
    Checking,
    UpToDate,
    Available,
    Unavailable
}
