using System.Text.Json;
using Jaldaren.Client.DeepFilterNet;
using Jaldaren.Client.ViewModels;
using Jaldaren.Core.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Jaldaren.Client.Services;

/// <summary>
/// Service for managing DeepFilterNet settings with live updates and persistence.
/// </summary>
public class DeepFilterNetSettingsService : IHostedService
{
    private readonly IOptionsMonitor<DeepFilterNetSettings> _optionsMonitor;
    private readonly ILogger<DeepFilterNetSettingsService> _logger;
    private readonly ITelemetryService _telemetry;
    private readonly string _settingsPath;
    private DeepFilterNetSettings _currentSettings;

    /// <summary>
    /// Event raised when settings are changed.
    /// </summary>
    public event EventHandler<DeepFilterNetSettings>? SettingsChanged;

    /// <summary>
    /// Gets the current DeepFilterNet settings.
    /// </summary>
    public DeepFilterNetSettings CurrentSettings => _currentSettings;

    /// <summary>
    /// Initializes a new instance of the <see cref="DeepFilterNetSettingsService"/> class.
    /// </summary>
    /// <param name="optionsMonitor">The options monitor.</param>
    /// <param name="logger">The logger instance.</param>
    public DeepFilterNetSettingsService(
        IOptionsMonitor<DeepFilterNetSettings> optionsMonitor,
        ILogger<DeepFilterNetSettingsService> logger,
        ITelemetryService telemetry,
        string? settingsDirectory = null)
    {
        _optionsMonitor = optionsMonitor;
        _logger = logger;
        _telemetry = telemetry;
        // Starts from the configured options; LoadSettingsAsync replaces them with the saved file
        // when one exists.
        _currentSettings = _optionsMonitor.CurrentValue;

        var directory = settingsDirectory
                        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jaldaren");
        // CreateDirectory does nothing if the folder already exists, so constructing the service
        // repeatedly is fine.
        Directory.CreateDirectory(directory);
        _settingsPath = Path.Combine(directory, "deepfilter_settings.json");
    }

    /// <summary>
    /// Starts the settings service and loads saved configuration.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await LoadSettingsAsync();
    }

    /// <summary>
    /// Stops the settings service.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Applies the given values under a lock, clamping them to their valid ranges,
    /// and persists only when a real change occurs. Null parameters retain the
    /// current value.
    /// </summary>
    /// <returns>True when nothing changed, or when the updated settings were persisted.</returns>
    public async Task<bool> ApplyPatchAsync(
        bool? enabled = null,
        DeepFilterNetModelType? modelType = null,
        float? attenuationLimit = null,
        float? postFilterBeta = null)
    {
        await _applyLock.WaitAsync();
        try
        {
            var previous = _currentSettings;
            // A with-expression builds a new record, so readers of CurrentSettings see either the
            // old or the new settings, never a half-updated one.
            var updated = previous with
            {
                Enabled = enabled ?? previous.Enabled,
                ModelType = modelType ?? previous.ModelType,
                AttenuationLimit = Math.Clamp(attenuationLimit ?? previous.AttenuationLimit,
                    SettingsViewModel.AttenuationLimitMin, SettingsViewModel.AttenuationLimitMax),
                PostFilterBeta = Math.Clamp(postFilterBeta ?? previous.PostFilterBeta,
                    SettingsViewModel.PostFilterBetaMin, SettingsViewModel.PostFilterBetaMax)
            };
            // Records compare by value, so a patch that changes nothing, including one clamped
            // back to the same value, skips the disk write and change events.
            if (updated == previous)
            {
                return true;
            }

            // The in-memory settings change even if saving fails, and the method then returns
            // false.
            _currentSettings = updated;
            var persisted = await SaveSettingsAsync();
            TrackChanges(previous, updated);
            // Handlers run on the caller's thread while the lock is still held.
            SettingsChanged?.Invoke(this, updated);
            return persisted;
        }
        finally
        {
            _applyLock.Release();
        }
    }
    /// <summary>
    /// Allows one patch at a time, so two callers cannot each read the same previous settings and
    /// overwrite each other's change.
    /// </summary>
    private readonly SemaphoreSlim _applyLock = new(1, 1);

    /// <summary>
    /// Updates the enabled state; patches only that one value through the shared
    /// locked path so no concurrent caller can make it a stale broad write.
    /// </summary>
    public Task SetEnabledAsync(bool enabled)
    {
        return ApplyPatchAsync(enabled: enabled);
    }

    /// <summary>
    /// Updates the attenuation limit (10-25 dB).
    /// </summary>
    public Task SetAttenuationLimitAsync(float value)
    {
        return ApplyPatchAsync(attenuationLimit: value);
    }

    /// <summary>
    /// Updates the post-filter beta (0.0-0.05).
    /// </summary>
    public Task SetPostFilterBetaAsync(float value)
    {
        return ApplyPatchAsync(postFilterBeta: value);
    }

    /// <summary>
    /// Updates the DeepFilterNet model type (takes effect on next audio stream restart).
    /// </summary>
    public Task SetModelTypeAsync(DeepFilterNetModelType modelType)
    {
        return ApplyPatchAsync(modelType: modelType);
    }

    /// <summary>
    /// Emits a settings-changed telemetry event and a readable per-setting log line
    /// for anything that differs from the previous value.
    /// </summary>
    private void TrackChanges(DeepFilterNetSettings previous, DeepFilterNetSettings updated)
    {
        if (previous.Enabled != updated.Enabled)
        {
            _logger.LogInformation(
                "DeepFilterNet noise reduction changed from {Previous} to {Current}",
                previous.Enabled ? "enabled" : "disabled",
                updated.Enabled ? "enabled" : "disabled");
            TrackSettingChanged("enabled", updated.Enabled ? "true" : "false");
        }

        if (previous.ModelType != updated.ModelType)
        {
            _logger.LogInformation(
                "DeepFilterNet model type changed from {Previous} to {Current}",
                previous.ModelType,
                updated.ModelType);
            TrackSettingChanged("model_type", updated.ModelType.ToString());
        }

        if (previous.AttenuationLimit != updated.AttenuationLimit)
        {
            TrackSettingChanged(
                "attenuation_limit",
                updated.AttenuationLimit.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        if (previous.PostFilterBeta != updated.PostFilterBeta)
        {
            TrackSettingChanged(
                "post_filter_beta",
                updated.PostFilterBeta.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    private void TrackSettingChanged(string key, string value)
    {
        // Telemetry failures are logged at debug level only, so they never break a settings
        // change.
        try
        {
            _telemetry.TrackEvent(
                "WINDOWS_SETTINGS_CHANGED",
                new Dictionary<string, string>
                {
                    ["setting_key"] = key,
                    ["setting_value"] = value
                });
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to emit settings-changed telemetry");
        }
    }

    /// <summary>
    /// Loads settings from persistent storage.
    /// </summary>
    private async Task LoadSettingsAsync()
    {
        try
        {
            if (File.Exists(_settingsPath))
            {
                var json = await File.ReadAllTextAsync(_settingsPath);
                // Loaded values are not clamped, so a hand-edited file can hold values outside the
                // ranges ApplyPatchAsync enforces.
                var settings = JsonSerializer.Deserialize<DeepFilterNetSettings>(json);

                if (settings != null)
                {
                    _currentSettings = settings;
                    _logger.LogInformation("Loaded DeepFilterNet settings from {Path}", _settingsPath);
                    _logger.LogInformation(
                        "Settings loaded - Enabled: {Enabled}, ModelType: {ModelType}, AttenuationLimit: {Limit}, PostFilterBeta: {Beta}",
                        _currentSettings.Enabled,
                        _currentSettings.ModelType,
                        _currentSettings.AttenuationLimit,
                        _currentSettings.PostFilterBeta);
                }
            }
            else
            {
                _logger.LogInformation(
                    "No saved DeepFilterNet settings found, using defaults - Enabled: {Enabled}, ModelType: {ModelType}",
                    _currentSettings.Enabled,
                    _currentSettings.ModelType);
            }
        }
        catch (Exception ex)
        {
            // Any read or parse error keeps the configured defaults.
            _logger.LogError(ex, "Failed to load DeepFilterNet settings");
        }
    }

    /// <summary>
    /// Saves current settings to persistent storage.
    /// </summary>
    /// <returns>True when this service's settings file was successfully written.</returns>
    private async Task<bool> SaveSettingsAsync()
    {
        try
        {
            var json = JsonSerializer.Serialize(_currentSettings, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(_settingsPath, json);
            _logger.LogDebug("Saved DeepFilterNet settings to {Path}", _settingsPath);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save DeepFilterNet settings");
            return false;
        }
    }
}
