/*
 * Lets later launches bring a running instance to the front. A hosted background loop serves a
 * named pipe restricted to the current user and reads one text line per client. On the activation
 * command it hands ShowMainWindow to the UI dispatcher. Each pass of the loop creates one pipe
 * server, waits for a single client, handles it, then disconnects and disposes the server, so
 * clients are served one after another. Errors while creating or serving the pipe are logged and
 * followed by a delay before the next attempt. A stop request on the host's token ends the loop.
 * The IServiceProvider is used only to look up the dispatcher provider when an activation arrives.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.IO.Pipes;
using System.Text;

namespace Jaldaren.Client.Services;

/// <summary>
/// Background service that listens for activation requests from new instances
/// </summary>
public class SingleInstanceService : BackgroundService
{
    private const string PipeName = "JaldarenClientPipe";
    /// <summary>
    /// The received line is compared with this value using ordinal, case-sensitive string equality.
    /// </summary>
    private const string ActivationCommand = "SHOW";

    private readonly ILogger<SingleInstanceService> _logger;
    private readonly IServiceProvider _serviceProvider;

    public SingleInstanceService(
        ILogger<SingleInstanceService> logger,
        IServiceProvider serviceProvider)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        _logger.LogInformation("========== SingleInstanceService CONSTRUCTOR CALLED ==========");
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("========== SingleInstanceService.ExecuteAsync STARTING ==========");
        _logger.LogInformation("Thread ID: {ThreadId}", Thread.CurrentThread.ManagedThreadId);
        _logger.LogInformation("Is background thread: {IsBackground}", Thread.CurrentThread.IsBackground);

        // Task.Run moves the whole listener off the thread that calls ExecuteAsync, including the
        // synchronous pipe setup before its first await. Passing stoppingToken means an
        // already-cancelled token stops the delegate from starting.
        try
        {
            // Start listening for activation requests
            await Task.Run(async () =>
            {
                _logger.LogInformation("Task.Run started, Thread ID: {ThreadId}", Thread.CurrentThread.ManagedThreadId);
                await ListenForActivationRequests(stoppingToken);
            }, stoppingToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fatal error in SingleInstanceService.ExecuteAsync");
            // Rethrowing faults the task returned by ExecuteAsync after the error is logged.
            throw;
        }
    }

    private async Task ListenForActivationRequests(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting named pipe server on pipe: {PipeName}", PipeName);

        // Checked once per pass; a stop that arrives during the connection wait leaves through the
        // break below instead.
        while (!cancellationToken.IsCancellationRequested)
        {
            NamedPipeServerStream? pipeServer = null;
            // The finally at the end of this try disposes the server on every path, including that
            // break, so the pipe name is released before the next pass creates a new server.
            try
            {
                _logger.LogDebug("Creating new named pipe server instance");

                // Create a new server instance for each connection, accessible to the current user only
                var pipeSecurity = new PipeSecurity();

                // Include FullControl for the current user to ensure owner always has access
                var currentUserSid = System.Security.Principal.WindowsIdentity.GetCurrent().User
                    ?? throw new InvalidOperationException("Cannot determine current user SID for pipe ACL");
                // The ACL holds a single Allow rule, for the current user's SID. If the SID is
                // unavailable, the InvalidOperationException thrown above is logged by the general
                // catch, followed by a 5-second delay.
                pipeSecurity.AddAccessRule(new PipeAccessRule(
                    currentUserSid,
                    System.IO.Pipes.PipeAccessRights.FullControl,
                    System.Security.AccessControl.AccessControlType.Allow));

                // maxNumberOfServerInstances of 1 allows only one server of this name at a time.
                // If creation fails, the catch branches below log the error and delay before the
                // next pass.
                pipeServer = NamedPipeServerStreamAcl.Create(
                    PipeName,
                    PipeDirection.InOut,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    0,  // inBufferSize - not used for listeners
                    0,  // outBufferSize - not used for listeners
                    pipeSecurity);

                _logger.LogInformation(
                    "Named pipe server created successfully. Waiting for client connection on pipe: {PipeName}",
                    PipeName);

                // Wait for connection
                try
                {
                    // Passing the token lets a stop request end the wait with
                    // OperationCanceledException.
                    var waitTask = pipeServer.WaitForConnectionAsync(cancellationToken);
                    var startTime = DateTime.UtcNow;

                    // Log progress every 5 seconds while waiting
                    while (!waitTask.IsCompleted)
                    {
                        // Races the connection against a 5-second delay. Each time the delay wins,
                        // one trace line is written and the race repeats, so a client arriving
                        // after 12 s leaves lines at about 5 s and 10 s.
                        var completedTask = await Task.WhenAny(waitTask, Task.Delay(5000, cancellationToken));
                        if (completedTask == waitTask)
                        {
                            await waitTask; // Propagate any exceptions
                            break;
                        }

                        var elapsed = DateTime.UtcNow - startTime;
                        _logger.LogTrace(
                            "Still waiting for client connection (elapsed: {Elapsed:F1}s)",
                            elapsed.TotalSeconds);
                    }
                    // The delay may see cancellation first; awaiting the wait rethrows it here.
                    await waitTask;
                }
                catch (OperationCanceledException)
                {
                    _logger.LogDebug("Pipe server wait cancelled");
                    // Leaves the outer loop; the outer finally still disposes the server.
                    break;
                }

                _logger.LogInformation("Client connected to named pipe");

                // Read the command
                try
                {
                    // leaveOpen keeps the pipe usable after the reader is disposed, so the finally
                    // below can still disconnect it and the outer finally can dispose it.
                    using var reader = new StreamReader(pipeServer, Encoding.UTF8, leaveOpen: true);
                    // Reads one line. It is null if the client closes without sending anything,
                    // which falls into the unknown-command branch.
                    var command = await reader.ReadLineAsync();

                    _logger.LogDebug("Received command from client: {Command}", command ?? "(null)");

                    if (command == ActivationCommand)
                    {
                        _logger.LogInformation("Received activation command from another instance");
                        // Awaited, so no new client is accepted until the UI thread has run
                        // ShowMainWindow or enqueuing has failed.
                        await ActivateMainWindowAsync();
                        // Continue loop to serve the next activation request (don't shut down)
                    }
                    else
                    {
                        _logger.LogWarning("Received unknown command: {Command}", command);
                        // Continue loop even for unknown commands
                    }
                }
                catch (IOException ioEx)
                {
                    _logger.LogWarning(ioEx, "IO error while reading from pipe client (might be normal disconnect)");
                    // Continue loop to accept next connection
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error processing pipe client request");
                    // Continue loop even if this client had an error
                }
                finally
                {
                    // Clean up client connection
                    if (pipeServer.IsConnected)
                    {
                        // Disconnect runs only on a live connection, and its errors are logged
                        // here so they cannot skip the outer disposal.
                        try
                        {
                            pipeServer.Disconnect();
                            _logger.LogDebug("Client disconnected");
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Error disconnecting client");
                        }
                    }
                }
            }
            catch (IOException ex)
            {
                // Fixed delays keep a persistent failure from retrying in a tight loop: 5 s for
                // I/O and unexpected errors, 10 s for access denial. These delays take the
                // stopping token, so a stop during one ends the method with
                // OperationCanceledException rather than through the loop condition.
                _logger.LogError(ex, "IO error creating or operating named pipe server. Another instance might be running.");
                // Wait before retrying to avoid spinning
                await Task.Delay(5000, cancellationToken);
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.LogError(ex, "Access denied creating named pipe server. Check permissions.");
                await Task.Delay(10000, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error in named pipe server");
                await Task.Delay(5000, cancellationToken);
            }
            finally
            {
                // CRITICAL: Always dispose the pipe server
                // This ensures the pipe is cleaned up before creating a new one
                pipeServer?.Dispose();
                _logger.LogDebug("Pipe server instance disposed");
            }

            // Continue loop to accept the next activation request
            // This allows secondary instances to repeatedly activate the primary instance
        }

        _logger.LogInformation("SingleInstanceService stopped");
    }

    private async Task ActivateMainWindowAsync()
    {
        try
        {
            // Resolve dispatcher queue lazily - by now UI thread is guaranteed to exist
            var dispatcherProvider = _serviceProvider.GetService<IDispatcherQueueProvider>();
            // GetService returns null when no provider is registered. Like a null DispatcherQueue,
            // that leads to the warning branch.
            if (dispatcherProvider?.DispatcherQueue is { } dispatcherQueue)
            {
                // Carries the UI-thread outcome back to the pipe thread: SetResult on success,
                // SetException when ShowMainWindow throws. The await below then rethrows that
                // exception into the outer catch.
                var tcs = new TaskCompletionSource<bool>();
                var enqueued = dispatcherQueue.TryEnqueue(() =>
                {
                    try
                    {
                        _logger.LogDebug("Executing ShowMainWindow on UI thread");
                        // If App.Current is null, nothing is shown, but the result is still set to
                        // true.
                        App.Current?.ShowMainWindow();
                        tcs.SetResult(true);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error showing main window");
                        tcs.SetException(ex);
                    }
                });

                // When TryEnqueue returns false the delegate never runs, so the completion source
                // is not awaited, since it would never complete.
                if (enqueued)
                {
                    await tcs.Task;
                    _logger.LogInformation("Main window activated successfully");
                }
                else
                {
                    _logger.LogError("Failed to enqueue ShowMainWindow to dispatcher queue");
                }
            }
            else
            {
                _logger.LogWarning("No dispatcher queue available - cannot activate window");
            }
        }
        catch (Exception ex)
        {
            // Catches everything, so an activation failure never reaches the listener loop, which
            // goes on to the next client.
            _logger.LogError(ex, "Failed to activate main window");
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("SingleInstanceService stopping");
        // The base implementation cancels the stopping token and waits for ExecuteAsync, which
        // ends the listener through the cancellation paths above.
        await base.StopAsync(cancellationToken);
    }
}
