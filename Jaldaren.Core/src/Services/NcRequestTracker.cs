/*
 * Judges a numbered request against the last one committed for a token; Decide only reads, and the
 * stored token, id and payload change only through Commit.
 */
using System.Buffers.Binary;
namespace Jaldaren.Core.Services;
public readonly record struct NcStatus(uint RequestIdEcho, bool Enabled, byte Model, byte Preset);
public sealed class NcRequestTracker
{
    public enum Decision { Apply, Duplicate, Reject }
    private readonly object _lock = new();
    private string? _token;
    private uint _lastId;
    private uint _lastPayload;

    /// <summary>
    /// Example after Commit("a", 5, p): token "a" with id 5 and p is Duplicate, id 5 with other
    /// bits or id 4 is Reject, and id 6 or token "b" is Apply.
    /// </summary>
    public Decision Decide(string token, uint requestId, uint payloadBits)
    {
        lock (_lock)
        {
            if (token != _token) return Decision.Apply;
            if (requestId > _lastId) return Decision.Apply;
            if (requestId == _lastId && payloadBits == _lastPayload) return Decision.Duplicate;
            return Decision.Reject;
        }
    }

    public void Commit(string token, uint requestId, uint payloadBits)
    {
        lock (_lock)
        {
            _token = token;
            _lastId = requestId;
            _lastPayload = payloadBits;
        }
    }

    public uint EchoFor(string token)
    {
        // A null token, or one that differs from the committed token, gives 0.
        lock (_lock) return token != null && token == _token ? _lastId : 0u;
    }
}
