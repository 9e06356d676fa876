// Stand-in for the Android phone, command line: streams a tone or a WAV file to the desktop and
// prints the beacons/feedback it receives; optionally sends NC / input-volume requests.
//   Jaldaren.Phone <host> [--tone HZ | --wav PATH] [--seconds S] [--audio-port 37719]
//                  [--listen-port 37718] [--control-port 37720] [--nc on|off] [--volume 0-100]
using System.Net;
using Jaldaren.Phone;

// Parses a host address and flag/value pairs, starts a PhoneSimulator, streams a tone or WAV file,
// and waits up to 5 s for a connected feedback. It can then send NC and volume requests and await
// their echoes, and it sends shutdown and prints packet counts once streaming ends.
if (args.Length == 0 || args[0].StartsWith("--"))
{
    Console.Error.WriteLine("usage: Jaldaren.Phone <host> [--tone HZ | --wav PATH] [--seconds S] [--audio-port N] [--listen-port N] [--control-port N] [--nc on|off] [--volume 0-100]");
    return 2;
}

var host = IPAddress.Parse(args[0]);
var options = new Dictionary<string, string>();
for (int i = 1; i + 1 < args.Length; i += 2)
    options[args[i].TrimStart('-')] = args[i + 1];
string Opt(string name, string fallback) => options.TryGetValue(name, out var v) ? v : fallback;

using var phone = new PhoneSimulator(host,
    int.Parse(Opt("audio-port", "37719")), int.Parse(Opt("listen-port", "37718")), int.Parse(Opt("control-port", "37720")));
phone.Start();

var pcm = options.TryGetValue("wav", out var wav)
    ? PhoneSimulator.ReadWav(wav)
    : PhoneSimulator.Tone(double.Parse(Opt("tone", "440")), double.Parse(Opt("seconds", "5")));
Console.WriteLine($"streaming {pcm.Length / 2 / 48000.0:F1}s of audio to {host}");
var streaming = phone.StreamAsync(pcm);

var feedback = await phone.WaitForPacketAsync(p => p.IsConnected, TimeSpan.FromSeconds(5));
Console.WriteLine(feedback == null
    ? "no feedback received"
    : $"feedback: token={feedback.PairingToken} lost={feedback.PacketsLost} nc={feedback.NcEnabled}/{feedback.NcModel}/{feedback.NcPreset} volume={feedback.VolumeTail}");

uint requestId = (uint)Environment.TickCount;
if (feedback != null && options.TryGetValue("nc", out var nc))
{
    var id = requestId++;
    phone.SendNcControl(id, enabled: nc == "on");
    var echo = await phone.WaitForPacketAsync(p => p.RequestIdEcho == id, TimeSpan.FromSeconds(3));
    Console.WriteLine(echo == null ? "nc request not echoed" : $"nc request {id} echoed: enabled={echo.NcEnabled}");
}
if (feedback != null && options.TryGetValue("volume", out var volume))
{
    var id = requestId++;
    phone.SendVolumeControl(id, byte.Parse(volume));
    var echo = await phone.WaitForPacketAsync(p => p.VolumeTail?.RequestId == id, TimeSpan.FromSeconds(3));
    Console.WriteLine(echo == null ? "volume request not echoed" : $"volume request {id} echoed: {echo.VolumeTail!.Value.VolumePercent}%");
}

await streaming;
phone.SendShutdown();
Console.WriteLine($"done: {phone.Received.Count} packet(s) received from the desktop ({phone.Received.Count(p => !p.IsConnected)} beacon(s))");
return 0;
