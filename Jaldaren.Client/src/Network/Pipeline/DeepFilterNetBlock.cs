using Jaldaren.Client.DeepFilterNet;
using Jaldaren.Client.Services;
using Microsoft.Extensions.Logging;
using System.Buffers;
using System.Threading.Channels;

namespace Jaldaren.Client.Network.Pipeline;

/// <summary>
/// Pipeline block that applies DeepFilterNet noise reduction to decoded audio frames.
/// Reads float32 PCM frames from the audio channel and outputs noise-reduced frames
/// to a separate channel if the DeepFilterNet feature is enabled. When disabled, frames
/// are forwarded unprocessed as a single hop.
/// </summary>
public sealed class DeepFilterNetBlock : IPipelineBlock
{
    private readonly ChannelReader<AudioFrame> _reader;
    private readonly Channel<AudioFrame> _output;
    private readonly IDeepFilterNetProcessor _processor;
    private readonly DeepFilterNetSettingsService _settingsService;
    private readonly PipelineDiagnostics? _diagnostics;
    private readonly ILogger<DeepFilterNetBlock> _logger;

    /// <summary>
    /// These fields are only touched from the Run thread; _stateLock guards the transition and
    /// model-switch section only.
    /// </summary>
    private bool _isInitialized;
    private bool _wasEnabledLastFrame;
    private bool _loggedInitFailure;
    private DeepFilterNetModelType _lastModelType;
    private PcmTap? _tap;
    /// <summary>
    /// NaN never equals any value, so the first enabled frame always pushes both settings to the
    /// processor.
    /// </summary>
    private float _lastAttenuationLimit = float.NaN;
    private float _lastPostFilterBeta = float.NaN;
    private readonly object _stateLock = new();

    /// <summary>
    /// Initializes a new instance of the DeepFilterNetBlock.
    /// </summary>
    /// <param name="reader">Channel reader for incoming audio frames.</param>
    /// <param name="output">Channel writer for processed audio frames. The block owns completing it on exit so the playback block sees a clean end of stream.</param>
    /// <param name="processor">DeepFilterNet processor instance.</param>
    /// <param name="settingsService">Settings service providing noise reduction configuration.</param>
    /// <param name="logger">Logger instance.</param>
    /// <exception cref="ArgumentNullException">Thrown when any parameter is null.</exception>
    public DeepFilterNetBlock(
        ChannelReader<AudioFrame> reader,
        Channel<AudioFrame> output,
        IDeepFilterNetProcessor processor,
        DeepFilterNetSettingsService settingsService,
        ILogger<DeepFilterNetBlock> logger,
        PipelineDiagnostics? diagnostics = null)
    {
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _output = output ?? throw new ArgumentNullException(nameof(output));
        _processor = processor ?? throw new ArgumentNullException(nameof(processor));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _diagnostics = diagnostics;
    }

    /// <inheritdoc/>
    public Task ExecuteAsync(CancellationToken cancellationToken)
    {
        return Task.Factory.StartNew(() => Run(cancellationToken),
            cancellationToken,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    /// <inheritdoc/>
    public void Run(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[DEEPFILTER] Starting DeepFilterNet noise reduction block");

        using var tap = PcmTap.CreateFromEnv("postdf", _logger);
        _tap = tap;

        try
        {
            while (true)
            {
                // Drains queued frames without waiting and blocks only when the channel is empty;
                // a false wait result means the writer completed.
                if (!_reader.TryRead(out var frame))
                {
                    if (_reader.WaitToReadAsync(cancellationToken).AsTask().GetAwaiter().GetResult())
                        continue;
                    break;
                }

                // Settings are read once per frame so every check in this pass sees one consistent
                // snapshot.
                var settings = _settingsService.CurrentSettings;

                // Handle state transitions and model changes
                lock (_stateLock)
                {
                    // Log state transitions (enabled/disabled)
                    if (settings.Enabled != _wasEnabledLastFrame)
                    {
                        _logger.LogInformation("[DEEPFILTER] State transition detected: {OldState} -> {NewState}",
                            _wasEnabledLastFrame ? "enabled" : "disabled",
                            settings.Enabled ? "enabled" : "disabled");
                        _wasEnabledLastFrame = settings.Enabled;
                    }

                    // Handle model type change - switch if initialized
                    if (_isInitialized && settings.ModelType != _lastModelType)
                    {
                        _logger.LogInformation("[DEEPFILTER] Model type changed from {OldType} to {NewType}",
                            _lastModelType, settings.ModelType);
                        try
                        {
                            _processor.SetModelType(settings.ModelType);
                            // On failure _lastModelType stays unchanged, so the switch is retried
                            // on the next frame.
                            _lastModelType = settings.ModelType;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "[DEEPFILTER] Failed to switch model, keeping {ModelType}", _lastModelType);
                        }
                    }
                }

                // When disabled, pass the frame through so playback runs as a single hop
                if (!settings.Enabled)
                {
                    // When disabled the processor is left in its current state, so re-enabling
                    // resumes without reinitializing.
                    WriteDownstream(frame);
                    continue;
                }

                // Initialize processor on first use
                if (!_isInitialized)
                {
                    // A failed Initialize is retried on every frame, and the frame still goes
                    // downstream unprocessed.
                    if (!_processor.Initialize(settings.ModelType))
                    {
                        if (!_loggedInitFailure && _processor.IsNoiseReductionUnavailable)
                        {
                            _logger.LogWarning("[DEEPFILTER] DeepFilterNet unavailable (no usable model); " +
                                               "noise reduction disabled, passing audio through unprocessed");
                            _loggedInitFailure = true;
                        }

                        WriteDownstream(frame);
                        continue;
                    }

                    _logger.LogInformation("[DEEPFILTER] DeepFilterNet processor initialized with {ModelType} model", settings.ModelType);
                    // Clearing the flag lets a later failure be logged again.
                    _loggedInitFailure = false;
                    _isInitialized = true;
                    _lastModelType = settings.ModelType;
                }

                // Update attenuation limit if settings changed
                if (settings.AttenuationLimit != _lastAttenuationLimit)
                {
                    _processor.SetAttenuationLimit(settings.AttenuationLimit);
                    _lastAttenuationLimit = settings.AttenuationLimit;
                }

                // Update post filter beta if settings changed
                if (settings.PostFilterBeta != _lastPostFilterBeta)
                {
                    _processor.SetPostFilterBeta(settings.PostFilterBeta);
                    _lastPostFilterBeta = settings.PostFilterBeta;
                }

                // Skip DeepFilterNet processing for frames that have waited too long
                // since they were received; pass them through unprocessed.
                // Use relative time (ticks), not DateTime.UtcNow, so clock
                // adjustments cannot spuriously skip the whole stream.
                long dfQueuingMs = Environment.TickCount64 - frame.ReceivedTick;
                // Frames received more than 120 ms ago skip noise reduction so the pipeline can
                // catch up instead of falling further behind.
                if (dfQueuingMs > 120)
                {
                    _diagnostics?.RecordStaleFrameSkippedDf();
                    WriteDownstream(frame);
                    continue;
                }

                // Heavy DF processing runs here, off the receive/playback path
                try
                {
                    long dfStart = System.Diagnostics.Stopwatch.GetTimestamp();
                    var processed = ProcessFrame(frame);
                    _diagnostics?.RecordDfProcessing(
                        (System.Diagnostics.Stopwatch.GetTimestamp() - dfStart) * 1000 / System.Diagnostics.Stopwatch.Frequency);
                    WriteDownstream(processed);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[DEEPFILTER] Error processing frame, passing through unprocessed");
                    // A processing error must not lose audio, so the original frame is forwarded.
                    WriteDownstream(frame);
                }
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("[DEEPFILTER] Noise reduction block cancelled");
            // Normal shutdown - don't rethrow
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[DEEPFILTER] Unexpected error in noise reduction block");
            throw;
        }
        finally
        {
            // DeepFilterNetProcessor is managed by DI container, don't dispose here
            _output.Writer.TryComplete();
            _logger.LogInformation("[DEEPFILTER] Noise reduction block stopped");
        }
    }

    private void WriteDownstream(AudioFrame frame)
    {
        // The tap records exactly what goes downstream, processed or not.
        _tap?.Write(frame.PcmData);
        int dropped = _output.WriteDroppingOldest(frame);
        if (dropped > 0)
        {
            _diagnostics?.RecordAudioChannelDrop(dropped);
            _logger.LogWarning("[DEEPFILTER] Audio frame channel full - dropped {Count} oldest frame(s)", dropped);
        }
    }

    /// <summary>
    /// Runs the processor over pooled float32 buffers sized to the frame and returns
    /// a copy of the frame whose PCM array has exactly the input length.
    /// </summary>
    private AudioFrame ProcessFrame(AudioFrame frame)
    {
        // Empty frames are returned unchanged, since renting a zero-length buffer has nothing to
        // process.
        if (frame.PcmData == null || frame.PcmData.Length == 0)
            return frame;

        int sampleCount = frame.PcmData.Length / sizeof(float);
        // Rented arrays may be longer than requested, so both are sliced to sampleCount before
        // use.
        float[] rented = ArrayPool<float>.Shared.Rent(sampleCount);
        float[] rentedOutput = ArrayPool<float>.Shared.Rent(sampleCount);

        try
        {
            Buffer.BlockCopy(frame.PcmData, 0, rented, 0, frame.PcmData.Length);
            _processor.ProcessAudio(rented.AsSpan(0, sampleCount), rentedOutput.AsSpan(0, sampleCount));

            var pcmBytes = new byte[frame.PcmData.Length];
            Buffer.BlockCopy(rentedOutput, 0, pcmBytes, 0, pcmBytes.Length);

            // AudioFrame is copied and then changed, so the input frame keeps its original PCM.
            return frame with { PcmData = pcmBytes };
        }
        finally
        {
            // Buffers are not cleared on return because every used element is overwritten on the
            // next use.
            ArrayPool<float>.Shared.Return(rented, clearArray: false);
            ArrayPool<float>.Shared.Return(rentedOutput, clearArray: false);
        }
    }

    /// <summary>
    /// Disposes resources owned by this block.
    /// IDeepFilterNetProcessor is a singleton managed by DI container, so this block must NOT dispose it.
    /// </summary>
    public void Dispose()
    {
        // IDeepFilterNetProcessor is a singleton managed by DI container
        // Do not dispose it here to avoid affecting other consumers
    }
}
