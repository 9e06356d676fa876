// Stand-in for the Jaldaren update server: on loopback it serves the update manifest (JSON), the manifest's
// detached signature (manifest address + ".sig": base64 DER ECDSA P-256 / SHA-256 over the manifest's bytes) and
// the installer file. A fresh signing key is made per instance; its public key (base64 SubjectPublicKeyInfo) is
// what the client is configured with.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Jaldaren.UpdateServer;

public sealed class UpdateServerStandIn : IDisposable
{
    private const string ManifestPath = "/updates/manifest.json";
    private const string InstallerPath = "/updates/JaldarenSetup.exe";

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly CancellationTokenSource _stop = new();
    private readonly byte[] _installer;
    private volatile byte[] _manifest = [];
    private volatile string _signature = "";

    /// <summary>Starts serving on a free loopback port; the installer is the given bytes (or 64 KiB of random bytes).</summary>
    public UpdateServerStandIn(byte[]? installer = null)
    {
        _installer = installer ?? RandomNumberGenerator.GetBytes(64 * 1024);
        _listener.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";
        _ = AcceptLoopAsync();
    }

    public string BaseUrl { get; }
    public string ManifestUrl => BaseUrl + ManifestPath;
    public string InstallerUrl => BaseUrl + InstallerPath;
    public string PublicKeyBase64 => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());
    public long InstallerSize => _installer.Length;
    public string InstallerHash => Convert.ToHexString(SHA256.HashData(_installer));

    /// <summary>
    /// Publishes a signed manifest. Size and hash default to the served installer's; other values publish a
    /// mismatch. With <paramref name="tamper"/> the served manifest differs from the one that was signed.
    /// </summary>
    public void Publish(string version, string minimumSupportedVersion, bool isCritical = false,
        long? size = null, string? hash = null, bool tamper = false)
    {
        byte[] Manifest(string v) => JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = v,
            releaseDate = DateTime.UtcNow,
            releaseNotes = $"Jaldaren {v}",
            fullInstallerUrl = InstallerUrl,
            fullInstallerHash = hash ?? InstallerHash,
            fullInstallerSize = size ?? InstallerSize,
            minimumSupportedVersion,
            isCritical,
        });
        var signed = Manifest(version);
        _signature = Convert.ToBase64String(_key.SignData(signed, HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence));
        _manifest = tamper ? Manifest(version + ".1") : signed;
    }

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync(_stop.Token);
                _ = ServeAsync(client);
            }
        }
        catch (Exception) when (_stop.IsCancellationRequested) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Answers one GET per connection (Connection: close).</summary>
    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
                var requestLine = await reader.ReadLineAsync(_stop.Token) ?? "";
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync(_stop.Token))) { }

                var parts = requestLine.Split(' ');
                var path = parts.Length > 1 ? parts[1] : "";
                var (status, body, type) = parts[0] != "GET" ? ("405 Method Not Allowed", [], "text/plain")
                    : path == ManifestPath ? ("200 OK", _manifest, "application/json")
                    : path == ManifestPath + ".sig" ? ("200 OK", Encoding.ASCII.GetBytes(_signature), "text/plain")
                    : path == InstallerPath ? ("200 OK", _installer, "application/octet-stream")
                    : ("404 Not Found", Array.Empty<byte>(), "text/plain");
                var head = $"HTTP/1.1 {status}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\n" +
                           "Connection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head), _stop.Token);
                await stream.WriteAsync(body, _stop.Token);
            }
            catch (Exception) { }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        _key.Dispose();
    }
}
