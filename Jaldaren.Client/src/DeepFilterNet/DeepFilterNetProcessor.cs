using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace Jaldaren.Client.DeepFilterNet
{
    /// <summary>
    /// Interface for DeepFilterNet audio processing
    /// </summary>
    public interface IDeepFilterNetProcessor : IDisposable
    {
        /// <summary>
        /// True when DeepFilterNet could not be initialized and will never be enabled; audio
        /// handling must bypass instead of calling ProcessAudio.
        /// </summary>
        bool IsNoiseReductionUnavailable => false;

        /// <summary>
        /// Initialize the DeepFilterNet processor
        /// </summary>
        /// <returns>True if initialization was successful</returns>
        bool Initialize();

        /// <summary>
        /// Initialize the DeepFilterNet processor with specific model type
        /// </summary>
        /// <param name="modelType">The DeepFilterNet model type to use</param>
        /// <returns>True if initialization was successful</returns>
        bool Initialize(DeepFilterNetModelType modelType);

        /// <summary>
        /// Process audio through DeepFilterNet
        /// </summary>
        /// <param name="inputSamples">Input audio samples (float format)</param>
        /// <param name="outputSamples">Output audio samples (float format)</param>
        void ProcessAudio(Span<float> inputSamples, Span<float> outputSamples);

        /// <summary>
        /// Set the attenuation limit for noise reduction
        /// </summary>
        /// <param name="limitDb">Attenuation limit in dB</param>
        void SetAttenuationLimit(float limitDb);

        /// <summary>
        /// Set the post-filter beta value
        /// </summary>
        /// <param name="beta">Beta value (0 = disabled)</param>
        void SetPostFilterBeta(float beta);

        /// <summary>
        /// Reset the processor state
        /// </summary>
        void Reset();

        /// <summary>
        /// Set the DeepFilterNet model type
        /// </summary>
        /// <param name="modelType">The model type to use</param>
        void SetModelType(DeepFilterNetModelType modelType);
    }

    /// <summary>
    /// DeepFilterNet audio processor implementation integrated into the project
    /// </summary>
    public sealed class DeepFilterNetProcessor : IDeepFilterNetProcessor
    {
        private readonly ILogger<DeepFilterNetProcessor> _logger;
        private readonly object _lock = new();
        private readonly string _modelBaseDirectory;
        private DFStateHandle? _dfStateLeft;
        private DFStateHandle? _dfStateRight;
        private int _frameLength;
        private readonly Queue<float> _inputBufferLeft = new();
        private readonly Queue<float> _inputBufferRight = new();
        // Interleaved processed samples not yet handed out.
        private readonly Queue<float> _outputQueue = new();
        private float[] _processingBufferLeft = null!;
        private float[] _processingBufferRight = null!;
        private float[] _outputBufferLeft = null!;
        private float[] _outputBufferRight = null!;
        private static readonly System.Buffers.ArrayPool<float> _arrayPool = System.Buffers.ArrayPool<float>.Shared;
        private bool _isInitialized;
        private bool _disposed;
        private volatile bool _modelLoadFailed;
        private DeepFilterNetModelType _failedModelType;
        private float _postFilterBeta = 0.05f;
        private string _modelPath = string.Empty;
        private float _attenuationLimit;
        private DeepFilterNetModelType _currentModelType = DeepFilterNetModelType.LowLatency;
        private System.Threading.Timer? _logDrainTimer;

        // Background model load state (guarded by _lock). The native load runs off the
        // realtime audio path; captures keep passing through unprocessed (ProcessAudio's
        // !_isInitialized path) until the new model is installed.
        private bool _loadInProgress;
        private DeepFilterNetModelType _loadTargetType;
        private DeepFilterNetModelType _requestedModelType = DeepFilterNetModelType.LowLatency;

        // Noise suppression guardrails:
        // - Adaptive attenuation: reduces NR when SNR is high (speech present)
        // - SNR monitoring: can be used to detect microphone issues
        private float _adaptiveAttenuation;
        private float _lastSnrLeft;
        private float _lastSnrRight;
        private const float MIN_ATTENUATION = 10.0f;  // Minimum NR when speech present
        private const float MAX_ATTENUATION = 25.0f;  // Maximum NR in noise-only
        // Gating threshold: only switch to minimum attenuation at high SNR (speech clearly present)
        private const float SNR_THRESHOLD = 10.0f;
        private const float ATTENUATION_SMOOTHING = 0.1f;

        public DeepFilterNetProcessor(
            ILogger<DeepFilterNetProcessor> logger,
            float attenuationLimit = 15.0f,
            string? modelBaseDirectory = null)
        {
            _logger = logger;
            _attenuationLimit = attenuationLimit;
            // Smoothing starts from the configured limit rather than from either bound.
            _adaptiveAttenuation = attenuationLimit;
            _modelBaseDirectory = modelBaseDirectory ?? AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Resolves and checks the archive path under DeepFilterNet/Native in the base directory;
        /// nothing is extracted. It throws FileNotFoundException if the archive is missing, and
        /// every caller treats that as the model being unavailable.
        /// </summary>
        private string ResolveModelArchive(DeepFilterNetModelType modelType)
        {
            var baseDir = _modelBaseDirectory;
            var archiveName = modelType == DeepFilterNetModelType.LowLatency
                ? "DeepFilterNet3_ll_onnx.tar.gz"
                : "DeepFilterNet3_onnx.tar.gz";
            var archivePath = System.IO.Path.Combine(baseDir, "DeepFilterNet", "Native", archiveName);

            if (!System.IO.File.Exists(archivePath))
            {
                throw new System.IO.FileNotFoundException($"DeepFilterNet model archive not found at: {archivePath}");
            }

            _logger.LogInformation("Using DeepFilterNet {ModelType} model archive at {Archive}", modelType, archivePath);
            return archivePath;
        }

        /// <summary>
        /// Model to switch to if the preferred one is unavailable.
        /// </summary>
        private static DeepFilterNetModelType FallbackFor(DeepFilterNetModelType modelType)
            => modelType != DeepFilterNetModelType.LowLatency
                ? DeepFilterNetModelType.LowLatency
                : DeepFilterNetModelType.Standard;

        /// <summary>
        /// True once DeepFilterNet gave up initializing; noise reduction stays latched off for
        /// the session and audio is passed through unprocessed.
        /// </summary>
        public bool IsNoiseReductionUnavailable => _modelLoadFailed;

        /// <summary>
        /// This uses the current type, which SetModelType may have changed before any load
        /// happened.
        /// </summary>
        public bool Initialize()
        {
            return Initialize(_currentModelType);
        }

        public bool Initialize(DeepFilterNetModelType modelType)
        {
            lock (_lock)
            {
                if (_isInitialized && _currentModelType == modelType)
                    return true;

                // While a load is running, this call only records nothing and returns. Switches
                // requested during a load go through SetModelType, which sets _requestedModelType
                // for chaining.
                if (_loadInProgress)
                    return _isInitialized; // already loading; the late switch chains after this load

                // A latched failure is retried only when a different model type is asked for.
                // Asking again for the type that failed returns immediately without touching disk.
                if (_modelLoadFailed)
                {
                    if (modelType == _failedModelType)
                        return _isInitialized;

                    // Explicit switch to a different model type is a fresh chance
                    _modelLoadFailed = false;
                }

                // This is set before the archive check so that a chained load after the current
                // one targets what the caller asked for, even if the fallback gets installed.
                _requestedModelType = modelType;

                string archivePath;
                var loadType = modelType;
                try
                {
                    archivePath = ResolveModelArchive(modelType);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to initialize DeepFilterNet with {ModelType} model", modelType);

                    // Preferred model unavailable -> one fallback attempt.
                    var fallback = FallbackFor(modelType);
                    _logger.LogWarning("DeepFilterNet {Requested} model failed to load; trying fallback {Fallback}", modelType, fallback);
                    try
                    {
                        archivePath = ResolveModelArchive(fallback);
                        loadType = fallback;
                        _logger.LogWarning("DeepFilterNet running on fallback {Fallback} model ({Requested} unavailable)", fallback, modelType);
                    }
                    catch (Exception ex2)
                    {
                        _logger.LogError(ex2, "Failed to initialize DeepFilterNet with {ModelType} model", fallback);
                        // An installed model is kept when neither archive exists. The session is
                        // latched off only if nothing is running yet.
                        if (!_isInitialized)
                            LatchUnavailableLocked(modelType);
                        return _isInitialized;
                    }
                }

                // The requested type is passed separately from the type being loaded.
                // OnModelLoadFailed uses it to decide whether a fallback was already tried.
                StartModelLoadLocked(loadType, archivePath, modelType);
                // Usually false on first start, because the load completes on a worker thread
                // after this returns.
                return _isInitialized;
            }
        }

        /// <summary>
        /// Give up on DeepFilterNet: latch the session off so noise reduction is not retried.
        /// Caller holds <c>_lock</c>.
        /// </summary>
        private void LatchUnavailableLocked(DeepFilterNetModelType requestedType)
        {
            _modelLoadFailed = true;
            _failedModelType = requestedType;
            _logger.LogWarning("DeepFilterNet unavailable: no usable model could be loaded. Noise reduction is disabled; audio passes through unprocessed.");
        }

        /// <summary>
        /// Start (or re-arm) a background load of the model from <paramref name="archivePath"/>:
        /// both channel states are created and validated off the realtime thread, then installed
        /// atomically under the lock. On failure, optionally falls back to the other model type.
        /// Caller holds <c>_lock</c>.
        /// </summary>
        private void StartModelLoadLocked(DeepFilterNetModelType modelType, string archivePath, DeepFilterNetModelType requestedType)
        {
            _loadInProgress = true;
            _loadTargetType = modelType;
            _logger.LogInformation("Loading DeepFilterNet {ModelType} model in background from {Archive}", modelType, archivePath);

            // The limit is captured now so the worker reads no fields without the lock.
            // OnModelLoadCompleted reapplies the latest limit and beta anyway.
            var atten = _attenuationLimit; // settings in effect when the load starts
            var start = new Action(() =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                DFStateHandle? left = null;
                DFStateHandle? right = null;
                try
                {
                    // Load both channel states before touching the realtime thread or instance
                    // fields, and validate frame-length match on the loaded states.
                    left = DeepFilterNetNative.Create(archivePath, atten, "info");
                    right = DeepFilterNetNative.Create(archivePath, atten, "info");
                    sw.Stop();
                    // Ownership of both handles passes to OnModelLoadCompleted, which either
                    // installs them or disposes them.
                    OnModelLoadCompleted(modelType, archivePath, left, right, sw.ElapsedMilliseconds);
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    // If the right state fails to create, the already created left state is
                    // released here and not leaked.
                    left?.Dispose();
                    right?.Dispose();
                    OnModelLoadFailed(modelType, requestedType, ex);
                }
            });
            // Run on the thread pool to avoid blocking the main/UI thread while the native code loads the model.
            _ = System.Threading.Tasks.Task.Run(start);
        }

        /// <summary>
        /// Install a successfully loaded model (called from the background load task, under lock).
        /// </summary>
        private void OnModelLoadCompleted(DeepFilterNetModelType modelType, string archivePath, DFStateHandle left, DFStateHandle right, long elapsedMs)
        {
            lock (_lock)
            {
                _loadInProgress = false;

                // Dispose may run while the load is in flight. The fresh handles are then released
                // and nothing is installed.
                if (_disposed)
                {
                    left.Dispose();
                    right.Dispose();
                    return;
                }

                try
                {
                    // These settings are applied under the lock, so any change made during the
                    // load is not lost.
                    DeepFilterNetNative.df_set_atten_lim(left, _attenuationLimit);
                    DeepFilterNetNative.df_set_post_filter_beta(left, _postFilterBeta);
                    DeepFilterNetNative.df_set_atten_lim(right, _attenuationLimit);
                    DeepFilterNetNative.df_set_post_filter_beta(right, _postFilterBeta);

                    var frameLength = DeepFilterNetNative.GetFrameLength(left);
                    var frameLengthRight = DeepFilterNetNative.GetFrameLength(right);
                    // Both channels share one frame loop in ProcessAudio, so differing lengths
                    // cannot be supported.
                    if (frameLength != frameLengthRight)
                        throw new InvalidOperationException($"Frame length mismatch between left ({frameLength}) and right ({frameLengthRight}) channels");

                    // Swap state atomically: the realtime path only runs with _isInitialized, so
                    // per-frame buffers and guardrails are rebuilt for the new (possibly larger) frame.
                    _dfStateLeft?.Dispose();
                    _dfStateRight?.Dispose();
                    _dfStateLeft = left;
                    _dfStateRight = right;
                    _frameLength = frameLength;
                    _processingBufferLeft = new float[_frameLength];
                    _processingBufferRight = new float[_frameLength];
                    _outputBufferLeft = new float[_frameLength];
                    _outputBufferRight = new float[_frameLength];
                    // Queued samples were cut to the old frame length. They are discarded rather
                    // than fed to the new model.
                    _inputBufferLeft.Clear();
                    _inputBufferRight.Clear();
                    _lastSnrLeft = 0;
                    _lastSnrRight = 0;
                    _adaptiveAttenuation = _attenuationLimit;
                    _modelPath = archivePath;
                    _currentModelType = modelType;
                    _isInitialized = true;
                    _modelLoadFailed = false;

                    // Only one drain timer exists at a time. It first fires 1 s after install and
                    // then every 5 s.
                    _logDrainTimer?.Dispose();
                    _logDrainTimer = new System.Threading.Timer(_ => DrainLogs(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5));

                    _logger.LogInformation("DeepFilterNet initialized successfully for stereo with {ModelType} model in {ElapsedMs} ms. Frame length: {FrameLength} samples per channel",
                        modelType, elapsedMs, _frameLength);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to install loaded DeepFilterNet {ModelType} model", modelType);
                    left.Dispose();
                    right.Dispose();
                    // Installing can fail after a good load. A model that is already running stays
                    // in use; only a first-time failure latches the session off.
                    if (!_isInitialized)
                        LatchUnavailableLocked(modelType);
                    return;
                }

                // A late model switch queued while loading won: chain into the requested model.
                StartChainedLoadIfRequestedLocked();
            }
        }

        /// <summary>
        /// Handle a failed background load (called from the background load task, under lock):
        /// keep the previously installed model if there is one (a switch degrades gracefully),
        /// otherwise try the other model type and finally latch noise reduction off.
        /// </summary>
        private void OnModelLoadFailed(DeepFilterNetModelType modelType, DeepFilterNetModelType requestedType, Exception ex)
        {
            lock (_lock)
            {
                _loadInProgress = false;

                if (_disposed)
                    return;

                _logger.LogError(ex, "Failed to initialize DeepFilterNet with {ModelType} model", modelType);

                // A failed switch never tears down the model that is running.
                if (_isInitialized)
                {
                    _logger.LogWarning("New {NewType} model failed to load, keeping {OldType}", modelType, _currentModelType);
                    return;
                }

                var fallback = FallbackFor(requestedType);
                // Fallback is tried once. When modelType differs from requestedType, this load was
                // already the fallback, so failing here latches the session off.
                if (modelType == requestedType && fallback != modelType)
                {
                    _logger.LogWarning("DeepFilterNet {Requested} model failed to load; trying fallback {Fallback}", requestedType, fallback);
                    try
                    {
                        var archivePath = ResolveModelArchive(fallback);
                        _logger.LogWarning("DeepFilterNet running on fallback {Fallback} model ({Requested} unavailable)", fallback, requestedType);
                        StartModelLoadLocked(fallback, archivePath, requestedType);
                        return;
                    }
                    catch (Exception ex2)
                    {
                        _logger.LogError(ex2, "Failed to initialize DeepFilterNet with {ModelType} model", fallback);
                    }
                }

                LatchUnavailableLocked(requestedType);
            }
        }

        /// <summary>
        /// If a different model type was requested while a load was in progress, start the
        /// background load for that type now. Caller holds <c>_lock</c>.
        /// </summary>
        private void StartChainedLoadIfRequestedLocked()
        {
            // Loaded models no longer match only when SetModelType changed the request during the
            // load. Initialize calls that fall back set _requestedModelType to the preferred type,
            // so reaching this after a fallback load retries the preferred model.
            if (_requestedModelType == _currentModelType || _loadInProgress)
                return;

            try
            {
                var archivePath = ResolveModelArchive(_requestedModelType);
                StartModelLoadLocked(_requestedModelType, archivePath, _requestedModelType);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to switch to {NewType} model, keeping {OldType}", _requestedModelType, _currentModelType);
                // The request is realigned with what is running, so later completions do not retry
                // this missing archive.
                _requestedModelType = _currentModelType;
            }
        }

        private void DrainLogs()
        {
            lock (_lock)
            {
                // This runs on a timer thread and takes the same lock as ProcessAudio. Native log
                // draining therefore briefly blocks audio processing.
                if (_dfStateLeft == null && _dfStateRight == null)
                    return;

                try
                {
                    // Drain logs from both channels.
                    if (_dfStateLeft != null)
                    {
                        DeepFilterNetNative.DrainLogs(_dfStateLeft, msg =>
                        {
                            // Check for error/warning patterns in log message
                            if (msg.StartsWith("[ERROR]", StringComparison.OrdinalIgnoreCase))
                                _logger.LogError("DeepFilterNet [LEFT]: {Message}", msg);
                            else if (msg.StartsWith("[WARN]", StringComparison.OrdinalIgnoreCase))
                                _logger.LogWarning("DeepFilterNet [LEFT]: {Message}", msg);
                            else if (msg.StartsWith("[DEBUG]", StringComparison.OrdinalIgnoreCase))
                                _logger.LogDebug("DeepFilterNet [LEFT]: {Message}", msg);
                            else
                                _logger.LogInformation("DeepFilterNet [LEFT]: {Message}", msg);
                        });
                    }

                    if (_dfStateRight != null)
                    {
                        DeepFilterNetNative.DrainLogs(_dfStateRight, msg =>
                        {
                            // Check for error/warning patterns in log message
                            if (msg.StartsWith("[ERROR]", StringComparison.OrdinalIgnoreCase))
                                _logger.LogError("DeepFilterNet [RIGHT]: {Message}", msg);
                            else if (msg.StartsWith("[WARN]", StringComparison.OrdinalIgnoreCase))
                                _logger.LogWarning("DeepFilterNet [RIGHT]: {Message}", msg);
                            else if (msg.StartsWith("[DEBUG]", StringComparison.OrdinalIgnoreCase))
                                _logger.LogDebug("DeepFilterNet [RIGHT]: {Message}", msg);
                            else
                                _logger.LogInformation("DeepFilterNet [RIGHT]: {Message}", msg);
                        });
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error draining DeepFilterNet logs");
                }
            }
        }

        public void ProcessAudio(Span<float> inputSamples, Span<float> outputSamples)
        {
            if (inputSamples.Length != outputSamples.Length)
            {
                _logger.LogError("Input and output buffer sizes do not match. Input: {InputLength}, Output: {OutputLength}", inputSamples.Length, outputSamples.Length);
                throw new ArgumentException("Input and output buffer sizes must match");
            }

            // This check reads _isInitialized outside the lock. Initialize() returns false while a
            // background load is running, so every capture in that window is copied through
            // unchanged.
            if (!_isInitialized && !Initialize())
            {
                // If not initialized, pass through original audio
                inputSamples.CopyTo(outputSamples);
                return;
            }

            lock (_lock)
            {
                // Any of these can be null after Dispose or after a failed Reset. In that case the
                // lock-protected path passes audio through instead of touching native state.
                if (_dfStateLeft == null || _dfStateRight == null || _processingBufferLeft == null || _processingBufferRight == null || _outputBufferLeft == null || _outputBufferRight == null)
                {
                    inputSamples.CopyTo(outputSamples);
                    return;
                }

                // Convert interleaved stereo to separate left and right buffers
                for (int i = 0; i < inputSamples.Length - 1; i += 2)
                {
                    _inputBufferLeft.Enqueue(inputSamples[i]);
                    _inputBufferRight.Enqueue(inputSamples[i + 1]);
                }
                if (inputSamples.Length % 2 != 0)
                {
                    _logger.LogWarning("Odd number of samples in stereo buffer: {Length}. Last sample ignored.", inputSamples.Length);
                }

                int outputIndex = 0;

                // Frames are pulled while both queues hold a full frame, and their output waits in
                // _outputQueue. With a frame length of 480, a 1920-sample input yields two frames;
                // anything left stays queued for the next call, so captures smaller than a frame
                // are processed too, their output lagging by up to one frame.
                while (_inputBufferLeft.Count >= _frameLength &&
                       _inputBufferRight.Count >= _frameLength)
                {
                    // Copy frame data to contiguous buffers
                    for (int i = 0; i < _frameLength; i++)
                    {
                        _processingBufferLeft[i] = _inputBufferLeft.Dequeue();
                        _processingBufferRight[i] = _inputBufferRight.Dequeue();
                    }

                    // Process via P/Invoke
                    float snrLeft, snrRight;
                    unsafe
                    {
                        fixed (float* inL = _processingBufferLeft)
                        fixed (float* outL = _outputBufferLeft)
                        {
                            snrLeft = DeepFilterNetNative.df_process_frame(_dfStateLeft, inL, outL);
                        }

                        fixed (float* inR = _processingBufferRight)
                        fixed (float* outR = _outputBufferRight)
                        {
                            snrRight = DeepFilterNetNative.df_process_frame(_dfStateRight, inR, outR);
                        }
                    }

                    _lastSnrLeft = snrLeft;
                    _lastSnrRight = snrRight;

                    // Adaptive attenuation: use minimum only when speech is clearly present (high SNR)
                    var maxSnr = Math.Max(snrLeft, snrRight);
                    float targetAttenuation;
                    if (maxSnr > SNR_THRESHOLD)
                    {
                        targetAttenuation = MIN_ATTENUATION;  // Speech present - minimal noise reduction
                    }
                    else
                    {
                        // SNR <= threshold - use configured limit, capped at the maximum
                        targetAttenuation = Math.Min(_attenuationLimit, MAX_ATTENUATION);
                    }

                    // Smooth transition to avoid artifacts
                    _adaptiveAttenuation = _adaptiveAttenuation * 0.9f + targetAttenuation * ATTENUATION_SMOOTHING;

                    // Apply adaptive attenuation
                    if (_dfStateLeft != null && _dfStateRight != null)
                    {
                        DeepFilterNetNative.df_set_atten_lim(_dfStateLeft, _adaptiveAttenuation);
                        DeepFilterNetNative.df_set_atten_lim(_dfStateRight, _adaptiveAttenuation);
                    }

                    _logger.LogTrace("SNR: L={SnrLeft:F1} R={SnrRight:F1} Max={MaxSnr:F1} Atten={Atten:F1}dB",
                        snrLeft, snrRight, maxSnr, _adaptiveAttenuation);

                    // Interleave output
                    for (int i = 0; i < _frameLength; i++)
                    {
                        _outputQueue.Enqueue(_outputBufferLeft[i]);
                        _outputQueue.Enqueue(_outputBufferRight[i]);
                    }
                }

                // Processed samples go out in order, as many as the output span holds.
                while (_outputQueue.Count > 0 && outputIndex < outputSamples.Length)
                {
                    outputSamples[outputIndex++] = _outputQueue.Dequeue();
                }

                // Output that no processed sample covers yet is zeroed rather than left with
                // whatever the caller's buffer held. This happens while captures smaller than a
                // frame build up the lag, or when the output span is longer than the input.
                while (outputIndex < outputSamples.Length)
                {
                    outputSamples[outputIndex++] = 0;
                }
            }
        }

        public void SetAttenuationLimit(float limitDb)
        {
            lock (_lock)
            {
                _attenuationLimit = limitDb;
                // This also restarts smoothing from the new limit. Until the next frame overrides
                // it, the native limit is the raw value given here.
                _adaptiveAttenuation = limitDb; // Reset adaptive attenuation to new limit
                
                if (_dfStateLeft != null)
                {
                    DeepFilterNetNative.df_set_atten_lim(_dfStateLeft, limitDb);
                    _logger.LogInformation("Set attenuation limit for LEFT channel to {Limit} dB", limitDb);
                }
                
                if (_dfStateRight != null)
                {
                    DeepFilterNetNative.df_set_atten_lim(_dfStateRight, limitDb);
                    _logger.LogInformation("Set attenuation limit for RIGHT channel to {Limit} dB", limitDb);
                }
            }
        }

        public void SetPostFilterBeta(float beta)
        {
            lock (_lock)
            {
                _postFilterBeta = beta;
                
                if (_dfStateLeft != null)
                {
                    DeepFilterNetNative.df_set_post_filter_beta(_dfStateLeft, beta);
                    _logger.LogInformation("Set post-filter beta for LEFT channel to {Beta}", beta);
                }
                
                if (_dfStateRight != null)
                {
                    DeepFilterNetNative.df_set_post_filter_beta(_dfStateRight, beta);
                    _logger.LogInformation("Set post-filter beta for RIGHT channel to {Beta}", beta);
                }
            }
        }

        /// <summary>
        /// This clears a latched failure even when the same type is requested again, so the next
        /// Initialize retries loading it.
        /// </summary>
        public void SetModelType(DeepFilterNetModelType modelType)
        {
            lock (_lock)
            {
                // Explicit switch away from a latched session failure is a fresh attempt
                // at noise reduction.
                _modelLoadFailed = false;
                _requestedModelType = modelType;

                // Only the last switch requested during a load survives. It is started when the
                // current load completes successfully.
                if (_loadInProgress)
                {
                    // Previous load still running: queue this switch; chained after it lands.
                    _logger.LogInformation("Model switch to {ModelType} queued behind the load already in progress", modelType);
                    return;
                }

                if (_currentModelType == modelType)
                {
                    _logger.LogInformation("Model type already set to {ModelType}, no change needed", modelType);
                    return;
                }

                _logger.LogInformation("Changing model type from {OldType} to {NewType}", _currentModelType, modelType);

                string archivePath;
                try
                {
                    archivePath = ResolveModelArchive(modelType);
                }
                catch (Exception ex)
                {
                    _requestedModelType = _currentModelType;
                    _logger.LogWarning(ex, "Failed to switch to {NewType} model, keeping {OldType}", modelType, _currentModelType);
                    return;
                }

                // No model is running, so nothing loads here. _currentModelType is set, and the
                // parameterless Initialize() picks it up.
                if (!_isInitialized)
                {
                    // Never loaded: store the type; the next Initialize(type) call loads it.
                    _currentModelType = modelType;
                    _modelPath = archivePath;
                    return;
                }

                // Background load; captures keep passing through until the swap installs it.
                StartModelLoadLocked(modelType, archivePath, modelType);
            }
        }

        public void Reset()
        {
            lock (_lock)
            {
                _inputBufferLeft.Clear();
                _inputBufferRight.Clear();
                _outputQueue.Clear();
                
                // Reset recreates the native states synchronously on the caller's thread while
                // holding the lock, so audio processing blocks for the full model load.
                if (_dfStateLeft != null && _dfStateRight != null)
                {
                    _dfStateLeft.Dispose();
                    _dfStateRight.Dispose();
                    
                    // Recreate state with current settings
                    try
                    {
                        _dfStateLeft = DeepFilterNetNative.Create(_modelPath, _attenuationLimit, "info");
                        _dfStateRight = DeepFilterNetNative.Create(_modelPath, _attenuationLimit, "info");

                        if (_dfStateLeft != null)
                        {
                            DeepFilterNetNative.df_set_atten_lim(_dfStateLeft, _attenuationLimit);
                            DeepFilterNetNative.df_set_post_filter_beta(_dfStateLeft, _postFilterBeta);
                        }

                        if (_dfStateRight != null)
                        {
                            DeepFilterNetNative.df_set_atten_lim(_dfStateRight, _attenuationLimit);
                            DeepFilterNetNative.df_set_post_filter_beta(_dfStateRight, _postFilterBeta);
                        }

                        // Reset guardrail state
                        _lastSnrLeft = 0;
                        _lastSnrRight = 0;
                        _adaptiveAttenuation = _attenuationLimit;

                        // Only the left state is checked. A differing right frame length is not
                        // detected here.
                        var newFrameLength = DeepFilterNetNative.GetFrameLength(_dfStateLeft);
                        if (newFrameLength != _frameLength)
                        {
                            _logger.LogWarning("Frame length changed after reset: {OldLength} -> {NewLength}", _frameLength, newFrameLength);
                            _frameLength = newFrameLength;
                            _processingBufferLeft = new float[_frameLength];
                            _processingBufferRight = new float[_frameLength];
                            _outputBufferLeft = new float[_frameLength];
                            _outputBufferRight = new float[_frameLength];
                        }
                        _logger.LogInformation("DeepFilterNet processors reset - recreated both channel processors");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to reset DeepFilterNet processors");
                        // The handles were already disposed above. Nulling them makes ProcessAudio
                        // and DrainLogs skip native calls afterwards.
                        _dfStateLeft = null;
                        _dfStateRight = null;
                        _isInitialized = false;
                    }
                }

                _logger.LogInformation("DeepFilterNet processor reset completed");
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // This is set first so that a background load finishing later disposes its handles
                // instead of installing them.
                _disposed = true;
                _logDrainTimer?.Dispose();
                _logDrainTimer = null;

                if (_dfStateLeft != null)
                {
                    // Buffered native log lines are flushed while the left state still exists.
                    // DrainLogs re-enters _lock, which Monitor allows on the same thread.
                    DrainLogs();
                    _dfStateLeft.Dispose();
                    _dfStateLeft = null;
                }

                if (_dfStateRight != null)
                {
                    _dfStateRight.Dispose();
                    _dfStateRight = null;
                }

                _inputBufferLeft.Clear();
                _inputBufferRight.Clear();
                _outputQueue.Clear();
                _processingBufferLeft = null!;
                _processingBufferRight = null!;
                _outputBufferLeft = null!;
                _outputBufferRight = null!;
                _isInitialized = false;
                _logger.LogInformation("DeepFilterNet stereo processor disposed");
            }
        }
    }
}
