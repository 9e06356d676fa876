/*
 * Backs a settings page with three areas: update checks and installs, the start-with-Windows
 * toggle, and noise-reduction parameters mirrored from a settings service. Each noise-reduction
 * setter stores its field, raises change notifications, then starts an async service call without
 * awaiting it. If that call fails, the field is reverted on the dispatcher queue to the service's
 * current value. Changes pushed by the service are also marshalled through the dispatcher and
 * written straight into the fields, so they cause no new service calls. Picking a preset writes
 * both parameters while a flag is set, so those writes do not turn the preset into Custom.
 */
namespace Jaldaren.Client.ViewModels;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Jaldaren.Client.DeepFilterNet;
using Jaldaren.Client.Services;
using Jaldaren.Core.Models;
using Jaldaren.Core.Services;

public partial class SettingsViewModel : ObservableObject, IDisposable {
  /// <summary>
  /// Setter range for AttenuationLimit: a request of 30 is clamped to 25 before it is compared or
  /// stored.
  /// </summary>
  public const float AttenuationLimitMin = 10f;
  public const float AttenuationLimitMax = 25f;
  /// <summary>
  /// Setter range for PostFilterBeta: 0.1 becomes 0.05, and a negative value becomes 0.
  /// </summary>
  public const float PostFilterBetaMin = 0f;
  public const float PostFilterBetaMax = 0.05f;

  private readonly IUpdateService _updateService;
  private readonly IStartupService _startupService;
  private readonly IStatusAggregator _statusAggregator;
  private readonly IDispatcherQueueProvider _dispatcherQueueProvider;
  private readonly ILogger<SettingsViewModel> _logger;
  private readonly DeepFilterNetSettingsService _deepFilterNetSettings;
  private readonly IDeepFilterNetProcessor _deepFilterNetProcessor;

  private bool _disposed;
  /// <summary>
  /// True only while ApplyPreset runs. It sends the parameter setters to the update variants that
  /// leave CurrentPreset untouched.
  /// </summary>
  private bool _isApplyingPreset;

  [ObservableProperty]
  private bool _isCheckingForUpdates;

  [ObservableProperty]
  private bool _updateAvailable;

  [ObservableProperty]
  private string _updateVersion = "";

  [ObservableProperty]
  private string _updateMessage = "";

  /// <summary>
  /// Set only when a check returns update info. InstallUpdateAsync refuses to run while it is null.
  /// </summary>
  private UpdateInfo _currentUpdateInfo;

  [ObservableProperty]
  private bool _startWithWindows;

  /// <summary>
  /// Makes OnStartWithWindowsChanged ignore a change, so loading the current state in the
  /// constructor does not call SetEnabled again.
  /// </summary>
  private bool _applyingStartupState;

  private bool _isNoiseReductionEnabled;
  private DeepFilterNetModelType _currentModelType;
  /// <summary>
  /// These defaults are used only when no settings service is supplied; otherwise the constructor
  /// overwrites them.
  /// </summary>
  private float _attenuationLimit = 15f;
  private float _postFilterBeta = 0.02f;
  private NoiseReductionPreset _currentPreset = NoiseReductionPreset.Balanced;

  /// <summary>
  /// The numeric values matter: ApplyPreset casts them to byte for NoiseReductionPresets.ValuesFor,
  /// and DeterminePresetFromValues casts the result of FromValues back to this enum.
  /// </summary>
  public enum NoiseReductionPreset {
    Quality = 0,
    Balanced = 1,
    Aggressive = 2,
    Maximum = 3,
    Custom = 4,
  }

  /// <summary>
  /// The last two dependencies may be null. Without the settings service, IsNoiseReductionAvailable
  /// is false and every noise-reduction update method returns early.
  /// </summary>
  public SettingsViewModel(
      IUpdateService updateService,
      IStartupService startupService,
      IStatusAggregator statusAggregator,
      IDispatcherQueueProvider dispatcherQueueProvider,
      ILogger<SettingsViewModel> logger,
      DeepFilterNetSettingsService deepFilterNetSettings = null,
      IDeepFilterNetProcessor deepFilterNetProcessor = null) {
    _updateService = updateService;
    _startupService = startupService;
    _statusAggregator = statusAggregator;
    _dispatcherQueueProvider = dispatcherQueueProvider;
    _logger = logger;
    _deepFilterNetSettings = deepFilterNetSettings;
    _deepFilterNetProcessor = deepFilterNetProcessor;

    _applyingStartupState = true;
    StartWithWindows = _startupService.IsEnabled();
    _applyingStartupState = false;

    UpdateMessage = "Click to check for updates";

    // Fields are assigned directly here rather than through the setters, so construction triggers
    // no service writes and no ApplyPreset.
    if (_deepFilterNetSettings != null) {
      var settings = _deepFilterNetSettings.CurrentSettings;
      _isNoiseReductionEnabled = settings.Enabled;
      _currentModelType = settings.ModelType;
      _attenuationLimit = settings.AttenuationLimit;
      _postFilterBeta = settings.PostFilterBeta;
      _currentPreset = DeterminePresetFromValues(_attenuationLimit, _postFilterBeta);
    }

    // Both subscriptions are removed in Dispose.
    _statusAggregator.StatusChanged += OnStatusChanged;
    if (_deepFilterNetSettings != null) {
      _deepFilterNetSettings.SettingsChanged += OnDeepFilterSettingsChanged;
    }

    _logger.LogInformation("SettingsViewModel initialized");
  }

  /// <summary>
  /// Every enum value, in declaration order, for the model picker.
  /// </summary>
  public IReadOnlyList<DeepFilterNetModelType> AvailableModelTypes { get; } =
      Enum.GetValues<DeepFilterNetModelType>().ToList();

  public IReadOnlyList<NoiseReductionPreset> AvailablePresets { get; } =
      Enum.GetValues<NoiseReductionPreset>().ToList();

  [RelayCommand]
  private async Task CheckForUpdatesAsync() {
    try {
      IsCheckingForUpdates = true;
      UpdateMessage = "Checking for updates...";

      var updateInfo = await _updateService.CheckForUpdatesAsync(default);
      if (updateInfo != null) {
        _currentUpdateInfo = updateInfo;
        UpdateAvailable = true;
        UpdateVersion = updateInfo.Version.ToString();
        UpdateMessage = $"Version {updateInfo.Version} is available";
        return;
      }

      UpdateAvailable = false;
      UpdateMessage = "You're running the latest version";
    } catch (Exception ex) {
      _logger.LogError(ex, "Failed to check for updates");
      UpdateAvailable = false;
      UpdateMessage = "Failed to check for updates";
    } finally {
      IsCheckingForUpdates = false;
    }
  }

  [RelayCommand]
  private async Task InstallUpdateAsync() {
    try {
      if (_currentUpdateInfo == null) {
        UpdateMessage = "No update information available";
        return;
      }

      _logger.LogInformation("Starting update installation...");
      if (await _updateService.InstallUpdateAsync(_currentUpdateInfo, null, default)) {
        UpdateMessage = "Update installed successfully. Please restart the application.";
        return;
      }

      UpdateMessage = "Failed to install update";
    } catch (Exception ex) {
      _logger.LogError(ex, "Failed to install update");
      UpdateMessage = "Failed to install update";
    }
  }

  /// <summary>
  /// Partial hook called by the generated StartWithWindows setter after the value changes.
  /// </summary>
  partial void OnStartWithWindowsChanged(bool value) {
    if (_applyingStartupState) {
      return;
    }
    _startupService.SetEnabled(value);
  }

  /// <summary>
  /// SetProperty returns false for an unchanged value, so nothing is written to the service. The
  /// three visibility properties are computed, so they are notified by hand.
  /// </summary>
  public bool IsNoiseReductionEnabled {
    get => _isNoiseReductionEnabled;
    set {
      if (SetProperty(ref _isNoiseReductionEnabled, value)) {
        // Not awaited. UpdateNoiseReductionAsync catches its own exceptions and reverts the toggle
        // on failure.
        _ = UpdateNoiseReductionAsync(value);
        OnPropertyChanged(nameof(IsModelSelectionVisible));
        OnPropertyChanged(nameof(IsParameterControlsVisible));
        OnPropertyChanged(nameof(IsNoiseReductionActiveBannerVisible));
      }
    }
  }

  public DeepFilterNetModelType CurrentModelType {
    get => _currentModelType;
    set {
      if (SetProperty(ref _currentModelType, value)) {
        OnPropertyChanged(nameof(CurrentModelTypeDescription));
        _ = UpdateModelTypeAsync(value);
      }
    }
  }

  /// <summary>
  /// Text shown for the selected model; any enum value not listed here shows the fallback.
  /// </summary>
  public string CurrentModelTypeDescription => CurrentModelType switch {
    DeepFilterNetModelType.Standard => "Better quality, 30ms delay",
    DeepFilterNetModelType.LowLatency => "Lower delay (10ms), larger model size",
    _ => "Unknown model",
  };

  public bool IsModelSelectionVisible => IsNoiseReductionEnabled && IsNoiseReductionAvailable;

  /// <summary>
  /// The value is clamped before SetProperty, so 40 entered while the field already holds 25 counts
  /// as no change and sends nothing to the service.
  /// </summary>
  public float AttenuationLimit {
    get => _attenuationLimit;
    set {
      var clamped = Math.Clamp(value, AttenuationLimitMin, AttenuationLimitMax);
      if (SetProperty(ref _attenuationLimit, clamped)) {
        OnPropertyChanged(nameof(AttenuationLimitText));
        // A user edit goes through the path that may switch the preset to Custom; a preset
        // application does not.
        if (!_isApplyingPreset) {
          _ = UpdateAttenuationLimitAsync(clamped);
          return;
        }
        _ = UpdateAttenuationLimitWithoutPresetCheckAsync(clamped);
      }
    }
  }

  public float PostFilterBeta {
    get => _postFilterBeta;
    set {
      var clamped = Math.Clamp(value, PostFilterBetaMin, PostFilterBetaMax);
      if (SetProperty(ref _postFilterBeta, clamped)) {
        OnPropertyChanged(nameof(PostFilterBetaText));
        if (!_isApplyingPreset) {
          _ = UpdatePostFilterBetaAsync(clamped);
          return;
        }
        _ = UpdatePostFilterBetaWithoutPresetCheckAsync(clamped);
      }
    }
  }

  public string AttenuationLimitText => $"{AttenuationLimit:F0} dB";

  public string PostFilterBetaText => $"{PostFilterBeta:F3}";

  /// <summary>
  /// A change applies the preset's parameters. If ValuesFor returns no values, the parameters stay
  /// as they are.
  /// </summary>
  public NoiseReductionPreset CurrentPreset {
    get => _currentPreset;
    set {
      if (SetProperty(ref _currentPreset, value)) {
        ApplyPreset(value);
      }
    }
  }

  public bool IsParameterControlsVisible => IsNoiseReductionEnabled && IsNoiseReductionAvailable;

  public bool IsNoiseReductionAvailable => _deepFilterNetSettings != null;

  /// <summary>
  /// Reports false when no processor was supplied. OnStatusChanged re-notifies this property
  /// because it is read live from the processor.
  /// </summary>
  public bool IsNoiseReductionUnavailable => _deepFilterNetProcessor?.IsNoiseReductionUnavailable ?? false;

  public bool IsNoiseReductionActiveBannerVisible => IsNoiseReductionEnabled && !IsNoiseReductionUnavailable;

  /// <summary>
  /// On failure the field is set back to the opposite of the requested value through the field, not
  /// the setter, so the revert starts no second service call. The revert runs on the dispatcher
  /// queue.
  /// </summary>
  private async Task UpdateNoiseReductionAsync(bool enabled) {
    if (_deepFilterNetSettings == null) {
      return;
    }

    try {
      await _deepFilterNetSettings.SetEnabledAsync(enabled);
      _logger.LogInformation("Noise reduction toggled to: {State}", enabled ? "enabled" : "disabled");
    } catch (Exception ex) {
      _logger.LogError(ex, "Failed to update noise reduction settings");
      _dispatcherQueueProvider.DispatcherQueue.TryEnqueue(() => {
        if (_isNoiseReductionEnabled != !enabled) {
          _isNoiseReductionEnabled = !enabled;
          OnPropertyChanged(nameof(IsNoiseReductionEnabled));
          OnPropertyChanged(nameof(IsModelSelectionVisible));
          OnPropertyChanged(nameof(IsParameterControlsVisible));
          OnPropertyChanged(nameof(IsNoiseReductionActiveBannerVisible));
        }
      });
    }
  }

  /// <summary>
  /// After a failure, the service's current model type is taken as the value to go back to. It is
  /// read before the revert is queued.
  /// </summary>
  private async Task UpdateModelTypeAsync(DeepFilterNetModelType modelType) {
    if (_deepFilterNetSettings == null) {
      return;
    }

    try {
      await _deepFilterNetSettings.SetModelTypeAsync(modelType);
      _logger.LogInformation("DeepFilterNet model type changed to: {ModelType}", modelType);
    } catch (Exception ex) {
      _logger.LogError(ex, "Failed to update model type");
      var previousType = _deepFilterNetSettings.CurrentSettings.ModelType;
      _dispatcherQueueProvider.DispatcherQueue.TryEnqueue(() => {
        if (_currentModelType != previousType) {
          _currentModelType = previousType;
          OnPropertyChanged(nameof(CurrentModelType));
          OnPropertyChanged(nameof(CurrentModelTypeDescription));
        }
      });
    }
  }

  /// <summary>
  /// After a successful write, the preset is recomputed from both current values. When they no
  /// longer match the selected preset, it becomes Custom through the field, because the setter
  /// would call ApplyPreset.
  /// </summary>
  private async Task UpdateAttenuationLimitAsync(float value) {
    if (_deepFilterNetSettings == null) {
      return;
    }

    try {
      await _deepFilterNetSettings.SetAttenuationLimitAsync(value);
      _logger.LogInformation("Attenuation limit changed to: {Value} dB", value);
      if (!IsCurrentPresetMatch()) {
        _currentPreset = NoiseReductionPreset.Custom;
        OnPropertyChanged(nameof(CurrentPreset));
      }
    } catch (Exception ex) {
      _logger.LogError(ex, "Failed to update attenuation limit");
      RevertAttenuationLimit();
    }
  }

  private async Task UpdatePostFilterBetaAsync(float value) {
    if (_deepFilterNetSettings == null) {
      return;
    }

    try {
      await _deepFilterNetSettings.SetPostFilterBetaAsync(value);
      _logger.LogInformation("Post-filter beta changed to: {Value}", value);
      if (!IsCurrentPresetMatch()) {
        _currentPreset = NoiseReductionPreset.Custom;
        OnPropertyChanged(nameof(CurrentPreset));
      }
    } catch (Exception ex) {
      _logger.LogError(ex, "Failed to update post-filter beta");
      RevertPostFilterBeta();
    }
  }

  /// <summary>
  /// Used only while a preset is being applied: it writes the value and skips the Custom check, so
  /// the chosen preset stays selected.
  /// </summary>
  private async Task UpdateAttenuationLimitWithoutPresetCheckAsync(float value) {
    if (_deepFilterNetSettings == null) {
      return;
    }

    try {
      await _deepFilterNetSettings.SetAttenuationLimitAsync(value);
      _logger.LogInformation("Attenuation limit changed to: {Value} dB (preset application)", value);
    } catch (Exception ex) {
      _logger.LogError(ex, "Failed to update attenuation limit during preset application");
      RevertAttenuationLimit();
    }
  }

  private async Task UpdatePostFilterBetaWithoutPresetCheckAsync(float value) {
    if (_deepFilterNetSettings == null) {
      return;
    }

    try {
      await _deepFilterNetSettings.SetPostFilterBetaAsync(value);
      _logger.LogInformation("Post-filter beta changed to: {Value} (preset application)", value);
    } catch (Exception ex) {
      _logger.LogError(ex, "Failed to update post-filter beta during preset application");
      RevertPostFilterBeta();
    }
  }

  /// <summary>
  /// Restores the service's stored value. The 0.01 tolerance skips the notification when the field
  /// already holds that value except for float error.
  /// </summary>
  private void RevertAttenuationLimit() {
    var previousValue = _deepFilterNetSettings.CurrentSettings.AttenuationLimit;
    _dispatcherQueueProvider.DispatcherQueue.TryEnqueue(() => {
      if (Math.Abs(_attenuationLimit - previousValue) > 0.01f) {
        _attenuationLimit = previousValue;
        OnPropertyChanged(nameof(AttenuationLimit));
        OnPropertyChanged(nameof(AttenuationLimitText));
      }
    });
  }

  /// <summary>
  /// Same as RevertAttenuationLimit but with a 0.001 tolerance, matching the much smaller range of
  /// this parameter.
  /// </summary>
  private void RevertPostFilterBeta() {
    var previousValue = _deepFilterNetSettings.CurrentSettings.PostFilterBeta;
    _dispatcherQueueProvider.DispatcherQueue.TryEnqueue(() => {
      if (Math.Abs(_postFilterBeta - previousValue) > 0.001f) {
        _postFilterBeta = previousValue;
        OnPropertyChanged(nameof(PostFilterBeta));
        OnPropertyChanged(nameof(PostFilterBetaText));
      }
    });
  }

  /// <summary>
  /// The flag is cleared in finally, so an exception thrown here cannot leave later user edits
  /// bypassing the Custom check. Attenuation is written before beta, and each write starts its own
  /// service call.
  /// </summary>
  private void ApplyPreset(NoiseReductionPreset preset) {
    _isApplyingPreset = true;
    try {
      var values = NoiseReductionPresets.ValuesFor((byte)preset);
      if (values.HasValue) {
        AttenuationLimit = values.Value.AttenuationLimit;
        PostFilterBeta = values.Value.PostFilterBeta;
      }
    } finally {
      _isApplyingPreset = false;
    }
  }

  /// <summary>
  /// Custom never counts as a match, so every successful edit made while Custom is selected
  /// re-assigns Custom and raises a notification again.
  /// </summary>
  private bool IsCurrentPresetMatch() {
    return _currentPreset != NoiseReductionPreset.Custom
        && DeterminePresetFromValues(_attenuationLimit, _postFilterBeta) == _currentPreset;
  }

  /// <summary>
  /// Maps a parameter pair to a preset through NoiseReductionPresets.FromValues; a pair that
  /// matches no named preset depends on what that method returns.
  /// </summary>
  private NoiseReductionPreset DeterminePresetFromValues(float attenuation, float beta) {
    return (NoiseReductionPreset)NoiseReductionPresets.FromValues(attenuation, beta);
  }

  private void OnDeepFilterSettingsChanged(object sender, DeepFilterNetSettings settings) {
    // Checked twice: here, to skip queuing work after Dispose, and again inside the lambda,
    // because Dispose may run before the queued work does.
    if (_disposed) {
      return;
    }

    _dispatcherQueueProvider.DispatcherQueue.TryEnqueue(() => {
      if (_disposed) {
        return;
      }

      // When all four values already match, as when the service echoes this view model's own
      // write, nothing is notified. The 0.0001 tolerance absorbs float rounding.
      if (_isNoiseReductionEnabled == settings.Enabled
          && _currentModelType == settings.ModelType
          && Math.Abs(_attenuationLimit - settings.AttenuationLimit) < 0.0001f
          && Math.Abs(_postFilterBeta - settings.PostFilterBeta) < 0.0001f) {
        return;
      }

      // Fields are assigned directly, so none of the setters' service calls or ApplyPreset run and
      // the update does not loop back to the service.
      _isNoiseReductionEnabled = settings.Enabled;
      _currentModelType = settings.ModelType;
      _attenuationLimit = settings.AttenuationLimit;
      _postFilterBeta = settings.PostFilterBeta;
      _currentPreset = DeterminePresetFromValues(settings.AttenuationLimit, settings.PostFilterBeta);

      OnPropertyChanged(nameof(IsNoiseReductionEnabled));
      OnPropertyChanged(nameof(CurrentModelType));
      OnPropertyChanged(nameof(CurrentModelTypeDescription));
      OnPropertyChanged(nameof(AttenuationLimit));
      OnPropertyChanged(nameof(AttenuationLimitText));
      OnPropertyChanged(nameof(PostFilterBeta));
      OnPropertyChanged(nameof(PostFilterBetaText));
      OnPropertyChanged(nameof(CurrentPreset));
      OnPropertyChanged(nameof(IsModelSelectionVisible));
      OnPropertyChanged(nameof(IsParameterControlsVisible));
      OnPropertyChanged(nameof(IsNoiseReductionActiveBannerVisible));
    });
  }

  /// <summary>
  /// Only the processor-derived properties depend on connection state, so only those are
  /// re-notified.
  /// </summary>
  private void OnStatusChanged(object sender, ConnectionState newState) {
    if (_disposed) {
      return;
    }

    _dispatcherQueueProvider.DispatcherQueue.TryEnqueue(() => {
      if (_disposed) {
        return;
      }
      OnPropertyChanged(nameof(IsNoiseReductionUnavailable));
      OnPropertyChanged(nameof(IsNoiseReductionActiveBannerVisible));
    });
  }

  /// <summary>
  /// Calling it more than once does nothing after the first call. The handlers' _disposed checks
  /// cover events already queued on the dispatcher.
  /// </summary>
  public void Dispose() {
    if (_disposed) {
      return;
    }

    _statusAggregator.StatusChanged -= OnStatusChanged;
    if (_deepFilterNetSettings != null) {
      _deepFilterNetSettings.SettingsChanged -= OnDeepFilterSettingsChanged;
    }

    _disposed = true;
    GC.SuppressFinalize(this);
    _logger.LogInformation("SettingsViewModel disposed");
  }
}
