/*
 * Runs each control job end to end: a ControlApp with a streaming phone over loopback sends one
 * request, and the test waits up to 10 s for feedback echoing that request's id before checking
 * the applied state.
 */
using System.Text.Json;
using Jaldaren.Client.DeepFilterNet;
using Jaldaren.Tests.Core;

namespace Jaldaren.Tests.Control;

/// <summary>
/// Tests in one named collection never run in parallel with each other.
/// </summary>
[Collection("FixedPorts")]
public sealed class ControlJobTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task NoiseReductionRequest_ChangesLiveAndSavedSettings_AndFeedbackEchoesIt()
    {
        await using var app = new ControlApp(new CaptureEndpoint(maxDb: 0));
        await app.StartWithPhoneAsync();

        app.Phone!.SendNcControl(7, enabled: false, model: 0, preset: 2);

        var ack = await app.Phone.WaitForPacketAsync(p => p.RequestIdEcho == 7, Wait);
        Assert.NotNull(ack);
        Assert.Equal((false, (byte)0, (byte)2), (ack.NcEnabled, ack.NcModel, ack.NcPreset));
        var live = app.Settings.CurrentSettings;
        // Model 0 with preset 2 yields the Standard model, an attenuation limit of 20 and a
        // post-filter beta of 0.03.
        Assert.Equal((false, DeepFilterNetModelType.Standard, 20f, 0.03f),
            (live.Enabled, live.ModelType, live.AttenuationLimit, live.PostFilterBeta));
        // The settings written to the temp folder must deserialize to exactly the live settings.
        var saved = File.ReadAllText(Path.Combine(app.SettingsDirectory, "deepfilter_settings.json"));
        Assert.Equal(live, JsonSerializer.Deserialize<DeepFilterNetSettings>(saved));
    }

    [Fact]
    public async Task InputVolumeRequest_SetsTheEndpoint_AndFeedbackCarriesTheTail()
    {
        var endpoint = new CaptureEndpoint(maxDb: 0);
        await using var app = new ControlApp(endpoint);
        await app.StartWithPhoneAsync();

        app.Phone!.SendVolumeControl(9, 35);

        var ack = await app.Phone.WaitForPacketAsync(p => p.VolumeTail?.RequestId == 9, Wait);
        Assert.NotNull(ack);
        Assert.Equal(35, ack.VolumeTail!.Value.VolumePercent);
        Assert.Equal(-96f * 0.65f, endpoint.LevelDb, 3); // 35 % of the stand-in's -96..0 dB taper
        // An endpoint that cannot boost is advertised as protocol version 4.
        Assert.Equal(4, ack.ProtocolVersion);
    }
}
