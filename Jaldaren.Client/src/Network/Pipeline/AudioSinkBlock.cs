using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using JaldaRen.Client.Platform;
using JaldaRen.Core.Audio;
using Jaldaren.Core.Models;
using Jaldaren.Core.Services;
using Jaldaren.Core.Telemetry;
using Microsoft.Extensions.Logging;

#pragma warning disable CA1416 // Platform compatibility

namespace Jaldaren.Client.Network.Pipeline;

/// <summary>
/// Pipeline block that accepts decoded audio from the channel and writes it to the driver.
/// This is the final stage in the receive pipeline.
/// </summary>
public sealed class AudioSinkBlock : IPipelineBlock
{
    private readonly ChannelReader<AudioFrame> _reader;
    private readonly IDriverService _driverService;
    private readonly IDriverManager _driverManager;
    private readonly IBroadcastService _broadcastService;
    private readonly PipelineDiagnostics? _diagnostics;
    private readonly ILogger<AudioSinkBlock> _logger;

    private volatile ConnectionInfo? _currentConnection;
    private long _totalPacketsReceived;
    private long _totalPacketsMissed;
    private long _missedSinceLastFeedback;
    private int _lastMilliMod;
    private long _totalBytesReceived;
    private long _totalBytesSentToDriver;
    private long _totalWriteAttempts;
    private long _totalWriteFailures;
    private long _totalStaleFramesDropped;
    private long _totalStallFramesDropped;
    private readonly Channel<byte> _feedbackSignals = Channel.CreateBounded<byte>(new BoundedChannelOptions(1)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        AllowSynchronousContinuations = true,
    });
    private long _totalShedBytesDropped;
    private long _totalShedEvents;
    private DateTime _lastDebugLog = DateTime.UtcNow;

    // --- Per-stream accounting (summary event payload) ---
    private string _streamThrottleState = "unknown";
    private readonly DriverStreamDiagnostics _driverDiag = new();
    private bool _streamOpen;
    private long _streamStartTick;
    private long _streamLastPacketTick;
    private long _streamPackets;
    private long _streamMissed;
    private long _streamBytes;
    private long _streamWriteFailures;
    private long _streamStaleDropped;
    private long _streamStallDropped;
    private long _streamShedBytes;
    private long _streamShedEvents;
    private double _streamCatchUpMs;

    // --- Feed governor state (consumer-stall handling) ---
    private const long ConsumerStallDetectMs = 200;
    private const long StallLogIntervalMs = 5000;
    private bool _consumerStalled;
    private bool _ringPosTracked;
    private uint _lastRingReadPos;
    private long _lastRingReadPosTick;
    private long _lastStallLogTick;
    private long _lastNoDriverLogTick;

    // --- Main-loop timing ---
    private const int IdleCheckMs = 500;

    // --- Feedback worker ---
    private Thread? _feedbackThread;
    private const int FeedbackJoinTimeoutMs = 3000;

    // --- Scheduling policy supervision ---
    private const long PolicyCheckIntervalMs = 5000;
    private long _lastPolicyCheckTick;

    // --- Driver diagnostics polling ---
    private const long DiagPollIntervalMs = 1000;
    private long _lastDiagPollTick;

    // --- Audio event + fade state ---
    private const long AudioEventIntervalMs = 100;
    private long _lastAudioEventTick;
    private readonly object _fadeInLock = new();
    private bool _needsFadeIn;

    /// <summary>
    /// Number of audio frames to apply fade-in over. At 48kHz, 96 frames = 2ms
    /// This smooths transitions from silence without causing noticeable latency.
    /// </summary>
    private const int FadeInFrames = 96;

    /// <summary>
    /// Bytes per audio frame (2 channels × 4 bytes per float).
    /// </summary>
    private const int BytesPerFrame = 8;

    /// <summary>
    /// Fade-in size in bytes (96 frames × 8 bytes).
    /// </summary>
    private const int FadeInBytes = FadeInFrames * BytesPerFrame;

    // --- Jitter queue ---
    // Arrivals wait in _queue and enter the ring only when the ring occupancy
    // falls below _ringFeedMs, so the sink never writes far ahead of the consumer.
    private readonly Queue<AudioFrame> _queue = new();
    private int _headOffsetBytes;
    private long _queuedBytes;
    /// <summary>
    /// Tick (Environment.TickCount64) until which queued audio must be held rather than fed,
    /// after a delivery outage where the ring may have drained.
    /// </summary>
    private long _feedHoldUntilTick;

    private double QueuedMs => _queuedBytes / (48000.0 * BytesPerFrame / 1000.0);

    // --- Dynamic ring feeding ---
    // _ringFeedMs is the target ring depth the sink maintains: the USB floor for
    // USB streams, RingFeedMs otherwise.
    private const double RingFeedMs = 60.0;
    private const double UsbRingFeedMs = 20.0;
    private double _ringFeedMs = RingFeedMs;
    private bool _usbStream;

    // --- Main-loop pacing ---
    private const int ControlFrameMs = 20;
    private const int PumpIdleMs = 5;
    private const int ChunkSizeMs = 5;
    /// <summary>One driver chunk: 5ms at 48kHz stereo float.</summary>
    private const int ChunkBytes = 1920;
    private const int MaxAcceptsPerIteration = 4;
    private const double QueueHardCapMs = 1500.0;

    // --- Delivery outage handling ---
    private const double OutageSlackMs = 10.0;
    private const double RebufferMinMs = 20.0;
    private const double RebufferMaxMs = 120.0;
    private const double OutageIgnoreAboveMs = 2000.0;
    private const double StreamStartPrimeMs = 40.0;

    // --- Ring-occupancy control ---
    // Each control frame's total buffered audio feeds the occupancy controller, which
    // steers the resample ratio. A Drain decision arms a catch-up budget consumed at
    // CatchUpSpeed; any other non-hold decision sheds a runaway backlog.
    private readonly RingOccupancyController _controller = new();
    private readonly AsynchronousResampler _resampler;
    private readonly SonicStream _sonic = new(48000, 2);

    /// <summary>
    /// Consumption speed for buffered catch-up audio.
    /// </summary>
    private const float CatchUpSpeed = 1.15f;

    /// <summary>
    /// Remaining buffered audio (bytes at 48k 2ch) that must still be consumed
    /// at CatchUpSpeed before the sink returns to 1.0x.
    /// </summary>
    private long _catchUpBudgetBytes;

    // Total catch-up drained this session (diagnostics only).
    private double _totalCatchUpDrainedMs;

    // Occupancy sampler: mean of each window's total buffered audio, logged with the
    // controller's ratios. Instrumentation, not control input.
    private double _windowOccupancySum;
    private long _windowOccupancyCount;
    private double _windowMinRatio = 1.0;
    private double _windowMaxRatio = 1.0;

    public AudioSinkBlock(
        ChannelReader<AudioFrame> reader,
        IDriverService driverService,
        IDriverManager driverManager,
        IBroadcastService broadcastService,
        ILogger<AudioSinkBlock> logger,
        PipelineDiagnostics? diagnostics = null)
    {
        _reader = reader;
        _driverService = driverService;
        _driverManager = driverManager;
        _broadcastService = broadcastService;
        _logger = logger;
        _diagnostics = diagnostics;

        _resampler = new AsynchronousResampler(48000, 2);
    }

    /// <summary>
    /// Event raised when audio data is received and written to driver.
    /// </summary>
    public event EventHandler<AudioDataReceivedEventArgs>? AudioDataReceived;

    /// <summary>
    /// Event raised when connection info is updated.
    /// </summary>
    public event EventHandler<ConnectionInfo?>? ConnectionUpdated;

    /// <summary>
    /// Per-stream outcome, raised exactly once when a stream ends (restart, listener stop,
    /// or idle handling).
    /// </summary>
    public event EventHandler<StreamSummary>? StreamEnded;

    /// <summary>
    /// Runs the sink loop on a dedicated long-running thread.
    /// </summary>
    public Task ExecuteAsync(CancellationToken cancellationToken)
    {
        return Task.Factory.StartNew(
            () => Run(cancellationToken),
            cancellationToken,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Main loop: feeds the ring from the jitter queue, runs the control frame,
    /// accepts new frames and waits while idle.
    /// </summary>
    public void Run(CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "[AUDIO_SINK] Starting - Driver loaded: {DriverLoaded}, Driver connected: {DriverConnected}",
            _driverManager.IsDriverLoaded(), _driverService.IsConnected);

        ResetResamplingState();

        using var tap = PcmTap.CreateFromEnv("prering", _logger);
        long lastControlTick = 0;
        _feedbackThread = StartFeedbackWorker();

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                EnforceSchedulingPolicy();
                PollDriverDiagnostics();

                // An unconnected driver yields a default snapshot, which is treated as not valid,
                // so ring occupancy becomes -1 and both feeding and control treat the ring as
                // unknown.
                var ring = _driverService.IsConnected ? _driverService.GetRingSnapshot() : default;
                var ringMs = ring.Valid ? ring.OccupancyMs : -1;
                UpdateConsumerLiveness(ring);

                // Feed the ring up to its target depth
                if (!_consumerStalled && ringMs >= 0 && ringMs < _ringFeedMs && _queuedBytes > 0
                    && Environment.TickCount64 >= _feedHoldUntilTick)
                {
                    // Tops the ring up to its target in whole 5ms chunks, rounding up. Example:
                    // target 60ms with 47ms in the ring gives ceil(13 / 5) = 3 chunks. The queue
                    // can run dry first, and a stalled consumer, an invalid ring or an active
                    // rebuffer hold skips feeding altogether.
                    var chunksNeeded = (int)Math.Ceiling((_ringFeedMs - ringMs) / ChunkSizeMs);
                    for (var i = 0; i < chunksNeeded && _queuedBytes > 0; i++)
                    {
                        WriteNextChunk(tap);
                    }
                }

                var now = Environment.TickCount64;
                if (now - lastControlTick >= ControlFrameMs)
                {
                    lastControlTick = now;
                    // A fresh snapshot is taken because the feed loop above has just changed the
                    // ring's occupancy.
                    var controlRing = _driverService.IsConnected ? _driverService.GetRingSnapshot() : default;
                    RunControlFrame(tap, controlRing.Valid ? controlRing.OccupancyMs : -1);
                    LogStatistics();
                }

                var accepted = 0;
                while (accepted < MaxAcceptsPerIteration && _reader.TryRead(out var frame))
                {
                    AcceptFrame(frame);
                    accepted++;
                }

                // A full batch of accepts means more frames are likely waiting, so the loop goes
                // straight round to feed without sleeping.
                if (accepted == MaxAcceptsPerIteration)
                {
                    continue;
                }

                // Queued audio is still waiting for ring space, so the loop polls again in 5ms
                // instead of blocking on the channel.
                if (_queuedBytes != 0)
                {
                    Thread.Sleep(PumpIdleMs);
                    continue;
                }

                // Nothing queued: wait for the next frame, keeping idle supervision running
                var idleRing = _driverService.IsConnected ? _driverService.GetRingSnapshot() : default;
                var idleRingMs = idleRing.Valid ? idleRing.OccupancyMs : -1;
                var waitStartTick = Environment.TickCount64;
                var waitTask = _reader.WaitToReadAsync(cancellationToken).AsTask();
                bool hasData;
                while (true)
                {
                    bool completed;
                    try
                    {
                        // Waits in 500ms slices so idle-stream finalization, scheduling
                        // supervision and diagnostics polling keep running while no audio arrives.
                        completed = waitTask.Wait(IdleCheckMs);
                    }
                    catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
                    {
                        // Cancellation surfaces from Wait as an AggregateException; it is
                        // unwrapped so the outer OperationCanceledException handler sees it.
                        throw new OperationCanceledException(cancellationToken);
                    }

                    if (completed)
                    {
                        hasData = waitTask.GetAwaiter().GetResult();
                        break;
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    CheckStreamIdle();
                    EnforceSchedulingPolicy();
                    PollDriverDiagnostics();
                }

                // False means the channel writer completed, so no more frames can arrive and the
                // sink loop ends.
                if (!hasData)
                {
                    break;
                }

                // A gap longer than the ring held means the ring drained: rebuffer before feeding
                double gapMs = Environment.TickCount64 - waitStartTick;
                // If the wait lasted longer than the ring could cover plus 10ms of slack, the ring
                // must have drained. Feeding is then held so a cushion can build before audio
                // enters the ring again.
                if (idleRingMs >= 0 && gapMs > idleRingMs + OutageSlackMs)
                {
                    var restart = gapMs > OutageIgnoreAboveMs;
                    // A gap above 2000ms is treated as a new stream start with a 40ms prime. A
                    // shorter gap holds for half its length, kept within 20–120ms. Example: a
                    // 300ms gap holds 120ms, and a 60ms gap holds 30ms.
                    var holdMs = restart ? StreamStartPrimeMs : Math.Clamp(gapMs / 2, RebufferMinMs, RebufferMaxMs);
                    _feedHoldUntilTick = Environment.TickCount64 + (long)holdMs;
                    // Resampler, catch-up and Sonic state all belong to audio from before the gap,
                    // so they are discarded to avoid splicing stale DSP history onto new audio.
                    _resampler.Reset();
                    _catchUpBudgetBytes = 0;
                    _sonic.Clear();
                    if (restart)
                    {
                        _controller.NotifyStreamStart();
                    }

                    lock (_fadeInLock)
                    {
                        _needsFadeIn = true;
                    }

                    if (!restart)
                    {
                        _logger.LogInformation(
                            "[AUDIO_SINK] Delivery outage of {Gap:F0}ms (ring held {Ring:F1}ms) - rebuffering {Hold:F0}ms",
                            gapMs, idleRingMs, holdMs);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Runs on every exit path, so the open stream always publishes its summary exactly
            // once, even when the loop ends by cancellation.
            FinalizeStream("listener_stopped");
            // Completing the signal channel makes the feedback worker's WaitToRead return false,
            // so that thread can exit; it is then joined with a bounded timeout.
            _feedbackSignals.Writer.TryComplete();
            var feedbackThread = _feedbackThread;
            if (feedbackThread != null && !feedbackThread.Join(FeedbackJoinTimeoutMs))
            {
                _logger.LogWarning("[AUDIO_SINK] Feedback worker did not exit within {Timeout}ms", FeedbackJoinTimeoutMs);
            }

            _logger.LogInformation(
                "[AUDIO_SINK] Stopped - Total received: {Received} packets ({ReceivedBytes:N0} bytes), Sent to driver: {SentBytes:N0} bytes, Write failures: {Failures}/{Total}, Shed: {ShedMs:F0}ms in {ShedEvents} events, CatchUp: {CatchUpMs:F0}ms, Stall dropped: {Stall}",
                _totalPacketsReceived,
                _totalBytesReceived,
                _totalBytesSentToDriver,
                _totalWriteFailures,
                _totalWriteAttempts,
                _totalShedBytesDropped / (48000.0 * BytesPerFrame / 1000.0),
                _totalShedEvents,
                _totalCatchUpDrainedMs,
                _totalStallFramesDropped);
        }
    }

    /// <summary>
    /// Accepts one packet into the jitter queue, registering new connections.
    /// </summary>
    private void AcceptFrame(AudioFrame frame)
    {
        try
        {
            // Update connection info on first packet or when endpoint changes
            UpdateConnection(frame);

            _logger.LogDebug(
                "[AUDIO_SINK] Frame received: Size={Size} bytes, FrameCount={Frames}, BytesMissed={Missed}, UsedFEC={FEC}",
                frame.PcmData.Length, frame.FrameCount, frame.BytesMissed, frame.UsedFec);

            // Only validate audio data if debug logging is enabled
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                ValidateAudioData(frame.PcmData);
            }

            // Age since the frame was received
            long frameAgeMs = Environment.TickCount64 - frame.ReceivedTick;
            _diagnostics?.RecordSinkFrameAge(frameAgeMs);

            // Frames older than 150ms since receipt are discarded instead of queued, so that stale
            // audio never adds latency.
            if (frameAgeMs > 150)
            {
                _totalStaleFramesDropped++;
                _streamStaleDropped++;
                _diagnostics?.RecordStaleFrameDropped();
                // Fade in whatever arrives next so the resume is not an audible step.
                lock (_fadeInLock)
                {
                    _needsFadeIn = true;
                }
                _logger.LogWarning(
                    "[AUDIO_SINK] Dropping stale frame: age {AgeMs}ms exceeds {LimitMs}ms budget (total stale dropped: {Total})",
                    frameAgeMs,
                    150,
                    _totalStaleFramesDropped);
            }
            else if (_consumerStalled)
            {
                _totalStallFramesDropped++;
                _streamStallDropped++;
                var stallNow = Environment.TickCount64;
                if (stallNow - _lastStallLogTick >= StallLogIntervalMs)
                {
                    _lastStallLogTick = stallNow;
                    _logger.LogWarning(
                        "[AUDIO_SINK] Ring consumer stalled (no capture pin draining) - dropping arrivals ({Total} so far)",
                        _totalStallFramesDropped);
                }
            }
            else if (_driverManager.IsDriverLoaded() && _driverService.IsConnected)
            {
                _queue.Enqueue(frame);
                _queuedBytes += frame.PcmData.Length;
                // Hard cap: shed the OLDEST queued audio once the queue grows past it.
                if (QueuedMs > QueueHardCapMs)
                {
                    _logger.LogError(
                        "[AUDIO_SINK] Jitter queue past hard cap ({Queued:F0}ms) - dropping oldest",
                        QueuedMs);
                    _totalShedEvents++;
                    _streamShedEvents++;
                    // Trims back to 100ms below the 1500ms cap, so the cap is not hit again on the
                    // very next packet. Example: 1540ms queued drops 140ms, about 53,760 bytes.
                    DropQueuedAudio((QueuedMs - QueueHardCapMs + 100) * (48000.0 * BytesPerFrame / 1000.0));
                }
            }
            else
            {
                var noDriverNow = Environment.TickCount64;
                if (noDriverNow - _lastNoDriverLogTick >= 5000)
                {
                    _lastNoDriverLogTick = noDriverNow;
                    _logger.LogWarning(
                        "[AUDIO_SINK] Cannot write to driver - Driver loaded: {Loaded}, Connected: {Connected}",
                        _driverManager.IsDriverLoaded(), _driverService.IsConnected);
                }
            }

            // These totals run for every arrival, including dropped ones, so they count receipt,
            // not playback.
            _totalPacketsReceived++;
            _totalBytesReceived += frame.PcmData.Length;
            _streamPackets++;
            _streamBytes += frame.PcmData.Length;
            _streamLastPacketTick = Environment.TickCount64;
            // The feedback thread reads this value, so it is published with a volatile write.
            Volatile.Write(ref _lastMilliMod, frame.LastMilliMod);

            if (frame.UsedFec && frame.BytesMissed > 0)
            {
                // Converts missed bytes into missed packets using this packet's frame count and
                // stereo float size. Integer division discards any partial packet.
                var missedThisPacket = frame.BytesMissed / (frame.FrameCount * sizeof(float) * 2);
                _totalPacketsMissed += missedThisPacket;
                _streamMissed += missedThisPacket;
                // Interlocked because the feedback thread reads and subtracts this counter at the
                // same time.
                Interlocked.Add(ref _missedSinceLastFeedback, missedThisPacket);
            }

            // Throttles UI events to at most one every 100ms, whatever the packet rate.
            if (Environment.TickCount64 - _lastAudioEventTick >= AudioEventIntervalMs)
            {
                _lastAudioEventTick = Environment.TickCount64;
                AudioDataReceived?.Invoke(this,
                    new AudioDataReceivedEventArgs(frame.PcmData, frame.FrameCount, frame.BytesMissed, frame.UsedFec));
            }

            // Mid-stream feedback: signal the feedback worker every 10 packets.
            // The worker performs the synchronous send off this thread so the
            // feed loop never stalls behind it.
            if (_totalPacketsReceived % 10 == 0 && _currentConnection != null)
            {
                // DropOldest + 1-slot bound: a stale wake while busy IS the right frequency cap
                _feedbackSignals.Writer.TryWrite(0);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error accepting audio frame");
        }
    }

    private Thread StartFeedbackWorker()
    {
        var thread = new Thread(() =>
        {
            try
            {
                // Blocks this dedicated thread until a signal arrives; it returns false only after
                // the writer is completed during shutdown.
                while (_feedbackSignals.Reader.WaitToReadAsync().AsTask().GetAwaiter().GetResult())
                {
                    // collapse burst wakes into ONE feedback per pass
                    while (_feedbackSignals.Reader.TryRead(out _)) { }

                    try
                    {
                        // A failed send is only logged; the missed count is kept for the next
                        // attempt.
                        SendFeedback(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "[AUDIO_SINK] Feedback send failed");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[AUDIO_SINK] Feedback worker stopped unexpectedly");
            }
        })
        {
            // A background thread, so a worker stuck in a send cannot keep the process alive.
            IsBackground = true,
            Name = "Jaldaren-Feedback"
        };
        thread.Start();
        return thread;
    }

    /// <summary>Runs the occupancy loop for this control frame and applies its decision.</summary>
    private void RunControlFrame(PcmTap? tap, double ringMs)
    {
        // During a stall, the controller still gets a frame tick but with unknown occupancy (-1),
        // and no corrective action is taken.
        if (_consumerStalled)
        {
            _controller.OnFrame(-1);
            return;
        }

        // Total buffered audio = driver ring + jitter queue + SonicStream catch-up staging.
        var resamplerMs = _sonic.BufferedFrames * BytesPerFrame / 384.0;
        // Occupancy is only known when the ring is valid; otherwise -1 is passed to the controller
        // and no action follows.
        var totalMs = ringMs < 0 ? -1 : ringMs + QueuedMs + resamplerMs;
        if (totalMs >= 0)
        {
            _windowOccupancySum += totalMs;
            _windowOccupancyCount++;
        }

        var action = _controller.OnFrame(totalMs);
        if (action == RingControlAction.Hold || totalMs < 0)
        {
            return;
        }

        if (action == RingControlAction.Drain)
        {
            // Standing surplus: arm the catch-up budget, consumed at CatchUpSpeed.
            _catchUpBudgetBytes = Math.Max(_catchUpBudgetBytes, (long)(_controller.LastCatchUpMs * (48000.0 * BytesPerFrame / 1000.0)));
            _logger.LogInformation(
                "[AUDIO_SINK] Standing latency surplus: draining {Drain:F0}ms of {Occupancy:F1}ms buffered at {Speed:F2}x catch-up (queue {Queued:F1}ms + ring {Ring:F1}ms)",
                _controller.LastCatchUpMs,
                totalMs,
                CatchUpSpeed,
                QueuedMs,
                ringMs);
            return;
        }

        // Any decision other than Hold or Drain is handled as a runaway shed.
        _totalShedEvents++;
        _streamShedEvents++;
        _logger.LogWarning(
            "[AUDIO_SINK] Runaway buffer: cutting {Cut:F0}ms of {Occupancy:F1}ms buffered (queue {Queued:F1}ms + ring {Ring:F1}ms, event #{Event})",
            _controller.LastShedCutMs,
            totalMs,
            QueuedMs,
            ringMs,
            _totalShedEvents);

        // Shed: one faded-out chunk so the cut is masked, then discard the backlog.
        WriteShedFadeOut(tap);
        _resampler.Reset();
        _catchUpBudgetBytes = 0;
        _sonic.Clear();
        DropQueuedAudio(_controller.LastShedCutMs * (48000.0 * BytesPerFrame / 1000.0));
    }

    private void WriteShedFadeOut(PcmTap? tap)
    {
        if (!TryTakeChunk(out var audioChunk, out _))
        {
            return;
        }

        var fadedOut = ApplyFadeOut(audioChunk);
        var written = _driverService.WriteAudioDataAsync(fadedOut).GetAwaiter().GetResult();
        if (written > 0)
        {
            tap?.Write(fadedOut.Span[..(int)written]);
            _totalBytesSentToDriver += written;
        }
    }

    /// <summary>Discards queued audio, oldest first.</summary>
    private void DropQueuedAudio(double bytesToDrop)
    {
        // Rounds the byte count up to a whole stereo frame, so the channels stay aligned after the
        // cut. Example: 1000.5 bytes becomes 1008.
        var remaining = (long)Math.Ceiling(bytesToDrop / BytesPerFrame) * BytesPerFrame;
        long droppedBytes = 0;
        while (droppedBytes < remaining && _queuedBytes > 0)
        {
            var head = _queue.Peek();
            // Drops at most the unread part of the head frame each pass, so a partial drop leaves
            // the queue head at a mid-frame offset.
            var chunkBytes = (int)Math.Min(head.PcmData.Length - _headOffsetBytes, remaining - droppedBytes);
            ConsumeHeadBytes(chunkBytes);
            droppedBytes += chunkBytes;
        }

        if (droppedBytes > 0)
        {
            _totalShedBytesDropped += droppedBytes;
            _streamShedBytes += droppedBytes;
            _diagnostics?.RecordShedFrameDropped();

            // The retained queue head can be mid-audio; fade it in
            // so the shed leaves a short ramp rather than a step at the cut.
            lock (_fadeInLock)
            {
                _needsFadeIn = true;
            }
        }
    }

    /// <summary>
    /// Writes one driver-chunk of queued audio to the ring, applying any pending
    /// fade-in, rate compensation and catch-up.
    /// </summary>
    private void WriteNextChunk(PcmTap? tap)
    {
        if (!TryTakeChunk(out var audioChunk, out var bytesMissed))
        {
            return;
        }

        // Fade-in after a drop or silence
        lock (_fadeInLock)
        {
            if (_needsFadeIn)
            {
                _logger.LogDebug("[AUDIO_SINK] Applying fade-in to smooth transition after drop/silence");
                audioChunk = ApplyFadeIn(audioChunk);
                _needsFadeIn = false;
            }
        }

        // Sample-rate compensation driven by the occupancy controller's ratio.
        audioChunk = ApplyResampling(audioChunk);

        // Surplus drain: while catch-up budget remains, audio is consumed at CatchUpSpeed.
        audioChunk = ApplyCatchUp(audioChunk);
        // Sonic may hold all of its input back while filling its internal buffer; an empty result
        // is skipped and is not counted as a write attempt.
        if (audioChunk.Length == 0)
        {
            return;
        }

        _totalWriteAttempts++;
        var bytesWritten = _driverService.WriteAudioDataAsync(audioChunk, bytesMissed).GetAwaiter().GetResult();

        if (bytesWritten > 0)
        {
            tap?.Write(audioChunk.Span[..(int)bytesWritten]);
            _totalBytesSentToDriver += bytesWritten;

            // The unwritten tail is lost, not requeued, so the next chunk fades in to hide the
            // discontinuity.
            if (bytesWritten < audioChunk.Length)
            {
                _logger.LogDebug("[AUDIO_SINK] Partial chunk write: {Written}/{Total} bytes (resampled size)", bytesWritten, audioChunk.Length);
                // Part of the chunk was lost; fade in the next one.
                lock (_fadeInLock)
                {
                    _needsFadeIn = true;
                }
            }
        }
        else
        {
            _totalWriteFailures++;
            _streamWriteFailures++;
            _logger.LogWarning(
                "[AUDIO_SINK] ✗ Failed to write chunk! Resampled size: {Resampled} bytes (buffer full)",
                audioChunk.Length);
            // Failed write - require a fade on the next successful send
            lock (_fadeInLock)
            {
                _needsFadeIn = true;
            }
        }
    }

    private bool TryTakeChunk(out ReadOnlyMemory<byte> chunk, out uint bytesMissed)
    {
        chunk = default;
        bytesMissed = 0;

        if (_queuedBytes == 0)
        {
            return false;
        }

        var head = _queue.Peek();
        var remaining = head.PcmData.Length - _headOffsetBytes;
        var chunkSize = Math.Min(ChunkBytes, remaining);

        // The frame's missed-byte count is reported only with its first chunk, so each loss is
        // passed to the driver once.
        bytesMissed = (uint)(_headOffsetBytes == 0 ? head.BytesMissed : 0);
        chunk = head.PcmData.AsMemory(_headOffsetBytes, chunkSize);

        // Takes at most 1920 bytes (5ms) from the head frame. The returned memory still refers to
        // the frame's own array, which stays valid after dequeue.
        ConsumeHeadBytes(chunkSize);
        return true;
    }

    private void ConsumeHeadBytes(int bytes)
    {
        var head = _queue.Peek();

        _headOffsetBytes += bytes;
        _queuedBytes -= bytes;

        // The head frame is dequeued only when fully consumed. Its offset then resets, so the next
        // frame is read from byte 0.
        if (_headOffsetBytes >= head.PcmData.Length)
        {
            _queue.Dequeue();
            _headOffsetBytes = 0;
        }
    }

    /// <summary>
    /// Updates current connection info based on received frame.
    /// </summary>
    private void UpdateConnection(in AudioFrame frame)
    {
        var endpoint = frame.RemoteEndPoint;

        // Only a change of address counts as a new connection; a port change from the same address
        // does not.
        if (_currentConnection == null || _currentConnection.IpAddress != endpoint.Address.ToString())
        {
            // New connection
            _logger.LogInformation(
                "[AUDIO_SINK] New connection from {IpAddress}:{Port} - resetting resampling state",
                endpoint.Address, endpoint.Port);
            // The previous stream is finalized before the connection object is replaced, so its
            // summary carries the old pairing token.
            FinalizeStream("stream_restarted");
            _currentConnection = new ConnectionInfo
            {
                IpAddress = endpoint.Address.ToString(),
                Port = endpoint.Port,
                DeviceName = "Android Device", // Will be updated if we receive device info
                LastPacketTime = DateTime.UtcNow,
                LastPacketNumber = (int)_totalPacketsReceived,
                PacketsMissed = (int)_totalPacketsMissed,
                TotalBytesReceived = _totalBytesReceived,
                PairingToken = Guid.NewGuid().ToString("N")
            };
            // A new endpoint resets all DSP state. A same-endpoint reconnect below keeps it.
            StartStream(frame.IsUsb, resetDsp: true);

            ConnectionUpdated?.Invoke(this, _currentConnection);
        }
        else
        {
            // IsConnected is read before the packet timestamp is refreshed; afterwards it would
            // report a live connection.
            bool wasDisconnected = !_currentConnection.IsConnected;

            // Same-endpoint reconnect after the connection went stale starts a new stream
            // with a fresh pairing token.
            if (wasDisconnected)
            {
                FinalizeStream("stream_restarted");

                _currentConnection = new ConnectionInfo
                {
                    IpAddress = _currentConnection.IpAddress,
                    Port = _currentConnection.Port,
                    DeviceName = _currentConnection.DeviceName,
                    LastPacketTime = _currentConnection.LastPacketTime,
                    LastPacketNumber = _currentConnection.LastPacketNumber,
                    PacketsMissed = _currentConnection.PacketsMissed,
                    TotalBytesReceived = _currentConnection.TotalBytesReceived,
                    PairingToken = Guid.NewGuid().ToString("N")
                };
                _logger.LogInformation("[AUDIO_SINK] Same-endpoint reconnect - rotated pairing token");
            }

            // Update stats
            _currentConnection.LastPacketTime = DateTime.UtcNow;
            _currentConnection.LastPacketNumber = (int)_totalPacketsReceived;
            _currentConnection.PacketsMissed = (int)_totalPacketsMissed;
            _currentConnection.TotalBytesReceived = _totalBytesReceived;

            if (wasDisconnected)
            {
                // Same-endpoint reconnect opens a fresh stream window.
                StartStream(frame.IsUsb, resetDsp: false);
                ConnectionUpdated?.Invoke(this, _currentConnection);
            }
        }
    }

    /// <summary>Opens per-stream accounting and applies low-latency policy when warranted.</summary>
    private void StartStream(bool isUsb, bool resetDsp)
    {
        // Record the throttling state at stream open, then re-assert realtime scheduling.
        var throttled = PriorityPolicy.ExecutionSpeedThrottled();
        // Records the state as seen before realtime scheduling is asserted.
        _streamThrottleState = throttled == null ? "unknown" : throttled.Value ? "true" : "false";
        PriorityPolicy.AssertRealtimeScheduling();
        if (PriorityPolicy.ExecutionSpeedThrottled() == true)
        {
            _logger.LogWarning("[AUDIO_SINK] Process still power-throttled after opt-out - audio may starve under load");
        }

        // Paired with EndPeriod in FinalizeStream. Both are guarded by _streamOpen, so the
        // begin/end calls stay balanced.
        WinMm.BeginPeriod();

        if (resetDsp)
        {
            ResetResamplingState();
        }

        _usbStream = isUsb;
        _ringFeedMs = isUsb ? UsbRingFeedMs : RingFeedMs;
        _controller.SetLowLatencyMode(isUsb);
        _controller.NotifyStreamStart();

        _streamOpen = true;
        _streamStartTick = Environment.TickCount64;
        _streamLastPacketTick = _streamStartTick;
        _streamPackets = 0;
        _streamMissed = 0;
        _streamBytes = 0;
        _streamWriteFailures = 0;
        _streamStaleDropped = 0;
        _streamStallDropped = 0;
        _streamShedBytes = 0;
        _streamShedEvents = 0;
        _streamCatchUpMs = 0;
        _driverDiag.Reset();
        _lastDiagPollTick = _streamStartTick;
        // Seeds the diagnostics with a sample at slot 0, so later counts are measured from stream
        // start.
        if (TryReadDriverDiagnostics() is { } startDiag)
        {
            _driverDiag.Accept(startDiag, 0);
        }

        if (isUsb)
        {
            _logger.LogInformation(
                "[AUDIO_SINK] USB stream detected - low-latency policy active (feed {Feed:F0}ms)", UsbRingFeedMs);
        }
    }

    /// <summary>Closes the per-stream accounting and publishes its outcome event.</summary>
    private void FinalizeStream(string reason)
    {
        // Makes finalization idempotent, so the multiple end paths publish a single summary.
        if (!_streamOpen)
        {
            return;
        }

        _streamOpen = false;
        WinMm.EndPeriod();

        if (TryReadDriverDiagnostics() is { } finalDiag)
        {
            // The final sample's slot index is whole seconds since stream start; Max keeps it from
            // going negative.
            _driverDiag.Accept(finalDiag, Math.Max(0, Environment.TickCount64 - _streamStartTick) / DiagPollIntervalMs);
        }

        // The encoded series is capped at 1536; longer series are cut and flagged as truncated.
        var (series, seriesTruncated) = _driverDiag.EncodeSeries(1536);

        var summary = new StreamSummary(
            PairingToken: _currentConnection?.PairingToken,
            IsUsb: _usbStream,
            DurationMs: Math.Max(0, _streamLastPacketTick - _streamStartTick),
            PacketsReceived: _streamPackets,
            PacketsMissed: _streamMissed,
            BytesReceived: _streamBytes,
            DriverWriteFailures: _streamWriteFailures,
            StaleFramesDropped: _streamStaleDropped,
            StallFramesDropped: _streamStallDropped,
            ShedMs: _streamShedBytes / (48000.0 * BytesPerFrame / 1000.0),
            ShedEvents: _streamShedEvents,
            CatchUpMs: _streamCatchUpMs,
            EndedReason: reason,
            ThrottledState: _streamThrottleState,
            DriverUnderruns: _driverDiag.HasData ? _driverDiag.Underruns : null,
            DriverRingResets: _driverDiag.HasData ? _driverDiag.RingResets : null,
            DriverPinTransitions: _driverDiag.HasData ? _driverDiag.PinTransitions : null,
            DriverUnderrunSeries: series.Length > 0 ? series : null,
            DriverUnderrunSeriesTruncated: seriesTruncated);

        _logger.LogInformation(
            "[AUDIO_SINK] Stream ended ({Reason}): {Duration}ms, {Packets} packets, shed {Shed:F0}ms/{ShedEvents}ev, catch-up {CatchUp:F0}ms, stale {Stale}, stall-dropped {Stall}",
            reason, summary.DurationMs, summary.PacketsReceived,
            summary.ShedMs, summary.ShedEvents, summary.CatchUpMs, summary.StaleFramesDropped, summary.StallFramesDropped);

        // A throwing subscriber must not break the sink loop, which also calls this from its
        // finally block.
        try
        {
            StreamEnded?.Invoke(this, summary);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "StreamEnded handler failed");
        }
    }

    /// <summary>
    /// Periodic supervision of the scheduling policy: re-asserts realtime scheduling when
    /// the process is throttled or its priority class degraded, and records the throttling
    /// state for the open stream.
    /// </summary>
    private void EnforceSchedulingPolicy()
    {
        var now = Environment.TickCount64;
        if (now - _lastPolicyCheckTick < PolicyCheckIntervalMs)
        {
            return;
        }
        _lastPolicyCheckTick = now;

        var throttled = PriorityPolicy.ExecutionSpeedThrottled();
        var degraded = PriorityPolicy.PriorityClassDegraded();

        if (_streamOpen)
        {
            if (throttled == true)
            {
                _streamThrottleState = "true";
            }
            else if (throttled == null && _streamThrottleState == "false")
            {
                // Query unavailable after a definite read: the state is no longer known.
                _streamThrottleState = "unknown";
            }
        }

        if (throttled == true || degraded)
        {
            _logger.LogWarning(
                "[AUDIO_SINK] Process re-flagged (throttled={Throttled}, class degraded={Class}) - re-asserting scheduling",
                throttled, degraded);
            PriorityPolicy.AssertRealtimeScheduling();
        }
        else if (throttled == null && _streamOpen)
        {
            PriorityPolicy.AssertRealtimeScheduling();
        }
    }

    private DriverDiagnostics? TryReadDriverDiagnostics()
    {
        // Transient misses are retried a few times.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (_driverService.TryGetDriverDiagnostics() is { } diag)
            {
                return diag;
            }
        }

        return null;
    }

    private void PollDriverDiagnostics()
    {
        if (!_streamOpen)
        {
            return;
        }

        var now = Environment.TickCount64;
        if (now - _lastDiagPollTick < DiagPollIntervalMs)
        {
            return;
        }

        _lastDiagPollTick = now;
        if (_driverService.TryGetDriverDiagnostics() is { } diag)
        {
            // Samples are indexed by elapsed whole seconds since stream start.
            _driverDiag.Accept(diag, (now - _streamStartTick) / DiagPollIntervalMs);
        }
    }

    /// <summary>
    /// Idle check: a stream whose connection went stale ends here. Guarded by
    /// _streamOpen, so this is a no-op between streams.
    /// </summary>
    private void CheckStreamIdle()
    {
        if (_streamOpen && _currentConnection is { } current && !current.IsConnected)
        {
            FinalizeStream("stream_idle");
        }
    }

    /// <summary>
    /// Consumer-liveness watchdog. The ring's read cursor advances only while the capture
    /// side consumes it. A ring holding audio whose read cursor has not moved for
    /// ConsumerStallDetectMs means nothing is consuming: queued audio is dropped and
    /// arrivals are discarded until the cursor moves again or the ring empties.
    /// </summary>
    private void UpdateConsumerLiveness(RingSnapshot ring)
    {
        if (!ring.Valid)
        {
            _ringPosTracked = false;
            if (_consumerStalled)
            {
                ResumeFromConsumerStall("ring inactive");
            }

            return;
        }

        var now = Environment.TickCount64;
        // The cursor only counts as moved when a previous position is on record; the first valid
        // snapshot establishes the baseline.
        var moved = _ringPosTracked && ring.ReadPos != _lastRingReadPos;

        // An empty ring is never a stall; at most 0.5ms of occupancy counts as empty.
        if (!_ringPosTracked || moved || ring.OccupancyMs <= 0.5)
        {
            // First observation, cursor moving, or ring empty = no stall.
            if (_consumerStalled)
            {
                ResumeFromConsumerStall(moved ? "read cursor moving again" : "ring emptied (reset)");
            }

            _lastRingReadPos = ring.ReadPos;
            _lastRingReadPosTick = now;
            _ringPosTracked = true;
            return;
        }

        // A stall needs a tracked cursor that has stayed fixed for more than 200ms with audio in
        // the ring.
        if (!_consumerStalled && now - _lastRingReadPosTick > ConsumerStallDetectMs)
        {
            EnterConsumerStall(ring);
        }
    }

    private void EnterConsumerStall(RingSnapshot ring)
    {
        _consumerStalled = true;
        _lastStallLogTick = Environment.TickCount64;

        // Whatever is queued is old audio nobody will hear - drop it and reset the
        // catch-up state; the next written audio fades in.
        var dropped = _queue.Count;
        _queue.Clear();
        _headOffsetBytes = 0;
        _queuedBytes = 0;
        _totalStallFramesDropped += dropped;
        _streamStallDropped += dropped;
        _catchUpBudgetBytes = 0;
        _sonic.Clear();
        lock (_fadeInLock)
        {
            _needsFadeIn = true;
        }

        _logger.LogWarning(
            "[AUDIO_SINK] Ring consumer stalled: ReadPos frozen for >{Limit}ms with {Ring:F1}ms in the ring (no capture pin in RUN?) - dropped {Queued} queued frame(s), dropping arrivals until it drains",
            ConsumerStallDetectMs,
            ring.OccupancyMs,
            dropped);
    }

    private void ResumeFromConsumerStall(string reason)
    {
        _consumerStalled = false;
        _resampler.Reset();
        _sonic.Clear();
        _catchUpBudgetBytes = 0;
        // The controller is reset and restarted so its history from before the stall does not
        // steer the resumed stream.
        _controller.Reset();
        _controller.NotifyStreamStart();
        lock (_fadeInLock)
        {
            _needsFadeIn = true;
        }

        _logger.LogInformation(
            "[AUDIO_SINK] Ring consumer resumed ({Reason}) - {Dropped} frame(s) dropped during stall, DSP state reset",
            reason,
            _totalStallFramesDropped);
    }

    private void ValidateAudioData(byte[]? audioData)
    {
        if (audioData == null || audioData.Length == 0)
        {
            _logger.LogWarning("[AUDIO_SINK] ⚠️ Empty audio data received!");
            return;
        }

        // Convert to float array for analysis
        var floats = new float[audioData.Length / sizeof(float)];
        Buffer.BlockCopy(audioData, 0, floats, 0, audioData.Length);

        // Check if all values are zero (silence)
        var allZeros = floats.All(f => Math.Abs(f) < 0.00001f);
        if (allZeros)
        {
            _logger.LogWarning(
                "[AUDIO_SINK] ⚠️ Audio data is all zeros (silence)!");
        }

        // Check value range
        var max = floats.Max();
        var min = floats.Min();
        var avg = floats.Average();

        // Print first 32 bytes as hex (only when Trace level enabled)
        if (_logger.IsEnabled(LogLevel.Trace))
        {
            var hexDump = BitConverter.ToString(audioData.Take(Math.Min(32, audioData.Length)).ToArray());
            _logger.LogTrace("[AUDIO_SINK] Audio data (first 32 bytes): {HexDump}", hexDump);

            // Print first 10 float samples
            var samples = string.Join(", ", floats.Take(10).Select(f => f.ToString("F4")));
            _logger.LogTrace("[AUDIO_SINK] First 10 float samples: {Samples}", samples);
        }

        // Always log a compact validation message at debug level
        _logger.LogDebug(
            "[AUDIO_SINK] Audio validation: Size={Size} bytes, Range=[{Min:F4}, {Max:F4}], Avg={Avg:F4}, AllZeros={Zeros}",
            audioData.Length, min, max, avg, allZeros);
    }

    /// <summary>
    /// Logs throughput, shed/catch-up and occupancy statistics every 5 seconds.
    /// </summary>
    private void LogStatistics()
    {
        var now = DateTime.UtcNow;
        if ((now - _lastDebugLog).TotalSeconds >= 5)
        {
            var efficiency = _totalWriteAttempts > 0
                ? (double)(_totalWriteAttempts - _totalWriteFailures) / _totalWriteAttempts * 100
                : 0;

            _logger.LogInformation(
                "[AUDIO_SINK] Stats: Received={Received} packets ({ReceivedBytes:N0} bytes), Sent to driver={SentBytes:N0} bytes, Driver writes={Success}/{Total} ({Efficiency:F1}%), Missed packets={Missed}, Stale dropped={Stale}, Shed={ShedMs:F0}ms/{ShedEvents}ev, CatchUp={CatchUpMs:F0}ms",
                _totalPacketsReceived,
                _totalBytesReceived,
                _totalBytesSentToDriver,
                _totalWriteAttempts - _totalWriteFailures,
                _totalWriteAttempts,
                efficiency,
                _totalPacketsMissed,
                _totalStaleFramesDropped,
                _totalShedBytesDropped / (48000.0 * BytesPerFrame / 1000.0),
                _totalShedEvents,
                _totalCatchUpDrainedMs);

            if (_windowOccupancyCount > 0)
            {
                _logger.LogInformation(
                    "[ASRC] Stats: occupancy avg={RawAvg:F1}ms trough={Trough:F1}ms peak={Peak:F1}ms (queue={Queued:F1}ms), ratio applied={Applied:F6} commanded={Commanded:F6} window=[{Min:F6}, {Max:F6}], skew est={Skew:P4}",
                    _windowOccupancySum / _windowOccupancyCount,
                    _controller.TroughMs,
                    _controller.PeakMs,
                    QueuedMs,
                    _controller.AppliedRatio,
                    _controller.CommandedRatio,
                    _windowMinRatio,
                    _windowMaxRatio,
                    _controller.SkewEstimate);

                _windowMinRatio = _controller.AppliedRatio;
                _windowMaxRatio = _controller.AppliedRatio;
                _windowOccupancySum = 0;
                _windowOccupancyCount = 0;
            }

            if (_totalBytesSentToDriver == 0 && _totalBytesReceived > 0)
            {
                _logger.LogError("[AUDIO_SINK] ❌ CRITICAL: Receiving data but NOTHING sent to driver!");
            }

            if (_totalWriteFailures > 0)
            {
                _logger.LogError("[AUDIO_SINK] ❌ Driver write failures detected: {Failures} failures", _totalWriteFailures);
            }

            _lastDebugLog = now;
        }
    }

    /// <summary>
    /// Applies a linear fade-in to smooth the transition from silence to audio.
    /// This prevents waveform drops and audible clicks when the first chunk after
    /// silence has a non-zero value at sample 0.
    /// </summary>
    /// <param name="audioChunk">The audio chunk to apply fade-in to.</param>
    /// <returns>A new chunk with fade-in applied.</returns>
    private ReadOnlyMemory<byte> ApplyFadeIn(ReadOnlyMemory<byte> audioChunk)
    {
        if (audioChunk.Length < FadeInBytes)
        {
            // Chunk is too small for full fade, apply what we can
            _logger.LogDebug("[AUDIO_SINK] Chunk too small for fade-in ({Bytes} bytes), applying simplified fade", audioChunk.Length);
            return ApplySimplifiedFadeIn(audioChunk);
        }

        // Copy chunk to modify in-place
        var fadedChunk = new byte[audioChunk.Length];
        audioChunk.CopyTo(fadedChunk);

        // Apply linear fade to first N frames
        // Linear fade: multiply by (index / FadeInFrames)
        var samples = new float[FadeInBytes / 4]; // 192 samples (96 frames × 2 channels)
        Buffer.BlockCopy(fadedChunk, 0, samples, 0, FadeInBytes);

        for (int frameIdx = 0; frameIdx < FadeInFrames; frameIdx++)
        {
            // The factor goes from 0 at the first frame to exactly 1 at frame 95, so the last
            // faded frame meets the rest of the chunk unscaled.
            var fadeFactor = frameIdx / (float)(FadeInFrames - 1); // 0.0 to 1.0

            // Apply to both channels for this frame
            var leftIdx = frameIdx * 2;
            var rightIdx = frameIdx * 2 + 1;

            samples[leftIdx] *= fadeFactor;
            samples[rightIdx] *= fadeFactor;
        }

        // Copy back to chunk
        Buffer.BlockCopy(samples, 0, fadedChunk, 0, FadeInBytes);

        // Remaining frames unchanged (already multiplied by 1.0)

        _logger.LogTrace(
            "[AUDIO_SINK] Fade-in applied: {Frames} frames ({Bytes} bytes), fade duration: {Ms:F2}ms",
            FadeInFrames,
            FadeInBytes,
            FadeInFrames / 48.0); // 48 frames per ms at 48kHz

        return fadedChunk;
    }

    /// <summary>
    /// Applies simplified fade-in for chunks smaller than ideal fade size.
    /// </summary>
    private ReadOnlyMemory<byte> ApplySimplifiedFadeIn(ReadOnlyMemory<byte> audioChunk)
    {
        var fadedChunk = new byte[audioChunk.Length];
        audioChunk.CopyTo(fadedChunk);

        var totalFrames = audioChunk.Length / BytesPerFrame;
        // With fewer than two frames the fade denominator would be zero, so such a chunk is passed
        // through unchanged.
        if (totalFrames < 2)
        {
            return audioChunk; // Can't fade a single frame
        }

        // Fade the entire chunk (or as much as we have)
        var fadeFrames = Math.Min(totalFrames, FadeInFrames);
        var fadeBytes = fadeFrames * BytesPerFrame;
        var samples = new float[fadeBytes / 4];
        Buffer.BlockCopy(fadedChunk, 0, samples, 0, fadeBytes);

        for (int frameIdx = 0; frameIdx < fadeFrames; frameIdx++)
        {
            var fadeFactor = frameIdx / (float)(fadeFrames - 1);
            var leftIdx = frameIdx * 2;
            var rightIdx = frameIdx * 2 + 1;
            samples[leftIdx] *= fadeFactor;
            samples[rightIdx] *= fadeFactor;
        }

        Buffer.BlockCopy(samples, 0, fadedChunk, 0, fadeBytes);

        _logger.LogTrace(
            "[AUDIO_SINK] Simplified fade-in applied: {Frames} frames ({Bytes} bytes)",
            fadeFrames,
            fadeBytes);

        return fadedChunk;
    }

    /// <summary>
    /// Applies a linear fade-out across the whole chunk written before a shed, so the
    /// discarded audio ends in a ramp instead of a step.
    /// </summary>
    private static ReadOnlyMemory<byte> ApplyFadeOut(ReadOnlyMemory<byte> audioChunk)
    {
        var shedChunk = new byte[audioChunk.Length];
        audioChunk.CopyTo(shedChunk);

        var totalFrames = shedChunk.Length / BytesPerFrame;
        if (totalFrames < 2)
        {
            return audioChunk; // a single frame cannot be faded
        }

        var samples = new float[shedChunk.Length / sizeof(float)];
        Buffer.BlockCopy(shedChunk, 0, samples, 0, shedChunk.Length);

        for (int frameIdx = 0; frameIdx < totalFrames; frameIdx++)
        {
            // The factor runs from 1 at the first frame to 0 at the last, so the chunk ends in
            // silence.
            var fadeFactor = 1f - frameIdx / (float)(totalFrames - 1);
            var leftIdx = frameIdx * 2;
            var rightIdx = frameIdx * 2 + 1;
            samples[leftIdx] *= fadeFactor;
            samples[rightIdx] *= fadeFactor;
        }

        Buffer.BlockCopy(samples, 0, shedChunk, 0, shedChunk.Length);

        return shedChunk;
    }

    /// <summary>
    /// Catch-up via SonicStream: while catch-up budget remains, buffered audio is
    /// consumed at CatchUpSpeed without pitch-shifting it.
    /// </summary>
    private ReadOnlyMemory<byte> ApplyCatchUp(ReadOnlyMemory<byte> chunk)
    {
        var wasCatchUp = _catchUpBudgetBytes > 0;
        // Sonic is still run after the budget ends until its internal buffer empties; bypassing it
        // sooner would skip the audio held inside it.
        if (!wasCatchUp && _sonic.IsIdle)
        {
            return chunk;
        }

        _sonic.Speed = wasCatchUp ? CatchUpSpeed : 1f;
        var floats = MemoryMarshal.Cast<byte, float>(chunk.Span);
        // The frame count is samples / 2, for the two channels.
        _sonic.WriteFloat(floats, floats.Length / 2);
        var frames = _sonic.FramesAvailable;
        var output = new byte[frames * BytesPerFrame];
        if (frames > 0)
        {
            _sonic.ReadFloat(MemoryMarshal.Cast<byte, float>(output.AsSpan()), frames);
        }

        if (wasCatchUp)
        {
            // The budget shrinks by the audio actually removed (input minus output).
            var playedAtCatchUpBytes = chunk.Length - output.Length;
            _catchUpBudgetBytes -= playedAtCatchUpBytes;
            _totalCatchUpDrainedMs += playedAtCatchUpBytes / 384.0;
            _streamCatchUpMs += playedAtCatchUpBytes / 384.0;
            if (_catchUpBudgetBytes <= 0)
            {
                _catchUpBudgetBytes = 0;
                _logger.LogInformation("[AUDIO_SINK] Catch-up complete ({Total:F0}ms drained so far this session)", _totalCatchUpDrainedMs);
            }
        }

        return output;
    }

    /// <summary>
    /// Applies ring-occupancy driven resampling to chunk audio.
    /// Adjusts playback rate slightly to prevent buffer overflow/underrun.
    /// </summary>
    private ReadOnlyMemory<byte> ApplyResampling(ReadOnlyMemory<byte> audioChunk)
    {
        var effectiveRatio = _controller.NextChunkRatio();

        // Track the range of ratios applied in this statistics window.
        if (effectiveRatio < _windowMinRatio) _windowMinRatio = effectiveRatio;
        if (effectiveRatio > _windowMaxRatio) _windowMaxRatio = effectiveRatio;

        // Convert bytes to float samples
        var floatChunk = new float[audioChunk.Length / sizeof(float)];
        Buffer.BlockCopy(audioChunk.ToArray(), 0, floatChunk, 0, audioChunk.Length);

        // The resampler takes the reciprocal of the controller's ratio.
        double engineRatio = 1.0 / effectiveRatio;
        float[] resampledFloats;
        try
        {
            resampledFloats = _resampler.Resample(floatChunk.AsSpan(), engineRatio);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ASRC] Resampling failed, using original audio");
            // On failure, the chunk is written at its original rate so audio keeps flowing.
            return audioChunk;
        }

        // Convert back to bytes
        var resampledBytes = new byte[resampledFloats.Length * sizeof(float)];
        Buffer.BlockCopy(resampledFloats, 0, resampledBytes, 0, resampledBytes.Length);

        return resampledBytes;
    }

    /// <summary>
    /// Resets resampling state to clean (call on new connection or error recovery).
    /// </summary>
    private void ResetResamplingState()
    {
        _controller.Reset();

        _resampler.Reset();
        _sonic.Clear();
        _catchUpBudgetBytes = 0;

        // Telemetry: start each stream's statistics window clean.
        _windowMinRatio = 1.0;
        _windowMaxRatio = 1.0;
        _windowOccupancySum = 0;
        _windowOccupancyCount = 0;

        _logger.LogDebug("[ASRC] Resampling state reset");
    }

    /// <summary>
    /// Gets current connection info.
    /// </summary>
    public ConnectionInfo? GetCurrentConnection() => _currentConnection;

    /// <summary>
    /// Sends a feedback packet immediately, bypassing the rate limit.
    /// </summary>
    public Task SendImmediateFeedbackAsync()
    {
        SendFeedback(true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends a feedback packet to the connected sender. Missed-packet counts accumulate
    /// between successful sends and are cleared only once a send succeeds.
    /// </summary>
    private void SendFeedback(bool bypassRateLimit)
    {
        var connection = _currentConnection;
        if (connection == null || !connection.IsConnected)
        {
            return; // No active connection
        }

        // Feedback always goes to the sender's address on fixed port 37718, not to the packet's
        // source port.
        var feedbackEndpoint = new IPEndPoint(IPAddress.Parse(connection.IpAddress), 37718);

        // The count is taken and cleared at once, so two concurrent sends never report the same
        // misses; a failed send puts it back for the next one.
        var pending = Interlocked.Exchange(ref _missedSinceLastFeedback, 0);
        var sent = _broadcastService.BroadcastToAsync(
            feedbackEndpoint, (ushort)Volatile.Read(ref _lastMilliMod), (int)pending, connection.PairingToken, bypassRateLimit).GetAwaiter().GetResult();

        if (!sent)
        {
            Interlocked.Add(ref _missedSinceLastFeedback, pending);
        }
    }

    /// <summary>
    /// Gets statistics snapshot.
    /// </summary>
    public StreamStatsSnapshot GetStreamStats()
    {
        return new StreamStatsSnapshot(
            _totalPacketsReceived,
            _totalPacketsMissed,
            _totalBytesReceived,
            _totalWriteFailures,
            _totalStaleFramesDropped,
            _totalStallFramesDropped);
    }

    /// <summary>
    /// Per-stream outcome published once when a stream ends.
    /// </summary>
    /// <param name="PairingToken">Pairing token of the stream's connection.</param>
    /// <param name="IsUsb">True for a USB transport.</param>
    /// <param name="DurationMs">Stream span, stream start to last packet.</param>
    /// <param name="PacketsReceived">Packets accepted within the stream window.</param>
    /// <param name="PacketsMissed">Lost packets recovered via FEC this stream.</param>
    /// <param name="BytesReceived">PCM bytes carried by this stream's packets.</param>
    /// <param name="DriverWriteFailures">Failed driver writes.</param>
    /// <param name="StaleFramesDropped">Frames dropped for exceeding the age limit.</param>
    /// <param name="StallFramesDropped">Frames dropped while the ring consumer was stalled.</param>
    /// <param name="ShedMs">Audio discarded by sheds, in ms.</param>
    /// <param name="ShedEvents">Shed events.</param>
    /// <param name="CatchUpMs">Audio drained by catch-up, in ms.</param>
    /// <param name="EndedReason">Why the stream ended.</param>
    /// <param name="ThrottledState">
    /// Execution-speed throttling state: "false", "true" or "unknown".
    /// </param>
    /// <param name="DriverUnderruns">Driver underruns during the stream; null without driver diagnostics data.</param>
    /// <param name="DriverRingResets">Driver ring resets during the stream; null without driver diagnostics data.</param>
    /// <param name="DriverPinTransitions">Driver pin transitions during the stream; null without driver diagnostics data.</param>
    /// <param name="DriverUnderrunSeries">Encoded driver event series for the stream; null when empty.</param>
    /// <param name="DriverUnderrunSeriesTruncated">True when the series was cut at its size cap.</param>
    public readonly record struct StreamSummary(
        string? PairingToken,
        bool IsUsb,
        long DurationMs,
        long PacketsReceived,
        long PacketsMissed,
        long BytesReceived,
        long DriverWriteFailures,
        long StaleFramesDropped,
        long StallFramesDropped,
        double ShedMs,
        long ShedEvents,
        double CatchUpMs,
        string EndedReason,
        string ThrottledState = "unknown",
        long? DriverUnderruns = null,
        long? DriverRingResets = null,
        long? DriverPinTransitions = null,
        string? DriverUnderrunSeries = null,
        bool DriverUnderrunSeriesTruncated = false);

    /// <summary>
    /// Statistics snapshot for monitoring.
    /// </summary>
    public readonly record struct StreamStatsSnapshot(
        long PacketsReceived,
        long PacketsMissed,
        long BytesReceived,
        long DriverWriteFailures,
        long StaleFramesDropped,
        long StallFramesDropped);
}
