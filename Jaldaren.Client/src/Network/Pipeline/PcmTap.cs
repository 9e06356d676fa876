using Microsoft.Extensions.Logging;

namespace Jaldaren.Client.Network.Pipeline;

/// <summary>
/// Optional raw 48 kHz stereo float32 capture of one pipeline stage, so offline
/// analysis can compare what each stage of the pipeline actually emitted.
/// Enabled only when the JALDAREN_TAP_DIR environment variable names a
/// writable directory; a null tap is always safe (callers use `tap?.Write(...)`).
///
/// A write failure is caught and logged with the tap's log marker instead of
/// interrupting the pipeline. The first write is logged with its wall-clock
/// time so a late-started tap still lines up with the event log.
/// </summary>
internal sealed class PcmTap : IDisposable
{
    public const string EnvVar = "JALDAREN_TAP_DIR";

    private readonly FileStream _stream;
    private readonly ILogger _logger;
    private readonly string _path;
    private bool _wroteAny;

    private PcmTap(FileStream stream, string path, ILogger logger)
    {
        _stream = stream;
        _path = path;
        _logger = logger;
    }

    /// <summary>
    /// Creates a tap writing tap_{stage}_{yyyyMMdd_HHmmss}.f32 into
    /// $JALDAREN_TAP_DIR, or null when the variable is unset.
    /// </summary>
    public static PcmTap? CreateFromEnv(string stage, ILogger logger)
    {
        var dir = Environment.GetEnvironmentVariable(EnvVar);
        if (string.IsNullOrWhiteSpace(dir))
            return null;

        try
        {
            Directory.CreateDirectory(dir);
            // The name uses second resolution, so two taps of one stage opened in the same second
            // use the same path and FileMode.Create overwrites the first.
            var path = Path.Combine(dir, $"tap_{stage}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.f32");
            // FileShare.Read lets analysis tools read the file while it is being written; the 256
            // KiB buffer reduces small writes per frame.
            var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 18);
            logger.LogInformation("[TAP] {Stage} tap enabled: {Path}", stage, path);
            return new PcmTap(stream, path, logger);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "[TAP] Failed to open {Stage} tap, continuing without it", stage);
            return null;
        }
    }

    public void Write(ReadOnlySpan<byte> pcm)
    {
        try
        {
            // Only the first call logs a timestamp, so later frames add no log noise.
            if (!_wroteAny)
            {
                _wroteAny = true;
                _logger.LogInformation("[TAP] {Path}: first sample written at {Utc:O}", _path, DateTime.UtcNow);
            }
            _stream.Write(pcm);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[TAP] Write failed on {Path}", _path);
        }
    }

    public void Dispose()
    {
        // Dispose flushes the buffered data; errors here are ignored so shutdown cannot fail.
        try { _stream.Dispose(); } catch {}
    }
}
