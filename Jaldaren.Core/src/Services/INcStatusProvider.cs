namespace Jaldaren.Core.Services;

/// <summary>
/// Noise-cancellation state that feedback packets carry back to the phone.
/// </summary>
public interface INcStatusProvider
{
    NcStatus Current { get; }
}
