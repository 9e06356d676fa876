/*
 * Collects telemetry events into a bounded in-memory queue and posts each as JSON over HTTP from a
 * background loop that the constructor starts. TrackEvent builds a payload from the caller's event
 * name and props plus the persisted client id, client version, OS family and current driver
 * version, then enqueues it unless the shared counter has reached the limit. The sender loop wakes
 * every 500 ms and sends queued events one at a time, pausing 250 ms between them. DisposeAsync
 * cancels that loop, which then tries to send leftovers within a time budget, and waits a bounded
 * time before releasing the HTTP client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Jaldaren.Core.Services
{
    /// <summary>
    /// Fire-and-forget telemetry service for Windows client.
    /// 
    /// Philosophy:
    /// - Telemetry NEVER throws exceptions to caller
    /// - Queue is bounded (64 events max) to prevent memory leaks
    /// - Send has 3-second timeout to not block UI
    /// - Persists windows_client_id in %LocalAppData%\Jaldaren\client_id
    /// </summary>
    public sealed class TelemetryService : ITelemetryService, IAsyncDisposable
    {
        // Override at runtime via the JALDAREN_TELEMETRY_URL environment variable.
        private static readonly string DefaultEndpoint =
            Environment.GetEnvironmentVariable("JALDAREN_TELEMETRY_URL")
            ?? "https://telemetry.example/api/windows/health";

        /// <summary>
        /// The client id file sits in a "Jaldaren" folder under the user's local application data
        /// folder, which is created on demand when a new id is written.
        /// </summary>
        private static readonly string ClientIdDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Jaldaren");

        private static readonly string ClientIdPath = Path.Combine(
            ClientIdDir, "client_id");

        /// <summary>
        /// TrackEvent compares _queueSize, not the queue itself, against this limit and drops new
        /// events once it is reached.
        /// </summary>
        private const int MaxQueueSize = 64;
        /// <summary>
        /// Used as HttpClient.Timeout, so a slow POST fails after 3 s; SendAsync treats that as
        /// done rather than cancelled, because its filter only checks the caller's token.
        /// </summary>
        private const int SendTimeoutMs = 3000;
        private const int SenderLoopDelayMs = 500;
        private const int SendPacingDelayMs = 250;
        // Bound the post-cancel drain so app shutdown never waits on telemetry.
        private const int DrainBudgetMs = 6000;
        /// <summary>
        /// 8000 ms against the 6000 ms drain budget leaves a 2000 ms margin before DisposeAsync
        /// stops waiting for the sender.
        /// </summary>
        private const int DisposeWaitMs = 8000;

        private readonly ILogger<TelemetryService> _logger;
        private readonly HttpClient _httpClient;
        private readonly Task _senderTask;
        private readonly string _clientVersion;
        private readonly string _osVersionFamily;
        /// <summary>
        /// Volatile so a value set from one thread is seen by TrackEvent on others; events built
        /// before the first SetDriverVersion carry null.
        /// </summary>
        private volatile string? _driverVersion;
        /// <summary>
        /// Mirrors the queue length through Interlocked calls: incremented after each enqueue and
        /// decremented after each dequeue, including re-queues.
        /// </summary>
        private int _queueSize;
        /// <summary>
        /// Set only by DisposeAsync; once true, TrackEvent returns without queuing anything.
        /// </summary>
        private bool _disposed;

        public string WindowsClientId { get; }
        public bool IsFirstRun { get; }

        private readonly ConcurrentQueue<EventPayload> _queue = new();
        private readonly CancellationTokenSource _cts = new();

        public TelemetryService(ILogger<TelemetryService> logger)
        {
            _logger = logger;

            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromMilliseconds(SendTimeoutMs)
            };

            // Content-Type only; this is an anonymous POST endpoint.
            _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Content-Type", "application/json");

            // If loading or creating the id fails, WindowsClientId ends up null and IsFirstRun
            // false, and those values go into every payload.
            var (clientId, isFirstRun) = LoadOrCreateClientId();
            WindowsClientId = clientId;
            IsFirstRun = isFirstRun;
            _clientVersion = GetClientVersion();
            _osVersionFamily = GetOsVersionFamily();

            // The loop runs until DisposeAsync cancels _cts, then performs its shutdown drain.
            _senderTask = Task.Run(() => SenderLoopAsync(_cts.Token));

            _logger.LogInformation("TelemetryService initialized: clientId={ClientId}, firstRun={FirstRun}, version={Version}, os={Os}",
                WindowsClientId, IsFirstRun, _clientVersion, _osVersionFamily);
        }

        /// <summary>
        /// Only payloads built after this call carry the new value; events already queued keep the
        /// value read when they were built.
        /// </summary>
        public void SetDriverVersion(string version)
        {
            _driverVersion = version;
        }

        public void TrackEvent(
            string eventName,
            Dictionary<string, string>? props = null,
            long? occurredAt = null)
        {
            if (_disposed) return;

            try
            {
                // CompareExchange with 0 and 0 never changes the counter and serves as an atomic
                // read.
                if (Interlocked.CompareExchange(ref _queueSize, 0, 0) >= MaxQueueSize)
                {
                    _logger.LogDebug("Telemetry queue full, dropping event {Event}", eventName);
                    return;
                }

                // ClientEventId uses the "N" format, 32 hex digits with no hyphens; OccurredAt
                // defaults to the current Unix time in milliseconds.
                var payload = new EventPayload
                {
                    EventName = eventName,
                    ClientEventId = Guid.NewGuid().ToString("N"),
                    OccurredAt = occurredAt ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    WindowsClientId = WindowsClientId,
                    ClientVersion = _clientVersion,
                    DriverVersion = _driverVersion,
                    OsVersionFamily = _osVersionFamily,
                    Props = props
                };

                _queue.Enqueue(payload);
                Interlocked.Increment(ref _queueSize);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to enqueue telemetry event");
            }
        }

        /// <summary>
        /// Returns only after cancellation, once the drain phase has emptied the queue.
        /// </summary>
        private async Task SenderLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Cancellation interrupts this wait and jumps straight to the drain below.
                    await Task.Delay(SenderLoopDelayMs, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                while (_queue.TryDequeue(out var payload))
                {
                    Interlocked.Decrement(ref _queueSize);

                    // False only when ct is cancelled; the event goes back to the tail of the
                    // queue, so the drain phase can still send it, possibly after events queued
                    // later.
                    if (!await SendAsync(payload, ct))
                    {
                        _queue.Enqueue(payload);
                        Interlocked.Increment(ref _queueSize);
                        break;
                    }

                    // Skips the pacing wait after the last event so control returns to the 500 ms
                    // outer wait.
                    if (_queue.IsEmpty) break;
                    try
                    {
                        // With four queued events, the batch spends at least 3 × 250 ms pausing on
                        // top of the send times.
                        await Task.Delay(SendPacingDelayMs, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }

            // Best-effort drain on shutdown, bounded by a wall-clock budget so app
            // exit never blocks. Each leftover event is only attempted while the
            // budget has time left; whatever remains is intentionally dropped —
            // telemetry is best-effort by contract.
            var drainDeadline = DateTime.UtcNow + TimeSpan.FromMilliseconds(DrainBudgetMs);
            // Runs after cancellation with a fresh token per send, since ct is already cancelled.
            while (_queue.TryDequeue(out var payload))
            {
                Interlocked.Decrement(ref _queueSize);

                var remaining = drainDeadline - DateTime.UtcNow;
                // After the budget runs out, the remaining events are still dequeued and counted
                // down but not sent, so the queue empties without further network calls.
                if (remaining <= TimeSpan.Zero)
                {
                    _logger.LogDebug("Telemetry drain budget exhausted, dropping {Event}", payload.EventName);
                    continue;
                }

                // The token fires when the remaining budget elapses; with 1.2 s left, a send is
                // cancelled after 1.2 s although the HttpClient would allow 3 s.
                using var sendCts = new CancellationTokenSource(remaining);
                if (!await SendAsync(payload, sendCts.Token))
                {
                    _logger.LogDebug("Telemetry drain budget exhausted mid-send, dropping {Event}", payload.EventName);
                }
            }
        }

        /// <returns>true = delivered or permanently dropped (do not retry);
        /// false = cancelled by the caller's token (caller may re-queue).</returns>
        private async Task<bool> SendAsync(EventPayload payload, CancellationToken cancellationToken = default)
        {
            // Serialization errors, network errors and HttpClient timeouts all land in the general
            // catch and return true, so such an event is never retried.
            try
            {
                var json = JsonSerializer.Serialize(payload, EventPayloadContext.Default.EventPayload);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                // A non-success status code does not throw; it is only logged, and the event
                // counts as handled.
                using var response = await _httpClient.PostAsync(DefaultEndpoint, content, cancellationToken);

                _logger.LogDebug("Telemetry {Event} sent, status={Status}", payload.EventName, (int)response.StatusCode);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to send telemetry event {Event}", payload.EventName);
            }

            return true;
        }

        /// <summary>
        /// A missing file or one whose trimmed text is not a GUID leads to a new GUID being written
        /// and a first-run result; a readable GUID returns with first-run false.
        /// </summary>
        private (string clientId, bool isFirstRun) LoadOrCreateClientId()
        {
            try
            {
                if (File.Exists(ClientIdPath))
                {
                    var existing = File.ReadAllText(ClientIdPath).Trim();
                    // The trimmed text is returned exactly as stored, so any format that
                    // Guid.TryParse accepts is kept unchanged.
                    if (Guid.TryParse(existing, out _))
                    {
                        return (existing, false);
                    }
                    _logger.LogWarning("Invalid client_id file content, regenerating");
                }

                Directory.CreateDirectory(ClientIdDir);
                // Default "D" format, with hyphens, unlike the hyphen-free ClientEventId.
                var newId = Guid.NewGuid().ToString();
                File.WriteAllText(ClientIdPath, newId);
                return (newId, true);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not load or create windows_client_id");
                return (null!, false);
            }
        }

        /// <summary>
        /// Prefers the entry assembly version; falls back to the main module's file version, then
        /// to "unknown" when both are missing or any step throws.
        /// </summary>
        private static string GetClientVersion()
        {
            try
            {
                var entryVersion = Assembly.GetEntryAssembly()?.GetName().Version;
                if (entryVersion is not null && entryVersion != new Version(0, 0, 0, 0))
                {
                    return entryVersion.ToString();
                }

                var exePath = Process.GetCurrentProcess().MainModule?.FileName;
                if (exePath != null && File.Exists(exePath))
                {
                    var info = FileVersionInfo.GetVersionInfo(exePath);
                    if (!string.IsNullOrEmpty(info.FileVersion))
                    {
                        return info.FileVersion;
                    }
                }
            }
            catch
            {
                // Ignore
            }

            return "unknown";
        }

        private static string GetOsVersionFamily()
        {
            try
            {
                var version = Environment.OSVersion.Version;
                // Build 22631 gives "Windows 11 22631"; build 19045 gives "Windows 10 19045".
                var family = version.Build >= 22000 ? "Windows 11" : "Windows 10";
                return $"{family} {version.Build}";
            }
            catch
            {
                return "Windows";
            }
        }

        public async ValueTask DisposeAsync()
        {
            // A repeated call returns at once without cancelling or disposing again.
            if (_disposed) return;
            _disposed = true;
            // Cancelling ends the sender's delay or pacing wait and moves it into the drain phase.
            _cts.Cancel();
            try
            {
                // If the sender has not finished within 8 s, WaitAsync throws a TimeoutException,
                // which the catch below swallows.
                await _senderTask.WaitAsync(TimeSpan.FromMilliseconds(DisposeWaitMs));
            }
            catch
            {
                // Best-effort: a drain loop stuck past the budget is abandoned.
            }
            // These are disposed only after the wait, so during a normal drain the pending sends
            // still have a live client.
            _cts.Dispose();
            _httpClient.Dispose();
        }
    }
}
