using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using TalleLia.Helpers;

namespace TalleLia.Services;

/// <summary>
/// Downloads the files of a manifest one after another into the install root's staging folder,
/// checks each against its size and SHA-256, and only then moves it to its target path.
/// </summary>
internal sealed class FilesDownloader
{
    internal readonly record struct Snapshot(int Percent, long DownloadedBytes, long TotalBytes, double BytesPerSecond);

    /// <summary>
    /// Progress is reported at most this often, so the window moves without a dispatcher call per
    /// buffer.
    /// </summary>
    private const int ReportIntervalMs = 100;

    private readonly long _totalBytes;
    private readonly Action<Snapshot> _onProgress;
    private readonly Stopwatch _clock = new();
    private long _downloadedBytes;
    /// <summary>
    /// Starting one interval in the past makes the first buffer report at once: 0 - (-100) = 100,
    /// not below 100.
    /// </summary>
    private long _lastReportMs = -ReportIntervalMs;

    public FilesDownloader(long totalBytes, Action<Snapshot> onProgress)
    {
        _totalBytes = totalBytes;
        _onProgress = onProgress;
    }

    public async Task DownloadAllAsync(IReadOnlyList<ValidatedLauncherFile> files, CancellationToken ct)
    {
        var stagingDir = Path.Combine(PathResolver.InstallRoot, "staging");
        Directory.CreateDirectory(stagingDir);
        using var http = ConnectivityChecker.CreateHttpClient();
        _clock.Start();

        foreach (var validated in files)
            await DownloadOneAsync(http, validated, stagingDir, ct);

        // Forced, so the last snapshot shows the final count even when the last buffer fell inside
        // the interval.
        Report(force: true);
        InstallerLogger.Info($"Downloaded {files.Count} files ({_downloadedBytes} bytes)");
    }

    private async Task DownloadOneAsync(HttpClient http, ValidatedLauncherFile validated, string stagingDir, CancellationToken ct)
    {
        var file = validated.File;
        // Only the file name is kept; files download one at a time, so two targets with the same
        // name never use this path at once.
        var stagingPath = Path.Combine(stagingDir, Path.GetFileName(validated.TargetPath));
        try
        {
            long written = 0;
            string hex;
            using (var resp = await http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                // Thrown before the staging file is created, so a failed status writes nothing.
                if (!resp.IsSuccessStatusCode)
                    throw new HttpRequestException($"HTTP {(int)resp.StatusCode} fetching {file.Url}");

                using var body = await resp.Content.ReadAsStreamAsync(ct);
                // FileMode.Create truncates anything left at this path.
                using var target = new FileStream(stagingPath, FileMode.Create, FileAccess.Write, FileShare.None);
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                int read;
                while ((read = await body.ReadAsync(buffer, ct)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    // The hash is built from the same buffers as the file, so the staged file is
                    // never read back.
                    sha.AppendData(buffer, 0, read);
                    written += read;
                    // Counts across all files, including bytes of a file later refused.
                    _downloadedBytes += read;
                    Report(force: false);
                }
                hex = Convert.ToHexString(sha.GetHashAndReset());
            }

            // ToHexString gives upper-case hex, hence the case-insensitive compare. A short or
            // long body fails on size even before the hash.
            if (written != file.Size || !string.Equals(hex, file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"{file.Path} does not match the manifest (size {written} of {file.Size}, SHA-256 {hex})");

            Directory.CreateDirectory(Path.GetDirectoryName(validated.TargetPath)!);
            // overwrite replaces a file already at the target. After the move, the delete in
            // finally finds no file, which File.Delete does not treat as an error.
            File.Move(stagingPath, validated.TargetPath, overwrite: true);
            InstallerLogger.Info($"Installed {file.Path} ({written} bytes)");
        }
        finally
        {
            // A refused or interrupted file never stays behind in staging.
            try { File.Delete(stagingPath); } catch { }
        }
    }

    private void Report(bool force)
    {
        var now = _clock.ElapsedMilliseconds;
        if (!force && now - _lastReportMs < ReportIntervalMs) return;
        _lastReportMs = now;

        // 40 of 160 bytes gives 25. The cap holds it at 100 if more arrives than totalBytes; a
        // total of 0 reports 100.
        var percent = _totalBytes > 0 ? (int)Math.Min(100, _downloadedBytes * 100 / _totalBytes) : 100;
        // An average since the start, not a recent rate: 5,000,000 bytes after 2,000 ms gives
        // 2,500,000 bytes per second.
        var bytesPerSecond = now > 0 ? _downloadedBytes * 1000.0 / now : 0;
        _onProgress(new Snapshot(percent, _downloadedBytes, _totalBytes, bytesPerSecond));
    }
}
