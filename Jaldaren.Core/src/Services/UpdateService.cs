/*
 * Checks a signed update manifest against the running version and installs the installer it names.
 * CheckForUpdatesAsync downloads the manifest bytes and a detached signature, verifies them, and
 * compares normalized versions. It publishes an UpdatePolicySnapshot to the shared
 * IUpdatePolicyState whenever the check gets that far, then returns the UpdateInfo.
 * InstallUpdateAsync takes an UpdateInfo, such as the one the check returns, and streams the
 * installer to a temp file while hashing it. It checks the size, SHA-256, Authenticode result and
 * signer name before launching the installer and exiting. Install failures never throw: they are
 * logged, the file is deleted and false is returned.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Jaldaren.Core.Models;
using Microsoft.Extensions.Logging;

namespace Jaldaren.Core.Services;

/// <summary>
/// Fetches the manifest and its detached signature, publishes the update policy, and installs verified updates.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    /// <summary>
    /// Web defaults read camelCase JSON property names, matching them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly UpdateConfiguration _configuration;
    private readonly IUpdatePolicyState _policyState;
    private readonly IProcessLauncher _processLauncher;
    private readonly ILoggingService _loggingService;
    private readonly ILogger<UpdateService> _logger;

    public UpdateService(
        HttpClient httpClient,
        UpdateConfiguration configuration,
        IUpdatePolicyState policyState,
        IProcessLauncher processLauncher,
        ILoggingService loggingService,
        ILogger<UpdateService> logger)
    {
        _httpClient = httpClient;
        _configuration = configuration;
        _policyState = policyState;
        _processLauncher = processLauncher;
        _loggingService = loggingService;
        _logger = logger;
    }

    public async Task<UpdateInfo?> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        var manifestUrl = _configuration.ManifestUrl;
        // With no manifest URL configured, nothing is fetched or published, so the previous policy
        // snapshot stands.
        if (string.IsNullOrEmpty(manifestUrl)) return null;

        // An unreachable server, a refused signature or an unreadable manifest throws to the caller;
        // the last published policy stays.
        var manifestBytes = await _httpClient.GetByteArrayAsync(manifestUrl, cancellationToken);
        // The signature sits beside the manifest at the same URL plus ".sig". It is checked
        // against the raw bytes before any deserialization, so only verified bytes are ever
        // parsed.
        var signature = await _httpClient.GetStringAsync(manifestUrl + ".sig", cancellationToken);
        if (!ManifestSignatureVerifier.Verify(manifestBytes, signature, _configuration.ManifestPublicKey ?? ""))
        {
            _logger.LogWarning("Update manifest refused: its signature does not verify");
            throw new InvalidDataException("The update manifest's signature does not verify");
        }
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(manifestBytes, JsonOptions)
            ?? throw new InvalidDataException("The update manifest is empty");

        var current = Normalize(_configuration.CurrentVersion);
        if (Normalize(manifest.Version) <= current)
        {
            _policyState.Publish(new UpdatePolicySnapshot(UpdatePolicyLevel.None, null));
            return null;
        }

        var update = new UpdateInfo(manifest.Version, manifest.FullInstallerUrl, manifest.FullInstallerHash,
            manifest.FullInstallerSize);
        // Falling below the minimum supported version outranks the critical flag. For example,
        // running 1.0 with a minimum of 1.1 gives UpdateRequired even when IsCritical is set.
        var level = current < Normalize(manifest.MinimumSupportedVersion) ? UpdatePolicyLevel.UpdateRequired
            : manifest.IsCritical ? UpdatePolicyLevel.CriticalUpdate
            : UpdatePolicyLevel.UpdateAvailable;
        _policyState.Publish(new UpdatePolicySnapshot(level, update));
        return update;
    }

    public async Task<bool> InstallUpdateAsync(UpdateInfo update, IProgress<double>? progress,
        CancellationToken cancellationToken = default)
    {
        // The file name depends only on the version, so a retry of the same version overwrites the
        // earlier download through File.Create.
        var installerPath = Path.Combine(Path.GetTempPath(), "Jaldaren", $"JaldarenSetup-{update.Version}.exe");
        try
        {
            if (string.IsNullOrEmpty(update.FullInstallerUrl) || string.IsNullOrEmpty(update.FullInstallerHash))
                throw new InvalidDataException("The update names no installer or no installer hash");

            Directory.CreateDirectory(Path.GetDirectoryName(installerPath)!);
            long size;
            byte[] hash;
            // ResponseHeadersRead streams the body instead of buffering it, which lets progress
            // and hashing run per chunk.
            using (var response = await _httpClient.GetAsync(update.FullInstallerUrl,
                       HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                // The manifest size is preferred for progress, with Content-Length as the
                // fallback. When both are missing, total stays 0 and no progress is reported.
                // Halfway through a 100 MB installer reports 50.0, and Math.Min caps overshoot at
                // 100.
                var total = update.FullInstallerSize > 0 ? update.FullInstallerSize : response.Content.Headers.ContentLength ?? 0;
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var target = File.Create(installerPath);
                using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                size = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    sha256.AppendData(buffer, 0, read);
                    size += read;
                    if (total > 0) progress?.Report(Math.Min(100.0, size * 100.0 / total));
                }
                hash = sha256.GetHashAndReset();
            }

            // The using block has closed the file by now, so the checks and the launch below see
            // the complete file. The byte count must exactly equal the manifest's size.
            if (size != update.FullInstallerSize)
                throw new InvalidDataException($"Installer size {size} does not match {update.FullInstallerSize}");
            // Convert.ToHexString yields uppercase, so the case-insensitive comparison accepts
            // lowercase manifest hashes.
            if (!Convert.ToHexString(hash).Equals(update.FullInstallerHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Installer SHA-256 does not match the manifest");

            var trust = AuthenticodeVerifier.VerifyEmbeddedSignature(installerPath);
            if (trust != 0)
                throw new InvalidDataException($"Installer Authenticode signature did not verify (0x{trust:X8})");
            var signer = AuthenticodeVerifier.GetSignerSubjectCommonName(installerPath);
            // An unset publisher refuses every installer. Otherwise the signer's common name must
            // match exactly and case-sensitively.
            if (string.IsNullOrEmpty(_configuration.InstallerPublisher) ||
                !string.Equals(signer, _configuration.InstallerPublisher, StringComparison.Ordinal))
                throw new InvalidDataException($"Installer is signed by '{signer}', not the expected publisher");

            if (!_processLauncher.Launch(new ProcessStartInfo(installerPath) { UseShellExecute = true }))
                throw new InvalidOperationException("The installer did not start");
            // The process exits only after a successful launch. The true return is reached only if
            // Exit returns.
            _processLauncher.Exit(0);
            return true;
        }
        catch (Exception ex)
        {
            // This catch also takes cancellation and HTTP errors, turning every failure into a
            // logged false.
            _loggingService.LogError(ErrorFactory.UpdateDownloadFailed(update.Version.ToString(), ex));
            // A refused installer is not left behind to be run by hand.
            try { File.Delete(installerPath); } catch (Exception) { }
            return false;
        }
    }

    /// <summary>
    /// Missing build/revision parts count as 0, so "1.2.3" and "1.2.3.0" compare equal.
    /// </summary>
    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
