/*
 * Turns starting with Windows on or off for the current user through a value in the registry Run
 * key that holds the quoted executable path. ApplyDefaultOnce enables it the first time it runs
 * for a user and records a marker under the app key, so later runs leave the user's choice alone.
 * Registry failures are logged and swallowed, so callers never see an exception.
 */
using System;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Jaldaren.Core.Models;
namespace Jaldaren.Core.Services;
public class StartupService : IStartupService
{
    private const string RunKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Jaldaren";

    private const string AppKeyPath = @"SOFTWARE\Jaldaren";
    private const string DefaultAppliedValueName = "AutostartDefaultApplied";

    private readonly ILogger<StartupService> _logger;

    public StartupService(ILogger<StartupService> logger)
    {
        _logger = logger;
    }

    public bool IsEnabled()
    {
        try
        {
            using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            var value = runKey?.GetValue(ValueName) as string;
            // A missing key, a missing value, a non-string value or a blank string all count as
            // disabled.
            return value != null && !string.IsNullOrWhiteSpace(value);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the Run key");
            return false;
        }
    }

    public void SetEnabled(bool enabled)
    {
        try
        {
            // CreateSubKey opens the key for writing and creates it if it is absent.
            using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (runKey == null)
            {
                _logger.LogWarning("Could not open the Run key for writing");
                return;
            }

            if (enabled)
            {
                // The quotes keep a path that contains spaces together as one command when it is
                // launched at login.
                runKey.SetValue(ValueName, $"\"{GetExecutablePath()}\"");
                _logger.LogInformation("Enabled start with Windows");
            }
            else
            {
                // Disabling when no value exists is not treated as an error.
                runKey.DeleteValue(ValueName, throwOnMissingValue: false);
                _logger.LogInformation("Disabled start with Windows");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to set start with Windows to {Enabled}", enabled);
        }
    }

    public void ApplyDefaultOnce()
    {
        try
        {
            using var appKey = Registry.CurrentUser.CreateSubKey(AppKeyPath);
            if (appKey == null)
            {
                _logger.LogWarning("Could not open the app key to apply the autostart default");
                return;
            }

            if (appKey.GetValue(DefaultAppliedValueName) != null)
                return;

            // SetEnabled catches its own failures, so the marker is written even if enabling did
            // not succeed.
            SetEnabled(true);
            appKey.SetValue(DefaultAppliedValueName, 1);
            _logger.LogInformation("Applied the autostart default for this user");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply the autostart default");
        }
    }

    /// <summary>
    /// Throws when the main module has no file name; the catch in SetEnabled logs that failure.
    /// </summary>
    private static string GetExecutablePath()
    {
        var path = Process.GetCurrentProcess().MainModule?.FileName;
        if (path == null)
            throw new InvalidOperationException("Cannot determine the executable path");
        return path;
    }
}
