using Jaldaren.Core.Models;

namespace Jaldaren.Core.Services;

/// <summary>
/// Publishes the latest connection state to its subscribers.
/// </summary>
public interface IStatusAggregator
{
    event EventHandler<ConnectionState>? StatusChanged;
    void Update(ConnectionState status);
}
