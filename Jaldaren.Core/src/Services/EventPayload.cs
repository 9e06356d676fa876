/*
 * Carries one client event (its name, optional ids, client, driver and OS versions, and string
 * properties) as a mutable object that the source-generated JSON context serializes with camelCase
 * names, leaving out null members.
 */
using System.Collections.Generic;

namespace Jaldaren.Core.Services;

/// <summary>
/// JSON envelope for a client event.
/// </summary>
internal sealed class EventPayload
{
    /// <summary>
    /// Defaults to an empty string rather than null, so the event name is always written even when
    /// never set.
    /// </summary>
    public string EventName { get; set; } = "";
    public string? ClientEventId { get; set; }
    public long? OccurredAt { get; set; }
    public string? WindowsClientId { get; set; }
    public string? ClientVersion { get; set; }
    public string? DriverVersion { get; set; }
    public string? OsVersionFamily { get; set; }
    public Dictionary<string, string?>? Props { get; set; }
}
