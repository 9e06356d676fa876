namespace Jaldaren.Client.Network.Pipeline;

/// <summary>
/// One stage of the receive pipeline. A block runs until cancelled or until its input channel
/// completes, either on a thread of its own (<see cref="ExecuteAsync"/>) or on the caller's
/// thread (<see cref="Run"/>).
/// </summary>
public interface IPipelineBlock : IDisposable
{
    Task ExecuteAsync(CancellationToken cancellationToken);

    void Run(CancellationToken cancellationToken);

    /// <summary>
    /// Blocks that own nothing to release need not dispose anything.
    /// </summary>
    void IDisposable.Dispose()
    {
    }
}
