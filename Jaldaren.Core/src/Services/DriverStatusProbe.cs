using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Jaldaren.Core.Services;

/// <summary>
/// One read of the host's driver state, produced by <see cref="DriverStatusProbe"/>.
/// </summary>
public sealed record DriverStatusSnapshot(
    bool DriverPresent,
    // Null when no version was recorded.
    string? DriverVersion,
    bool DevicePresent,
    bool LegacyDriverPresent);

/// <summary>
/// Reads whether the split driver is installed and started.
///
/// The installer records a machine marker,
/// <c>HKLM\SOFTWARE\JaldaRen\DriverV2</c> (Installed = 1 or 0,
/// Version = the bundled version). Device presence is asked of <c>cfgmgr32</c>, both for
/// the current node and for the legacy node that signals a pending replacement.
///
/// Returns null when the marker is unreadable or cfgmgr32 cannot be queried. A healthy probe
/// that simply finds nothing returns a snapshot of falses.
/// </summary>
public sealed class DriverStatusProbe : IDriverStatusProbe
{
    private const string InstallMarkerKey = @"SOFTWARE\JaldaRen\DriverV2";
    private const string CurrentHardwareId = @"ROOT\JaldarenV2";
    private const string LegacyHardwareId = @"ROOT\JaldaRen";

    private const uint CM_GETIDLIST_FILTER_ENUMERATOR = 0x00000001;
    private const uint CM_LOCATE_DEVNODE_NORMAL = 0x00000000;
    private const uint DN_STARTED = 0x00000008;
    private const int CR_SUCCESS = 0;
    private const int CR_NO_SUCH_DEVNODE = 13;

    [System.Runtime.InteropServices.DllImport("cfgmgr32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int CM_Get_Device_ID_List_Size(out uint pulLen, string pszFilter, uint ulFlags);

    [System.Runtime.InteropServices.DllImport("cfgmgr32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int CM_Get_Device_ID_List(string pszFilter, char[] buffer, uint bufferLen, uint ulFlags);

    [System.Runtime.InteropServices.DllImport("cfgmgr32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int CM_Locate_DevNode(out uint pdnDevInst, string pDeviceID, uint ulFlags);

    [System.Runtime.InteropServices.DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_DevNode_Status(out uint pulStatus, out uint pulProblemNumber, uint dnDevInst, uint ulFlags);

    public DriverStatusSnapshot? Read()
    {
        // All three queries run before the null check, so each one is always attempted even when
        // an earlier one has failed.
        var marker = ReadInstallMarker();
        var device = IsDeviceStarted(CurrentHardwareId);
        var legacy = HasDeviceNode(LegacyHardwareId);

        // Any unknown part voids the snapshot, so callers never mix a real answer with a guessed
        // false.
        if (marker is null || device is null || legacy is null)
        {
            return null;
        }

        return new DriverStatusSnapshot(marker.Value.Present, marker.Value.Version, device.Value, legacy.Value);
    }

    /// <summary>
    /// Reads the v2 install marker. Absence is a definite "not installed" answer, not a
    /// failed read: the healthy probe that finds nothing still returns a snapshot of falses.
    /// </summary>
    private static (bool Present, string? Version)? ReadInstallMarker()
    {
        // The 64-bit view is opened explicitly so a 32-bit process reads the same marker instead
        // of the redirected WOW6432Node copy.
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var marker = hklm.OpenSubKey(InstallMarkerKey);
        return marker is null
            ? (false, null)
            : InterpretMarker(marker.GetValue("Installed"), marker.GetValue("Version"));
    }

    /// <summary>
    /// The marker's Installed value is only meaningful as 1. 0 is an explicit not-installed
    /// state; anything else is not evidence of a consistent installer state and reads back as
    /// a failed read rather than a guessed "false".
    /// </summary>
    public static (bool Present, string? Version)? InterpretMarker(object? installedValue, object? versionValue)
    {
        // A REG_DWORD comes back boxed as int; a string "1" or a QWORD fails this test and yields
        // null.
        if (installedValue is not int installed || installed is not (0 or 1))
        {
            return null;
        }

        var version = versionValue as string;
        // Blank or non-string versions become null, matching the snapshot's rule that null means
        // none recorded.
        return (installed == 1, string.IsNullOrWhiteSpace(version) ? null : version);
    }

    /// <summary>
    /// Installed and actually able to service a capture: every instance has to be started
    /// with no problem code. Returns null when cfgmgr32 could not be queried.
    /// </summary>
    private static bool? IsDeviceStarted(string hardwareId)
    {
        var instanceIds = EnumerateInstanceIds(hardwareId);
        if (instanceIds is null)
        {
            return null;
        }

        if (instanceIds.Count == 0)
        {
            return false;
        }

        var states = instanceIds.Select(IsDevnodeStarted).ToList();
        // One unreadable instance makes the whole answer unknown rather than letting the started
        // ones decide; every instance must be started for true.
        return states.Any(started => started is null) ? null : states.All(started => started!.Value);
    }

    /// <summary>
    /// Presence of any instance under <paramref name="hardwareId"/>.
    /// </summary>
    private static bool? HasDeviceNode(string hardwareId) =>
        EnumerateInstanceIds(hardwareId) is { } ids ? ids.Count > 0 : null;

    /// <summary>
    /// Enumerates instance IDs under the enumerator <paramref name="hardwareId"/>, keeping
    /// those that start with it. Returns null when the list query itself fails, never when
    /// zero instances exist.
    /// </summary>
    private static List<string>? EnumerateInstanceIds(string hardwareId)
    {
        if (CM_Get_Device_ID_List_Size(out var listLength, hardwareId, CM_GETIDLIST_FILTER_ENUMERATOR) != CR_SUCCESS)
        {
            return null;
        }

        // A single-character length is just the final terminator of an empty list, so zero
        // instances is reported without a second call.
        if (listLength <= 1)
        {
            return [];
        }

        // The size is counted in characters and includes both terminators, so the buffer holds the
        // whole list.
        var buffer = new char[listLength];
        if (CM_Get_Device_ID_List(hardwareId, buffer, listLength, CM_GETIDLIST_FILTER_ENUMERATOR) != CR_SUCCESS)
        {
            return null;
        }

        // The list is double-null terminated: nul-separated IDs, with an empty final entry.
        var prefix = hardwareId + "\\";
        // Splitting keeps the empty entries after the last ID; the prefix filter drops them, and
        // also drops any ID that merely shares the enumerator name, such as ROOT\JaldaRen
        // matching ROOT\JaldarenV2 without the backslash.
        return new string(buffer).Split('\0', StringSplitOptions.None)
            .Where(id => id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    private static bool? IsDevnodeStarted(string instanceId)
    {
        var locateResult = CM_Locate_DevNode(out var devInst, instanceId, CM_LOCATE_DEVNODE_NORMAL);
        // A node that vanished between listing and locating counts as not started, not as a failed
        // query.
        if (locateResult == CR_NO_SUCH_DEVNODE)
        {
            return false;
        }

        if (locateResult != CR_SUCCESS)
        {
            return null;
        }

        var statusResult = CM_Get_DevNode_Status(out var status, out var problem, devInst, 0);
        // The node can also disappear between locating and the status call; treat it the same way.
        if (statusResult == CR_NO_SUCH_DEVNODE)
        {
            return false;
        }

        if (statusResult != CR_SUCCESS)
        {
            return null;
        }

        // Started alone is not enough: a node with a problem code cannot service a capture.
        return (status & DN_STARTED) != 0 && problem == 0;
    }
}
