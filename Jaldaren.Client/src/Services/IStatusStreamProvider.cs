using Jaldaren.Core.Models;
using Jaldaren.Core.Services;

namespace Jaldaren.Client.Services;

/// <summary>
/// Streams of connection state, driver status and connection updates, each starting with the current value.
/// </summary>
public interface IStatusStreamProvider
{
    IAsyncEnumerable<ConnectionState> GetStatusStreamAsync(CancellationToken cancellationToken = default);
    IAsyncEnumerable<DriverStatus> GetDriverStatusStreamAsync(CancellationToken cancellationToken = default);
    IAsyncEnumerable<ConnectionInfo?> GetConnectionStreamAsync(CancellationToken cancellationToken = default);
}
