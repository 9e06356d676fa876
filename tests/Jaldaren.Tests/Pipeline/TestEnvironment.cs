using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Jaldaren.Tests.Pipeline;

/// <summary>
/// Process-wide settings read once by the code under test, fixed before any of it loads:
/// telemetry goes to a loopback receiver (TelemetryService reads JALDAREN_TELEMETRY_URL once), and
/// %LocalAppData% (settings, client id) lives in a fresh temporary folder, not the user's home.
/// </summary>
internal static class TestEnvironment
{
    public static string TelemetryUrl { get; private set; } = "";

    [ModuleInitializer]
    internal static void Initialize()
    {
        if (Environment.GetEnvironmentVariable("JALDAREN_TELEMETRY_URL") is not { Length: > 0 } url)
        {
            using var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/telemetry/";
            Environment.SetEnvironmentVariable("JALDAREN_TELEMETRY_URL", url);
        }
        TelemetryUrl = url;

        if (OperatingSystem.IsLinux())
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("jaldaren-data-").FullName);
    }
}

/// <summary>
/// Tests that bind the fixed ports (37718-37720) or drive the whole pipeline run one at a time,
/// after the parallel tests.
/// </summary>
[CollectionDefinition("FixedPorts", DisableParallelization = true)]
public sealed class FixedPortsCollection;
