/*
 * Contract for reading a pairing token's latest echo request id and current percent, which may be
 * absent.
 */
namespace Jaldaren.Core.Services;

public interface IVolumeStatusProvider
{
    (uint EchoRequestId, byte CurrentPercent)? TailFor(string pairingToken);

    bool EndpointCannotBoost { get; }
}
