namespace Jaldaren.Core.Services;

/// <summary>
/// Fire-and-forget event telemetry; calls never throw.
/// </summary>
public interface ITelemetryService
{
    void SetDriverVersion(string version);
    void TrackEvent(string eventName, Dictionary<string, string>? props = null, long? occurredAt = null);
}
