/*
 * Tests EndpointVolumeService with CaptureEndpoint. That class keeps a master level in dB, maps it
 * to a 0..1 scalar on a linear taper, and passes each change to the registered callback as an
 * unmanaged notification block. Each test hands the service a locator delegate; the service
 * locates the endpoint, registers for notifications, and converts between its volume and the
 * endpoint's dB range. FailWith makes every call return an error HRESULT, so a test can check that
 * the service unregisters from a failing endpoint and does not locate it again at once.
 */
using System.Runtime.InteropServices;
using Jaldaren.Core.Audio;
using Jaldaren.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jaldaren.Tests.Core;

/// <summary>
/// Stand-in for the Jaldaren capture endpoint's IAudioEndpointVolume (Windows Core Audio): a level in dB
/// from -96 dB up to <paramref name="maxDb"/> on a linear scalar taper; every change is echoed to the
/// registered callback with the writer's event context, as Windows does.
/// </summary>
internal sealed class CaptureEndpoint(float maxDb) : IAudioEndpointVolume
{
    private const float MinDb = -96f;
    private const int E_NOTIMPL = unchecked((int)0x80004001), E_INVALIDARG = unchecked((int)0x80070057);
    private IAudioEndpointVolumeCallback? _callback;

    public float LevelDb { get; private set; } = -42f;
    /// <summary>The HRESULT every call returns while set, like a device invalidated by a driver restart.</summary>
    public int FailWith { get; set; }
    public int Unregistered { get; private set; }
    /// <summary>
    /// The taper is linear in dB. With maxDb 12 the range is 108 dB, so 0 dB gives 96 / 108 ≈ 0.889
    /// and the initial −42 dB gives 54 / 108 = 0.5.
    /// </summary>
    private float Scalar => (LevelDb - MinDb) / (maxDb - MinDb);

    /// <summary>Another application moves the slider.</summary>
    public void SetExternally(float scalar)
    {
        var context = Guid.NewGuid();
        SetMasterVolumeLevelScalar(scalar, ref context);
    }

    private int Change(float db, Guid context)
    {
        if (FailWith != 0) return FailWith;
        // FailWith takes precedence over the range check. An out-of-range level leaves LevelDb
        // unchanged and notifies no one.
        if (db < MinDb || db > maxDb) return E_INVALIDARG;
        LevelDb = db;
        // The callback receives a pointer to this block, which is freed as soon as OnNotify
        // returns.
        var data = Marshal.AllocHGlobal(Marshal.SizeOf<AudioVolumeNotificationData>());
        Marshal.StructureToPtr(new AudioVolumeNotificationData { EventContext = context, MasterVolume = Scalar }, data, false);
        _callback?.OnNotify(data);
        Marshal.FreeHGlobal(data);
        return 0;
    }

    /// <summary>
    /// Registration returns FailWith, so a failing endpoint also fails registration. Unregistering
    /// clears the callback and counts the call for the tests.
    /// </summary>
    public int RegisterControlChangeNotify(IAudioEndpointVolumeCallback notify) { _callback = notify; return FailWith; }
    public int UnregisterControlChangeNotify(IAudioEndpointVolumeCallback notify) { _callback = null; Unregistered++; return 0; }
    public int SetMasterVolumeLevel(float levelDb, ref Guid eventContext) => Change(levelDb, eventContext);
    public int SetMasterVolumeLevelScalar(float level, ref Guid eventContext) =>
        level is < 0 or > 1 ? E_INVALIDARG : Change(MinDb + level * (maxDb - MinDb), eventContext);
    public int GetMasterVolumeLevel(out float levelDb) { levelDb = LevelDb; return FailWith; }
    public int GetMasterVolumeLevelScalar(out float level) { level = Scalar; return FailWith; }
    public int GetMute(out bool mute) { mute = false; return FailWith; }
    public int GetVolumeRange(out float minDb, out float maxDb_, out float incrementDb) { (minDb, maxDb_, incrementDb) = (MinDb, maxDb, 0.5f); return FailWith; }
    public int GetChannelCount(out uint channelCount) { channelCount = 2; return FailWith; }
    public int SetChannelVolumeLevel(uint channel, float levelDb, ref Guid eventContext) => E_NOTIMPL;
    public int SetChannelVolumeLevelScalar(uint channel, float level, ref Guid eventContext) => E_NOTIMPL;
    public int GetChannelVolumeLevel(uint channel, out float levelDb) { levelDb = 0; return E_NOTIMPL; }
    public int GetChannelVolumeLevelScalar(uint channel, out float level) { level = 0; return E_NOTIMPL; }
    public int SetMute(bool mute, ref Guid eventContext) => E_NOTIMPL;
    public int GetVolumeStepInfo(out uint step, out uint stepCount) { step = stepCount = 0; return E_NOTIMPL; }
    public int VolumeStepUp(ref Guid eventContext) => E_NOTIMPL;
    public int VolumeStepDown(ref Guid eventContext) => E_NOTIMPL;
    public int QueryHardwareSupport(out uint hardwareSupportMask) { hardwareSupportMask = 0; return E_NOTIMPL; }
}

public sealed class EndpointVolumeServiceTests
{
    /// <summary>
    /// The middle value is the 5 s interval the failing-endpoint test relies on before the service
    /// may locate the endpoint again.
    /// </summary>
    private static readonly EndpointVolumeService.Tuning Patient =
        new(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(1));

    private static EndpointVolumeService Service(Func<IAudioEndpointVolume?> locate) =>
        new(NullLogger<EndpointVolumeService>.Instance, locate, Patient);

    [Fact]
    public void VolumeIsSetAndReadWithBoostClampedToUnity()
    {
        var endpoint = new CaptureEndpoint(maxDb: 12);
        using var service = Service(() => endpoint);

        // On a 12 dB-boost endpoint, 0.5 reads back as 50 percent, so the percent follows the
        // scalar rather than the dB level.
        Assert.True(service.TrySetVolume(0.5f));
        Assert.Equal((byte)50, service.TryGetVolumePercent());
        Assert.False(service.CannotBoost);

        // Full volume stops at 0 dB instead of +12 dB, so the scalar reads back as 96 / 108 ≈
        // 0.889, which is 89 percent.
        Assert.True(service.TrySetVolume(1.0f));
        Assert.Equal(0f, endpoint.LevelDb);
        Assert.Equal((byte)89, service.TryGetVolumePercent());

        // An outside change to 0.25 sets −96 + 0.25 × 108 = −69 dB, and the service reads 25
        // percent through the notification.
        endpoint.SetExternally(0.25f);
        Assert.Equal((byte)25, service.TryGetVolumePercent());
        Assert.False(service.TryGetMuted());
    }

    [Fact]
    public void AnEndpointWithoutBoostRangeReachesFullScale()
    {
        using var service = Service(() => new CaptureEndpoint(maxDb: 0));

        // With maxDb 0 there is no boost range, so 1.4 is capped at full scale, 100 percent, and
        // CannotBoost becomes true.
        Assert.True(service.TrySetVolume(1.4f));
        Assert.Equal((byte)100, service.TryGetVolumePercent());
        Assert.True(service.CannotBoost);
    }

    [Fact]
    public void AMissingOrFailingEndpointGivesNoValue()
    {
        // When the locator returns null, setting fails and both readings are null instead of
        // throwing.
        using (var missing = Service(() => null))
        {
            Assert.False(missing.TrySetVolume(0.5f));
            Assert.Null(missing.TryGetVolumePercent());
            Assert.Null(missing.CannotBoost);
        }

        var endpoint = new CaptureEndpoint(maxDb: 0);
        var located = 0;
        using var service = Service(() => { located++; return endpoint; });
        Assert.True(service.TrySetVolume(0.5f));
        endpoint.FailWith = unchecked((int)0x88890004); // AUDCLNT_E_DEVICE_INVALIDATED

        // The failing write makes the service unregister its callback once. Clearing FailWith does
        // not help before the retry interval, so the locator has still run only once.
        Assert.False(service.TrySetVolume(0.7f));
        Assert.Equal(1, endpoint.Unregistered);
        endpoint.FailWith = 0;
        Assert.Null(service.TryGetVolumePercent()); // re-locating waits for the 5 s retry interval
        Assert.Equal((1, null), (located, service.CannotBoost));
    }
}
