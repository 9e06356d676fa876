/*
 * Checks that TelemetryService posts events as camelCase JSON to a local HttpListener and keeps a
 * client id in a client_id file. It must reuse that id on later runs and replace it when the file
 * does not hold a GUID.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Jaldaren.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jaldaren.Tests.Core;

internal static class TestEnvironment
{
    /// <summary>
    /// TelemetryService reads its URL and %LocalAppData% in static initializers, so before any test runs
    /// the telemetry receiver is pointed at loopback and LocalApplicationData at a temporary folder.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        // On Unix, .NET takes LocalApplicationData from XDG_DATA_HOME, so setting it moves the
        // client_id file into a temporary folder. An existing value is kept.
        if (Environment.GetEnvironmentVariable("XDG_DATA_HOME") == null)
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("jaldaren-data-").FullName);
        if (Environment.GetEnvironmentVariable("JALDAREN_TELEMETRY_URL") != null)
            return;
        // Binding to port 0 lets the OS pick a free port. The port is read back and the listener
        // released, so HttpListener can take it in the test.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Environment.SetEnvironmentVariable("JALDAREN_TELEMETRY_URL", $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/telemetry/");
        free.Stop();
    }
}

public sealed class TelemetryServiceTests
{
    /// <summary>
    /// Computed when the class is first used, after the module initializer has redirected the data
    /// folder.
    /// </summary>
    private static readonly string ClientIdPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jaldaren", "client_id");

    [Fact]
    public async Task EventsArriveAsCamelCaseJsonAndTheClientIdPersists()
    {
        using var receiver = new HttpListener();
        receiver.Prefixes.Add(Environment.GetEnvironmentVariable("JALDAREN_TELEMETRY_URL")!);
        receiver.Start();
        var service = new TelemetryService(NullLogger<TelemetryService>.Instance);
        service.SetDriverVersion("2.0.0.1");
        service.TrackEvent("CORE_TEST_EVENT", new() { ["net_adapter"] = "wifi" }, 1234);

        JsonElement json;
        // Other events may arrive first, so requests are read and answered until the test event
        // appears. Each wait times out after 10 seconds.
        do
        {
            var context = await receiver.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("POST", context.Request.HttpMethod);
            // Clone copies the element out of the JsonDocument, so it stays usable after the loop.
            json = JsonDocument.Parse(context.Request.InputStream).RootElement.Clone();
            context.Response.Close();
        } while (json.GetProperty("eventName").GetString() != "CORE_TEST_EVENT");
        await service.DisposeAsync();

        Assert.Equal(service.WindowsClientId, json.GetProperty("windowsClientId").GetString());
        Assert.Equal(32, json.GetProperty("clientEventId").GetString()!.Length);
        Assert.Equal((1234, "2.0.0.1"), (json.GetProperty("occurredAt").GetInt64(), json.GetProperty("driverVersion").GetString()));
        Assert.Equal("wifi", json.GetProperty("props").GetProperty("net_adapter").GetString());

        // A second service reads the same id back from the file and does not report a first run.
        var again = new TelemetryService(NullLogger<TelemetryService>.Instance);
        await again.DisposeAsync();
        Assert.Equal((service.WindowsClientId, false), (again.WindowsClientId, again.IsFirstRun));
        Assert.Equal(service.WindowsClientId, File.ReadAllText(ClientIdPath));
    }

    [Fact]
    public async Task AClientIdFileThatHoldsNoGuidIsReplaced()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ClientIdPath)!);
        // Content that is not a GUID counts as no id. The service makes a new one, reports a first
        // run and overwrites the file.
        File.WriteAllText(ClientIdPath, "not-a-guid");

        var service = new TelemetryService(NullLogger<TelemetryService>.Instance);
        await service.DisposeAsync();

        Assert.True(service.IsFirstRun && Guid.TryParse(service.WindowsClientId, out _));
        Assert.Equal(service.WindowsClientId, File.ReadAllText(ClientIdPath));
    }
}
