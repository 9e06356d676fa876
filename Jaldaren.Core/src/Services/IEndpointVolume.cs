namespace Jaldaren.Core.Services;

/// <summary>
/// Volume of the Jaldaren capture endpoint; the Try members give false or null when it cannot be reached.
/// </summary>
public interface IEndpointVolume
{
    bool TrySetVolume(float scalar);
    byte? TryGetVolumePercent();
    bool? TryGetMuted();
    bool? TryGetIsDefaultCaptureEndpoint();
    bool? CannotBoost { get; }
}
