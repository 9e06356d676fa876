/*
 * Tests DriverService against native device exports reached through P/Invoke. Device flips test
 * switches in the kernel32 and cfgmgr32 exports, reads back the bytes the capture side consumed,
 * and polls with a timeout. Each test connects the service, writes generated audio into the ring,
 * and checks ring positions, diagnostics counters and the captured bytes. The constructor turns
 * capture on and clears the captured bytes, and DisposeAsync restores the device and capture, so
 * every test starts from the same device state.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Jaldaren.Core.Models;
using Jaldaren.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jaldaren.Tests.Core;

/// <summary>Test exports of the device stand-ins (stubs/native/kernel32.c and cfgmgr32.c).</summary>
internal static class Device
{
    [DllImport("kernel32.dll")] public static extern void JaldarenStub_SetCapture(int run);
    [DllImport("kernel32.dll")] private static extern unsafe ulong JaldarenStub_Captured(byte* dst, ulong max);
    [DllImport("kernel32.dll")] public static extern void JaldarenStub_ResetCaptured();
    [DllImport("kernel32.dll")] public static extern uint JaldarenStub_LagMultiplier();
    [DllImport("kernel32.dll")] private static extern void JaldarenStub_SetPresent(int on);
    [DllImport("cfgmgr32.dll")] private static extern void CfgMgrStub_SetPresent(int on);

    /// <summary>
    /// A null buffer with length 0 copies nothing and only returns how many bytes have been
    /// captured so far.
    /// </summary>
    public static unsafe ulong CapturedCount => JaldarenStub_Captured(null, 0);

    public static unsafe byte[] Captured(int count)
    {
        var bytes = new byte[count];
        // The array is pinned so the native side can copy up to count captured bytes straight into
        // it.
        fixed (byte* p = bytes) JaldarenStub_Captured(p, (ulong)count);
        return bytes;
    }

    /// <summary>Removes or re-adds the device: its device object first, then its device node.</summary>
    public static void SetPresent(bool on)
    {
        JaldarenStub_SetPresent(on ? 1 : 0);
        CfgMgrStub_SetPresent(on ? 1 : 0);
    }

    public static async Task Until(Func<bool> condition)
    {
        // Checks the condition every 5 ms and fails the test once 5 seconds pass without it
        // becoming true.
        for (var clock = Stopwatch.StartNew(); !condition(); await Task.Delay(5))
            Assert.True(clock.ElapsedMilliseconds < 5000, "timed out");
    }
}

internal sealed class ErrorLog : ILoggingService
{
    public List<JaldarenError> Errors { get; } = [];
    public void LogError(JaldarenError error) => Errors.Add(error);
}

/// <summary>
/// DisableParallelization keeps this collection from running at the same time as any other, since
/// the device state and the environment variables are process-wide.
/// </summary>
[CollectionDefinition("DriverDevice", DisableParallelization = true)]
public sealed class DriverDeviceCollection;

[Collection("DriverDevice")]
public sealed class DriverServiceTests : IAsyncLifetime
{
    private readonly ErrorLog _log = new();
    private readonly DriverService _driver;

    public DriverServiceTests()
    {
        // Capture starts on and the captured count starts at zero, so CapturedCount sees only this
        // test's bytes.
        Device.JaldarenStub_SetCapture(1);
        Device.JaldarenStub_ResetCaptured();
        _driver = new DriverService(NullLogger<DriverService>.Instance, _log);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        await _driver.DisposeAsync();
        // Re-adds the device and re-enables capture in case the test removed or paused them.
        Device.SetPresent(true);
        Device.JaldarenStub_SetCapture(1);
    }

    /// <summary>
    /// Byte i is i*7 + seed + i/251. The i/251 term shifts the pattern every 251 bytes, so it does
    /// not simply repeat every 256 bytes and a block read from a wrong offset does not compare
    /// equal.
    /// </summary>
    private static byte[] Audio(int length, int seed) =>
        Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed + i / 251)).ToArray();

    [Fact]
    public async Task AudioWrittenToTheRingReachesTheCaptureSide()
    {
        Assert.True(await _driver.ConnectAsync());
        // 38400 bytes is 100 ms at the 384 bytes per millisecond the test divides by. The
        // 65536-byte ring is about 170.7 ms.
        var audio = Audio(38400, 1);

        Assert.Equal(38400u, await _driver.WriteAudioDataAsync(audio));
        await Device.Until(() => Device.CapturedCount >= 38400);

        Assert.Equal(audio, Device.Captured(38400));
        var diag = _driver.TryGetDriverDiagnostics()!.Value;
        Assert.True(diag.BytesCopied >= 38400 && diag.FillCount >= 10);
        // Once capture has drained everything, occupancy is 0 ms.
        Assert.Equal(0.0, _driver.GetRingBufferOccupancyMs());
        Assert.Equal(65536 / 384.0, _driver.GetRingBufferSizeMs());

        await _driver.DisconnectAsync();
        Assert.False(_driver.IsConnected);
        Assert.Equal(0u, await _driver.WriteAudioDataAsync(audio));
        // This is the only logged error, so the earlier connect and write logged none.
        Assert.Equal("Driver not connected", Assert.Single(_log.Errors).UserMessage);
    }

    [Fact]
    public async Task WritesStopAtAFullRingKeepWholeFramesAndWrapAround()
    {
        // With capture paused nothing drains, so the ring fills up.
        Device.JaldarenStub_SetCapture(0);
        Assert.True(await _driver.ConnectAsync());
        var before = _driver.TryGetDriverDiagnostics()!.Value;
        var first = Audio(70000, 2);

        // One byte stays free, so 65535 bytes fit; whole 8-byte frames of them are written.
        Assert.Equal(65528u, await _driver.WriteAudioDataAsync(first));
        // 65535 − 65528 leaves 7 free bytes, which is less than one 8-byte frame, so the repeat
        // write accepts nothing.
        Assert.Equal(0u, await _driver.WriteAudioDataAsync(first));
        // The snapshot expects 65528 bytes filled, the read side at 0, and 65528 / 384 ≈ 170.6 ms
        // buffered.
        Assert.Equal(new RingSnapshot(true, 65528, 0, 65528 / 384.0), _driver.GetRingSnapshot());
        Assert.Equal(65528 / 384.0, _driver.GetRingBufferOccupancyMs());

        Device.JaldarenStub_SetCapture(1);
        // Waiting until the read side reaches 65528 empties the ring before the next write.
        await Device.Until(() => _driver.GetRingSnapshot().ReadPos == 65528);
        var second = Audio(1001, 3);
        // 1001 bytes round down to 1000, which is 125 whole frames. They start at offset 65528, so
        // 8 bytes land at the ring's end and 992 wrap to its start; the Concat check verifies this
        // byte for byte.
        Assert.Equal(1000u, await _driver.WriteAudioDataAsync(second));
        // A 383-byte write is expected to be refused as a whole rather than cut to 376 bytes.
        Assert.Equal(0u, await _driver.WriteAudioDataAsync(second.AsMemory(0, 383)));
        await Device.Until(() => Device.CapturedCount >= 66528);

        Assert.Equal(first[..65528].Concat(second[..1000]), Device.Captured(66528));
        var after = _driver.TryGetDriverDiagnostics()!.Value;
        // The counters are compared with the values read before the first write. The test expects
        // exactly one pin transition and at least one new fill underrun.
        Assert.Equal(1ul, after.PinTransitions - before.PinTransitions);
        Assert.True(after.FillUnderruns > before.FillUnderruns);
    }

    [Fact]
    public async Task ResetDropsBufferedAudioAndPerformanceModeSetsTheLagMultiplier()
    {
        Device.JaldarenStub_SetCapture(0);
        Assert.True(await _driver.ConnectAsync());
        var resets = _driver.TryGetDriverDiagnostics()!.Value.RingResets;
        await _driver.WriteAudioDataAsync(Audio(3840, 4));

        // Reset empties the ring, putting both positions at 0, and increments RingResets by
        // exactly one. The full 3840 bytes then fit again.
        Assert.True(await _driver.ResetBufferAsync());
        Assert.Equal(new RingSnapshot(true, 0, 0, 0), _driver.GetRingSnapshot());
        Assert.Equal(resets + 1, _driver.TryGetDriverDiagnostics()!.Value.RingResets);
        Assert.Equal(3840u, await _driver.WriteAudioDataAsync(Audio(3840, 5)));

        Assert.True(await _driver.SetPerformanceModeAsync(PerformanceMode.LowLatency));
        // LowLatency must reach the device as lag multiplier 784. An undefined PerformanceMode
        // value throws ArgumentException.
        Assert.Equal(784u, Device.JaldarenStub_LagMultiplier());
        await Assert.ThrowsAsync<ArgumentException>(() => _driver.SetPerformanceModeAsync((PerformanceMode)7));
    }

    [Fact]
    public async Task DisposingAConnectedServiceReleasesTheDeviceAndItsRing()
    {
        Assert.True(await _driver.ConnectAsync());
        // Disposing while connected must release the device, or the second service could not
        // connect.
        await _driver.DisposeAsync();

        await using var next = new DriverService(NullLogger<DriverService>.Instance, _log);
        Assert.True(await next.ConnectAsync());
    }

    [Fact]
    public async Task MissingOrRemovedDeviceLeavesTheServiceDisconnected()
    {
        Device.SetPresent(false);
        // Connecting with no device fails and logs one Critical error. Calls that need the device
        // then throw InvalidOperationException instead of returning false.
        Assert.False(await _driver.ConnectAsync());
        var error = Assert.Single(_log.Errors);
        Assert.Equal((ErrorSeverity.Critical, "Jaldaren driver not found"), (error.Severity, error.UserMessage));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _driver.ResetBufferAsync());

        Device.SetPresent(true);
        Assert.True(await _driver.ConnectAsync());
        // Removing the device while connected drops the connection and invalidates the ring
        // snapshot with no call on the service. Re-adding the device allows a fresh connection and
        // full writes.
        Device.SetPresent(false);
        Assert.False(_driver.IsConnected);
        Assert.False(_driver.GetRingSnapshot().Valid);

        Device.SetPresent(true);
        Assert.True(await _driver.ConnectAsync());
        Assert.Equal(3840u, await _driver.WriteAudioDataAsync(Audio(3840, 6)));
    }
}
