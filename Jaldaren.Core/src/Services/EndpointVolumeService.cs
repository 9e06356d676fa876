using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Jaldaren.Core.Audio;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jaldaren.Core.Services;

/// <summary>
/// Talks to Windows audio endpoint volume over a <b>dedicated worker
/// thread</b> with a hard request timeout. COM operations that can
/// stall - audio engine restarts while apps switch sharing modes, and
/// an invalidated device from a driver stop/start cycle - would
/// otherwise run on the caller's thread, so a wedged call could freeze
/// the <em>app</em>. Every call posts to <see cref="_work"/> and waits
/// at most <see cref="Tuning.CallTimeout"/> for the completion: on
/// timeout the method returns its safe fallback (<see langword="false"/>
/// for writes, <see langword="null"/> for reads - "no data", never a
/// fabricated value) and the work item is <b>abandoned</b>, so the
/// worker skips it without running.
///
/// The worker also owns initial attach, every failure path, and COM
/// object release. A call stuck inside an audio transition leaves
/// volume sync degraded until the underlying Windows call returns, but
/// it cannot block Stop/Dispose, and Start waits only for a bounded
/// time.
///
/// Retry state (last resolve attempt, cached percent) is owned by the
/// worker.
/// </summary>
public sealed class EndpointVolumeService : IEndpointVolume, IHostedService, IDisposable
{
    // ---- Configuration ----------------------------------------------------

    /// <summary>
    /// Client event-context GUID attached to our <em>own</em> volume
    /// writes so <c>MMDeviceEndpointVolume::OnNotify</c> echoes can be
    /// relayed without feedback loops (standard client technique).
    /// </summary>
    internal static readonly Guid EventContext = new("7B6F1C0E-2D34-4F8A-9E5B-3C1A6D8F2B47");

    private static readonly TimeSpan ResolveRetryInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan InitializationTimeout = TimeSpan.FromSeconds(5);

    private const string AdapterInstancePrefix = "root#jaldarenv2#";
    private const int MaxPendingWork = 8;

    /// <summary>
    /// Timing knobs; tests pass compressed cadences so behaviour is
    /// provable without touching real Windows audio.
    /// </summary>
    internal sealed record Tuning(
        TimeSpan CacheFreshness,
        TimeSpan CallTimeout,
        TimeSpan ShutdownTimeout)
    {
        public static readonly Tuning Default = new(
            CacheFreshness: TimeSpan.FromSeconds(2),
            CallTimeout: TimeSpan.FromMilliseconds(250),
            ShutdownTimeout: TimeSpan.FromMilliseconds(500));
    }

    private readonly ILogger<EndpointVolumeService> _logger;
    private readonly Func<IAudioEndpointVolume?> _locate;
    private readonly Tuning _tuning;

    private readonly BlockingCollection<WorkItem> _work =
        new(new ConcurrentQueue<WorkItem>(), MaxPendingWork);

    private readonly object _workerGate = new();
    private volatile Thread? _worker;
    private volatile bool _disposed;
    private DateTime _lastResolveAttempt = DateTime.MinValue;
    private IAudioEndpointVolume? _endpoint;
    private VolumeChangeCallback? _callback;
    private volatile int _percent = -1;
    private long _percentReadAtTicks;

    /// <summary>
    /// <c>GetVolumeRange</c>'s maximum in dB; <c>NaN</c> until read.
    /// </summary>
    private volatile float _maxRangeDb = float.NaN;

    /// <summary>
    /// Production constructor: locate the Jaldaren capture endpoint
    /// by walking active capture endpoints with the adapter predicate.
    /// </summary>
    public EndpointVolumeService(ILogger<EndpointVolumeService> logger)
        : this(logger, null, null)
    {
    }

    /// <summary>Seam constructor for hardware-free tests.</summary>
    internal EndpointVolumeService(
        ILogger<EndpointVolumeService> logger,
        Func<IAudioEndpointVolume?>? locate,
        Tuning? tuning = null)
    {
        _logger = logger;
        _locate = locate ?? LocateEndpointVolume;
        _tuning = tuning ?? Tuning.Default;
    }

    // ---- Lifecycle --------------------------------------------------------

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var initialization = Post(Initialize);
        if (initialization == null)
        {
            _logger.LogWarning("Could not queue endpoint volume initialization");
            return;
        }

        var task = initialization.Completion.Task;
        if (await Task.WhenAny(task, Task.Delay(InitializationTimeout, cancellationToken)).ConfigureAwait(false) != task)
        {
            _logger.LogWarning(
                "Endpoint volume initialization still running after {Seconds}s - continuing startup",
                InitializationTimeout.TotalSeconds);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    // ---- IEndpointVolume --------------------------------------------------

    public bool TrySetVolume(float scalar)
    {
        var applied = false;
        // The flag is read only when Run returns true, meaning the worker finished the item; after
        // a timeout the worker may still write it, but the result is already discarded.
        return Run(() => applied = SetVolume(scalar)) && applied;
    }

    public byte? TryGetVolumePercent()
    {
        byte? percent = null;
        // A timed-out read yields null even if the worker later fills percent, so callers never
        // see a value from a request they abandoned.
        return Run(() => percent = ReadVolume()) ? percent : null;
    }

    public bool? TryGetMuted()
    {
        bool? muted = null;
        return Run(() => muted = ReadMuted()) ? muted : null;
    }

    public bool? TryGetIsDefaultCaptureEndpoint()
    {
        bool? isDefault = null;
        return Run(() => isDefault = ReadIsDefaultCaptureEndpoint()) ? isDefault : null;
    }

    /// <inheritdoc />
    public bool? CannotBoost =>
        float.IsNaN(_maxRangeDb) ? null : _maxRangeDb <= BoostToleranceDb;

    /// <summary>
    /// 0.05 dB - the tolerance below which an endpoint is considered
    /// unable to boost. Covers float round-trip noise (100% → scalar →
    /// dB can land on 0.0000x) while keeping sub-audible boost out.
    /// </summary>
    private const float BoostToleranceDb = 0.05f;

    /// <summary>
    /// Runs <paramref name="work"/> on the endpoint worker thread with
    /// a hard timeout. On timeout the work item is abandoned so the
    /// worker skips it without running; <see langword="false"/> means
    /// "do nothing / report nothing".
    /// </summary>
    private bool Run(Action work)
    {
        var item = Post(work);
        if (item == null)
        {
            return false;
        }

        // Blocks the calling thread for at most CallTimeout (250 ms by default); the worker runs
        // items one at a time, so a stalled item delays every later request too.
        if (item.Completion.Task.Wait(_tuning.CallTimeout))
        {
            return true;
        }

        // Abandon succeeds only while the item is still Queued; if the worker already started it,
        // the work runs to completion and its result is dropped.
        if (item.TryAbandon())
        {
            _logger.LogDebug("Endpoint volume request expired before the worker reached it");
        }

        return false;
    }

    private WorkItem? Post(Action work)
    {
        if (_disposed)
        {
            return null;
        }

        EnsureWorker();
        var item = new WorkItem(work);
        try
        {
            // The queue holds at most MaxPendingWork (8) items, and TryAdd with no timeout fails
            // at once when full, so a stalled worker sheds requests instead of piling them up.
            if (!_work.TryAdd(item))
            {
                _logger.LogDebug("Endpoint volume worker backed up - request dropped");
                return null;
            }
        }
        catch (InvalidOperationException)
        {
            // CompleteAdding in Dispose makes TryAdd throw InvalidOperationException, which is why
            // the _disposed check above is not enough on its own.
            return null; // disposed between the guard and the add
        }

        return item;
    }

    private void EnsureWorker()
    {
        if (_worker != null)
        {
            return;
        }

        lock (_workerGate)
        {
            // Rechecked under the lock so two concurrent posts start only one worker, and no
            // worker starts after Dispose.
            if (_worker != null || _disposed)
            {
                return;
            }

            var thread = new Thread(WorkerLoop)
            {
                Name = "Jaldaren-EndpointVolume",
                IsBackground = true,
                Priority = ThreadPriority.Normal,
            };
            thread.Start();
            // Published after Start so a thread seen through _worker is always running; Dispose
            // joins whatever this field holds.
            _worker = thread;
        }
    }

    /// <summary>
    /// Single consumer: all endpoint state - including COM
    /// initialization in <see cref="LocateEndpointVolume"/> - lives on
    /// this thread for the process lifetime. A non-gating thread join
    /// at shutdown intentionally leaves COM teardown to process exit if
    /// a Windows call is still stuck.
    /// </summary>
    private void WorkerLoop()
    {
        try
        {
            foreach (var item in _work.GetConsumingEnumerable())
            {
                // The CompareExchange in TryStart races with TryAbandon; exactly one wins, so an
                // abandoned item never runs and a started item is never reported as expired.
                if (!item.TryStart())
                {
                    continue; // caller already gave up
                }

                try
                {
                    item.Work();
                }
                catch (Exception error)
                {
                    _logger.LogWarning(error, "Endpoint volume work item failed");
                }
                finally
                {
                    // Completion is always signalled, even when the work threw, so a waiting
                    // caller sees success and reads the fallback value the work left unset.
                    item.Completion.TrySetResult();
                }
            }
        }
        finally
        {
            // Owns endpoint lifetime even if Stop misses its worker-join
            // cap while this thread was inside a long Windows call.
            ReleaseEndpoint();
        }
    }

    // ---- Worker-thread work items -----------------------------------------

    private void Initialize()
    {
        EnsureEndpoint();
    }

    private bool SetVolume(float scalar)
    {
        var endpoint = EnsureEndpoint();
        if (endpoint == null)
        {
            return false;
        }

        // Out-of-range input is clamped rather than rejected; for example, 1.4 is written as 1.0
        // and -0.2 as 0.0.
        var clamped = Math.Clamp(scalar, 0.0f, 1.0f);
        try
        {
            var context = EventContext;
            var hr = endpoint.SetMasterVolumeLevelScalar(clamped, ref context);
            if (hr != 0)
            {
                _logger.LogWarning("Setting the endpoint volume failed (0x{Hr:X8})", hr);
                // A failed HRESULT drops the endpoint so the next call re-locates it after the
                // retry interval instead of reusing a possibly invalidated object.
                ReleaseEndpoint();
                return false;
            }

            // Boost clamp: some capture endpoints expose a boost range.
            // SetMasterVolumeLevelScalar(1.0f) writes whatever dB maps
            // to 1.0 - possibly well above 0 dB on boost-capable
            // endpoints. Read back the actual dB and clamp to 0 dB
            // (digital unity) when the endpoint boosted.
            if (!ClampBoostToUnity(endpoint))
            {
                // Clamp write or read failed - endpoint state is
                // ambiguous, detach and let the next call re-try
                // cleanly. Returning false keeps the UI honest.
                ReleaseEndpoint();
                return false;
            }

            // The cache takes the read-back level because the boost clamp may have moved it below
            // the requested scalar; the requested value is used only if the read-back fails.
            if (endpoint.GetMasterVolumeLevelScalar(out var actual) == 0)
            {
                CachePercent(actual);
            }
            else
            {
                CachePercent(clamped);
            }
        }
        catch (Exception error)
        {
            _logger.LogWarning(error, "Setting the endpoint volume threw - detaching");
            ReleaseEndpoint();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Boost clamp implementation. Reads the endpoint's current dB,
    /// compares against the unity floor (0 dB), and writes 0 dB back
    /// when the endpoint is boosting. Uses <see cref="EventContext"/>
    /// so the echo is recognized by our own OnNotify handler. Returns
    /// <see langword="false"/> when the level could not be read or a
    /// boost write was needed but failed - the caller must treat the
    /// volume as not applied.
    /// </summary>
    private bool ClampBoostToUnity(IAudioEndpointVolume endpoint)
    {
        var hr = endpoint.GetMasterVolumeLevel(out var level);
        if (hr != 0)
        {
            _logger.LogWarning("Could not verify the endpoint level - treating as failed");
            return false;
        }

        // At or below 0.05 dB counts as unity, so float noise such as +0.00002 dB does not cause a
        // needless write.
        if (level <= BoostToleranceDb)
        {
            return true;
        }

        var context = EventContext;
        // 0.0f is a dB value here (SetMasterVolumeLevel, not the scalar variant), which means
        // unity gain and not silence.
        var clampHr = endpoint.SetMasterVolumeLevel(0.0f, ref context);
        if (clampHr != 0)
        {
            _logger.LogWarning(
                "Input volume is boosted (+{Db:F1} dB) and the clamp write failed",
                level);
            return false;
        }

        _logger.LogInformation(
            "Input volume was boosted (+{Db:F1} dB) - clamped to 0 dB",
            level);
        return true;
    }

    private byte? ReadVolume()
    {
        var endpoint = EnsureEndpoint();
        if (endpoint == null)
        {
            return null;
        }

        // The cache is fresh for CacheFreshness (2 s by default), so reads within that window skip
        // the COM call. Ticks start at 0 (year 1), so the first read always goes to the endpoint.
        if (DateTime.UtcNow - new DateTime(Interlocked.Read(ref _percentReadAtTicks)) > _tuning.CacheFreshness)
        {
            try
            {
                if (endpoint.GetMasterVolumeLevelScalar(out var scalar) != 0)
                {
                    _logger.LogDebug("Endpoint volume read failed - detaching and retrying later");
                    ReleaseEndpoint();
                    return null;
                }

                CachePercent(scalar);
            }
            catch (Exception error)
            {
                _logger.LogWarning(error, "Reading the endpoint volume threw - detaching");
                ReleaseEndpoint();
                return null;
            }
        }

        var percent = _percent;
        // -1 marks "no reading" after a release, and ToPercent keeps real values in 0..100, so the
        // byte cast never wraps.
        return percent >= 0 ? (byte)percent : null;
    }

    private bool? ReadMuted()
    {
        var endpoint = EnsureEndpoint();
        if (endpoint == null)
        {
            return null;
        }

        try
        {
            if (endpoint.GetMute(out var muted) != 0)
            {
                // A failed mute read returns "unknown" but keeps the endpoint attached, unlike a
                // failed volume read.
                return null;
            }

            return muted;
        }
        catch (Exception error)
        {
            _logger.LogWarning(error, "Reading the endpoint mute state threw - detaching");
            ReleaseEndpoint();
            return null;
        }
    }

    /// <summary>
    /// Uses a new enumerator on every call and never touches the cached endpoint, so it works even
    /// while no endpoint is attached.
    /// </summary>
    private bool? ReadIsDefaultCaptureEndpoint()
    {
        var enumeratorType =
            Type.GetTypeFromCLSID(AudioEndpointInterop.MMDeviceEnumeratorClsid);
        if (enumeratorType == null
            || Activator.CreateInstance(enumeratorType) is not IMMDeviceEnumerator enumerator)
        {
            return null;
        }

        try
        {
            // The Console role is the only default checked; the other roles may name a different
            // default device.
            if (enumerator.GetDefaultAudioEndpoint(
                    EDataFlow.Capture,
                    (uint)ERole.Console,
                    out var defaultDevice) != 0)
            {
                return null; // no capture endpoint at all - unknown
            }

            try
            {
                return IsJaldarenAdapter(defaultDevice);
            }
            finally
            {
                Release(defaultDevice);
            }
        }
        catch (Exception error)
        {
            _logger.LogDebug(error, "Default capture endpoint check failed");
            return null;
        }
        finally
        {
            Release(enumerator);
        }
    }

    // ---- Endpoint lifecycle -----------------------------------------------

    private IAudioEndpointVolume? EnsureEndpoint()
    {
        if (_disposed)
        {
            return null;
        }

        if (_endpoint != null)
        {
            return _endpoint;
        }

        // Retry pacing caps what a permanently-absent endpoint (no
        // device attached yet) can cost this worker.
        var now = DateTime.UtcNow;
        // Starting from DateTime.MinValue makes the first attempt always proceed; after that, one
        // attempt every 5 s at most.
        if (now - _lastResolveAttempt < ResolveRetryInterval)
        {
            return null;
        }

        // Stamped before locating so failing attempts, including ones that throw, are paced as
        // well.
        _lastResolveAttempt = now;
        IAudioEndpointVolume? discovered = null;
        VolumeChangeCallback? callback = null;
        var registered = false;
        try
        {
            discovered = _locate();
            if (discovered == null)
            {
                return null;
            }

            // Register the OnNotify sink BEFORE the first read so any
            // change landing between locate and read is not missed.
            callback = new VolumeChangeCallback(this);
            var hr = discovered.RegisterControlChangeNotify(callback);
            if (hr != 0)
            {
                _logger.LogWarning(
                    "Endpoint volume notifications unavailable (0x{Hr:X8}) - retrying later", hr);
                return null;
            }

            registered = true;
            hr = discovered.GetMasterVolumeLevelScalar(out var initial);
            if (hr != 0)
            {
                _logger.LogWarning(
                    "Endpoint volume unreadable (0x{Hr:X8}) - retrying later", hr);
                return null;
            }

            // Clamp before the endpoint becomes visible to callers so
            // they never see the pre-clamp reading.
            if (!ClampBoostToUnity(discovered))
            {
                // Returning here leaves _endpoint null, so the finally block below unregisters the
                // callback and releases the object.
                return null;
            }

            if (discovered.GetMasterVolumeLevelScalar(out var clamped) == 0)
            {
                initial = clamped;
            }

            // Checked immediately before publishing; after Dispose, the worker's final
            // ReleaseEndpoint would otherwise run before or race with this publication.
            if (_disposed)
            {
                return null; // Dispose ran while we were initializing
            }

            _callback = callback;
            _endpoint = discovered;
            // Runs after publication, so until it succeeds CannotBoost stays null, meaning
            // "unknown", not "can boost".
            if (discovered.GetVolumeRange(out _, out var maxDb, out _) == 0)
            {
                _maxRangeDb = maxDb;
                _logger.LogInformation(
                    "Endpoint volume range tops out at {MaxDb:F1} dB", maxDb);
            }

            CachePercent(initial);
            _logger.LogInformation(
                "Jaldaren capture endpoint volume attached at {Percent}%", _percent);
            return _endpoint;
        }
        catch (Exception error)
        {
            _logger.LogWarning(error, "Could not attach to the Jaldaren capture endpoint volume");
            // Clear any partially-published endpoint/callback so the
            // cleanup below releases it and the next EnsureEndpoint()
            // call won't try to use a state we no longer own.
            _callback = null;
            _endpoint = null;
            return null;
        }
        finally
        {
            // Release whatever was not published: an endpoint abandoned
            // on a failure path, or one whose publication threw.
            if (discovered != null && _endpoint == null)
            {
                // Unregister only when registration actually succeeded, so a failed
                // RegisterControlChangeNotify is never paired with an unregister.
                if (registered && callback != null)
                {
                    try
                    {
                        discovered.UnregisterControlChangeNotify(callback);
                    }
                    catch (Exception unregisterError)
                    {
                        _logger.LogDebug(
                            unregisterError,
                            "Unregistering the abandoned endpoint callback failed");
                    }
                }

                Release(discovered);
            }
        }
    }

    /// <summary>
    /// Finds the endpoint Windows exposes for the installed device.
    /// Other capture endpoints must never affect microphone sliders or
    /// state. Requires MMDevice enumeration, topology connector
    /// traversal, and endpoint-volume activation to succeed on the
    /// endpoint being inspected.
    /// <para/>
    /// Returns null both for "nothing found" AND when an audio call
    /// fails mid-walk; <see cref="EnsureEndpoint"/> retries after the
    /// resolve interval, so volume sync re-arms once the device
    /// re-attaches.
    /// </summary>
    private IAudioEndpointVolume? LocateEndpointVolume()
    {
        var enumeratorType = Type.GetTypeFromCLSID(AudioEndpointInterop.MMDeviceEnumeratorClsid);
        if (enumeratorType == null
            || Activator.CreateInstance(enumeratorType) is not IMMDeviceEnumerator enumerator)
        {
            _logger.LogWarning("MMDeviceEnumerator unavailable - input volume control is disabled");
            return null;
        }

        IMMDeviceCollection? collection = null;
        try
        {
            var hr = enumerator.EnumAudioEndpoints(
                EDataFlow.Capture, AudioEndpointInterop.DEVICE_STATE_ACTIVE, out collection);
            // Short-circuit matters: collection is read only when EnumAudioEndpoints returned
            // S_OK.
            if (hr != 0 || collection.GetCount(out var count) != 0)
            {
                return null;
            }

            for (uint i = 0; i < count; i++)
            {
                if (collection.Item(i, out var device) != 0)
                {
                    continue;
                }

                try
                {
                    // Non-matching devices are skipped; once the first matching endpoint is found,
                    // the walk stops whether or not activation succeeds.
                    if (!IsJaldarenAdapter(device))
                    {
                        continue;
                    }

                    var volumeGuid = typeof(IAudioEndpointVolume).GUID;
                    hr = device.Activate(
                        ref volumeGuid,
                        AudioEndpointInterop.CLSCTX_ALL,
                        IntPtr.Zero,
                        out var activated);
                    if (hr != 0)
                    {
                        // Activation failure on the matching device ends the search rather than
                        // trying later endpoints; EnsureEndpoint retries after the interval.
                        return null;
                    }

                    if (activated is IAudioEndpointVolume volume)
                    {
                        return volume;
                    }

                    Release(activated);
                    return null;
                }
                finally
                {
                    // The device is released on every path, including the return of the activated
                    // volume, which is a separate COM object.
                    Release(device);
                }
            }

            _logger.LogInformation(
                "No Jaldaren capture endpoint among {Count} active capture endpoints", count);
            return null;
        }
        finally
        {
            Release(collection);
            Release(enumerator);
        }
    }

    /// <summary>
    /// Returns <see langword="true"/> only when the endpoint's first
    /// topology connector is connected to a device whose ID names the
    /// installed adapter instance (see <see cref="AdapterInstancePrefix"/>).
    /// </summary>
    private static bool IsJaldarenAdapter(IMMDevice device)
    {
        var topologyGuid = typeof(IDeviceTopology).GUID;
        if (device.Activate(
                ref topologyGuid,
                AudioEndpointInterop.CLSCTX_ALL,
                IntPtr.Zero,
                out var topologyObject) != 0)
        {
            // Activation failure is no evidence of this adapter - treat
            // the endpoint as foreign.
            return false;
        }

        if (topologyObject is not IDeviceTopology topology)
        {
            Release(topologyObject);
            return false;
        }

        IConnector? connector = null;
        try
        {
            // Only connector 0 is inspected; an endpoint whose adapter link is on another
            // connector is treated as foreign.
            return topology.GetConnector(0, out connector) == 0
                   && connector.GetDeviceIdConnectedTo(out var adapterId) == 0
                   && IsJaldarenAdapterId(adapterId);
        }
        finally
        {
            Release(connector);
            Release(topology);
        }
    }

    internal static bool IsJaldarenAdapterId(string adapterId)
    {
        var instanceStart = adapterId.IndexOf(
            AdapterInstancePrefix,
            StringComparison.OrdinalIgnoreCase);

        // Requiring the prefix to start right after a path separator
        // ("<parent>\root#jaldarenv2#<instance>") keeps a device whose
        // ID merely contains the prefix inside a longer segment from
        // being mistaken for this adapter.
        return instanceStart > 0 && adapterId[instanceStart - 1] == '\\';
    }

    // ---- Callback plumbing ------------------------------------------------

    private void CachePercent(float level)
    {
        _percent = ToPercent(level);
        // Percent is stored before the timestamp, so a reader that sees a fresh timestamp also
        // finds an updated percent.
        Interlocked.Exchange(ref _percentReadAtTicks, DateTime.UtcNow.Ticks);
    }

    /// <summary>
    /// Invoked from the endpoint's notification callback when the
    /// volume changed. <em>Our</em> slider writes travel here too
    /// (Windows echoes them back with our event context), which is how
    /// the cache resynchronizes when someone else changes the level.
    /// </summary>
    internal void HandleVolumeNotification(Guid eventContext, float masterVolume)
    {
        // Runs on the Windows notification thread, not the worker; only the volatile percent and
        // the interlocked timestamp are touched here.
        CachePercent(masterVolume);
        if (eventContext != EventContext)
        {
            _logger.LogDebug("Input volume changed externally to {Percent}%", _percent);
        }
    }

    internal int CachedPercent => _percent;

    /// <summary>
    /// Drops the attached endpoint and its callback. Called only from
    /// the worker thread. The next call after the retry interval will
    /// re-locate, so a transient driver stop/start cycle recovers on
    /// its own.
    /// </summary>
    private void ReleaseEndpoint()
    {
        var endpoint = _endpoint;
        if (endpoint == null)
        {
            return;
        }

        var callback = _callback;
        _callback = null;
        _endpoint = null;
        // Cached percent and range are reset with the endpoint so readers get null, not stale
        // values from a detached device.
        _percent = -1;
        _maxRangeDb = float.NaN;

        try
        {
            if (callback != null)
            {
                endpoint.UnregisterControlChangeNotify(callback);
            }
        }
        catch (Exception error)
        {
            _logger.LogDebug(error, "Unregistering the endpoint volume callback failed");
        }
        finally
        {
            Release(endpoint);
        }
    }

    private static void Release(object? comObject)
    {
        if (comObject != null && Marshal.IsComObject(comObject))
        {
            Marshal.ReleaseComObject(comObject);
        }
    }

    /// <summary>
    /// Rounds to the nearest whole number; for example, 0.504 gives 50 and 0.505 gives 51 after
    /// float scaling.
    /// </summary>
    private static int ToPercent(float scalar) =>
        (int)Math.Round(Math.Clamp(scalar, 0.0f, 1.0f) * 100.0f);

    // ---- Shutdown ---------------------------------------------------------

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before CompleteAdding so Post and EnsureEndpoint stop accepting or publishing new
        // work.
        _disposed = true;
        try
        {
            // CompleteAdding lets the worker drain queued items and leave its loop, which runs
            // ReleaseEndpoint on the worker thread.
            _work.CompleteAdding();
        }
        catch (ObjectDisposedException)
        {
        }

        // Release happens from the worker's finally block when it
        // drains. If a call is wedged inside a Windows audio
        // transition and this bounded wait misses, leave COM teardown
        // to process exit rather than blocking the caller.
        if (_worker?.Join(_tuning.ShutdownTimeout) == false)
        {
            _logger.LogDebug(
                "Endpoint volume busy at shutdown - release left to process exit");
        }
    }

    private sealed class WorkItem
    {
        private const int Queued = 0;
        private const int Started = 1;
        private const int Abandoned = 2;

        /// <summary>
        /// Queued(0) moves to Started or to Abandoned exactly once; no transition leaves either end
        /// state.
        /// </summary>
        private int _state;

        public WorkItem(Action work) => Work = work;

        public Action Work { get; }

        public TaskCompletionSource Completion { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);

        public bool TryStart() =>
            Interlocked.CompareExchange(ref _state, Started, Queued) == Queued;

        public bool TryAbandon() =>
            Interlocked.CompareExchange(ref _state, Abandoned, Queued) == Queued;
    }

    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    private sealed class VolumeChangeCallback : IAudioEndpointVolumeCallback
    {
        private readonly EndpointVolumeService _owner;

        public VolumeChangeCallback(EndpointVolumeService owner) => _owner = owner;

        public int OnNotify(nint notificationData)
        {
            // A null pointer is acknowledged with S_OK and ignored rather than dereferenced.
            if (notificationData == IntPtr.Zero)
            {
                return 0;
            }

            var data = Marshal.PtrToStructure<AudioVolumeNotificationData>(notificationData);
            _owner.HandleVolumeNotification(data.EventContext, data.MasterVolume);
            return 0;
        }
    }
}
