/*
 * Runs the install and uninstall flows off the UI thread and mirrors each step into MainViewModel
 * through the dispatcher. The install flow checks connectivity, fetches and validates the
 * manifest, and runs legacy cleanup. It then compares existing files by size and SHA-256,
 * downloads only the mismatched ones, and deploys Update.exe, a copy of itself, shortcuts and a
 * registry entry sized from the disk. Uninstall stops launcher processes under the install root,
 * removes the registry entry, shortcuts and version folders, then hands deletion of the whole root
 * to a detached batch script. Both flows share one CancellationTokenSource; cancellation ends a
 * flow quietly at the last shown state, and other failures end in InstallerState.Error.
 */
using System.IO;
using TalleLia.Config;
using TalleLia.Helpers;
using TalleLia.Models;
using TalleLia.ViewModels;

namespace TalleLia.Services;

internal sealed class InstallerService
{
    private readonly MainViewModel _vm;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    /// <summary>
    /// Shared by both flows and by Cancel; once cancelled it stays cancelled, so any later flow on
    /// this instance starts with an already-cancelled token.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public InstallerService(MainViewModel vm, System.Windows.Threading.Dispatcher dispatcher)
    {
        _vm = vm;
        _dispatcher = dispatcher;
    }

    public void Cancel()
    {
        // Exceptions from Cancel are swallowed so a cancel request from the UI never throws; the
        // running flow notices through the token.
        try { _cts.Cancel(); } catch { }
    }

    /// <summary>
    /// Each stage that can fail sets Error and returns at once, so later stages run only after
    /// earlier ones succeed. The outer catch covers steps without their own try, such as directory
    /// creation, the reparse-point checks and shortcut creation.
    /// </summary>
    public async Task RunInstallAsync()
    {
        try
        {
            InstallerLogger.Info("=== Install flow starting ===");

            SetState(InstallerState.Checking, "Checking connection…");
            var online = await ConnectivityChecker.IsReachableAsync(_cts.Token);
            // Offline ends this run before anything on disk has been touched.
            if (!online)
            {
                SetState(InstallerState.Offline, "No internet connection…", "Check your network and restart the installer");
                return;
            }

            SetState(InstallerState.Checking, "Checking for updates…");
            LauncherManifest manifest;
            ManifestInstallPaths validatedInstall;
            try
            {
                (_, manifest) = await ManifestFetcher.FetchAsync(_cts.Token);
                // Validation maps manifest entries to target paths under InstallRoot. Any entry it
                // rejects throws here and is reported as a manifest failure, before a single file
                // is written.
                validatedInstall = ManifestInstallPaths.Validate(manifest, PathResolver.InstallRoot);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e)
            {
                InstallerLogger.Error("Manifest fetch failed", e);
                SetState(InstallerState.Error, "Failed to fetch the manifest", Truncate(e.Message, 80));
                return;
            }

            UpdateStatusSubText("Launcher version: " + manifest.Version);

            // Cleanup failures are only logged as warnings, so an old folder that resists deletion
            // never blocks the install.
            try { LegacyCleaner.Clean(); }
            catch (Exception e) { InstallerLogger.Warn("Legacy cleanup partial failure: " + e.Message); }

            var versionDir = validatedInstall.VersionDirectory;
            // The version directory is checked for reparse points before it is created, and every
            // target file is checked again inside ComputeDiff; a failed check throws to the outer
            // catch.
            ManifestInstallPaths.AssertNoReparsePoints(versionDir);
            Directory.CreateDirectory(versionDir);
            var (toDownload, alreadyValid) = ComputeDiff(validatedInstall.Files);
            // Only mismatched files count toward the total, so download percentages reflect the
            // remaining work, not the whole manifest.
            var totalBytesToDownload = toDownload.Sum(f => f.File.Size);

            // Integer division: 157,286,400 bytes logs as 150 MB, and anything under 1 MB logs as
            // 0.
            InstallerLogger.Info($"Diff: {alreadyValid} files already valid, {toDownload.Count} to download ({totalBytesToDownload / 1024 / 1024} MB)");

            // When every file already matches, the download stage and its progress UI are skipped
            // and the flow goes straight to deployment.
            if (toDownload.Count > 0)
            {
                SetState(InstallerState.Downloading, "Downloading files (0%)");
                // Each progress snapshot updates the bar, the byte and speed texts and the status
                // line; both helpers use Dispatcher.Invoke, so the callback waits until the view
                // model has changed.
                var downloader = new FilesDownloader(totalBytesToDownload, snapshot =>
                {
                    UpdateProgress(snapshot.Percent, FormatBytes(snapshot.DownloadedBytes, snapshot.TotalBytes),
                        FormatSpeed(snapshot.BytesPerSecond));
                    UpdateStatusText($"Downloading files ({snapshot.Percent}%)");
                });
                try { await downloader.DownloadAllAsync(toDownload, _cts.Token); }
                catch (OperationCanceledException) { return; }
                catch (Exception e)
                {
                    InstallerLogger.Error("Download failed", e);
                    SetState(InstallerState.Error, "Failed to download files", Truncate(e.Message, 80));
                    return;
                }
            }

            try
            {
                // A failure here is fatal, unlike the self-copy below, and its message is shown
                // untruncated.
                UpdateExeDeployer.DeployToInstallRoot();
            }
            catch (Exception e)
            {
                InstallerLogger.Error("UpdateExeDeployer failed", e);
                SetState(InstallerState.Error, "Failed to install Update.exe", e.Message);
                return;
            }

            // The uninstall command that RegistryRegistrar writes runs InstallRoot\TalleLia.exe,
            // which is the destination of this copy.
            try { CopyInstallerExeToInstallRoot(); }
            catch (Exception e) { InstallerLogger.Warn("Failed to copy installer into install root: " + e.Message); }

            ShortcutCreator.CreateAll();

            // The recorded size is the version directory plus Update.exe and the icon; missing
            // files count as 0.
            var installSizeBytes = MeasureDirectory(versionDir)
                + GetFileSize(PathResolver.UpdateExePath)
                + GetFileSize(PathResolver.InstalledIconPath);

            // Register logs and swallows its own errors, so the flow still reaches Done if the
            // registry entry could not be written.
            RegistryRegistrar.Register(manifest.Version, installSizeBytes);

            SetState(InstallerState.Done, "Update complete", "Launcher version: " + manifest.Version);
            InstallerLogger.Info("=== Install flow complete (v" + manifest.Version + ") ===");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            InstallerLogger.Error("Install flow uncaught exception", e);
            SetState(InstallerState.Error, "An installation error occurred", Truncate(e.Message, 80));
        }
    }

    /// <summary>
    /// Splits the manifest files into a download list, kept in manifest order, and a count of files
    /// already matching on disk. An exception from any reparse-point check aborts the whole diff.
    /// </summary>
    private static (List<ValidatedLauncherFile> toDownload, int alreadyValid) ComputeDiff(
        IReadOnlyList<ValidatedLauncherFile> manifestFiles)
    {
        var toDownload = new List<ValidatedLauncherFile>();
        var alreadyValid = 0;

        foreach (var validated in manifestFiles)
        {
            ManifestInstallPaths.AssertNoReparsePoints(validated.TargetPath);
            if (FileMatches(validated.TargetPath, validated.File.Size, validated.File.Sha256))
            {
                alreadyValid++;
                continue;
            }

            toDownload.Add(validated);
        }

        return (toDownload, alreadyValid);
    }

    /// <summary>
    /// The cheap checks come first, so a missing file or a size mismatch returns false without
    /// hashing and only same-size files are read in full. The hex hash is compared ignoring case.
    /// Any I/O error, such as a locked file or denied access, counts as a mismatch and queues the
    /// file for download.
    /// </summary>
    private static bool FileMatches(string filePath, long expectedSize, string expectedSha256)
    {
        try
        {
            var fi = new FileInfo(filePath);
            if (!fi.Exists) return false;
            if (fi.Length != expectedSize) return false;

            using var sha = System.Security.Cryptography.SHA256.Create();
            using var fs = fi.OpenRead();
            var hash = sha.ComputeHash(fs);
            var hex = Convert.ToHexString(hash).ToLowerInvariant();
            return string.Equals(hex, expectedSha256, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Skips the copy when the running process already is the destination file, since the source
    /// and target would be the same file. A null ProcessPath throws, and the caller logs it as a
    /// warning.
    /// </summary>
    private static void CopyInstallerExeToInstallRoot()
    {
        var src = Environment.ProcessPath ?? throw new InvalidOperationException("Environment.ProcessPath returned null");
        var dst = Path.Combine(PathResolver.InstallRoot, "TalleLia.exe");
        if (string.Equals(Path.GetFullPath(src), Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase))
            return;
        File.Copy(src, dst, overwrite: true);
        InstallerLogger.Info("Copied installer to " + dst);
    }


    /// <summary>
    /// Launcher processes are stopped first so their files are not held open when folders are
    /// deleted. The self-delete script is scheduled last because it removes the whole install root,
    /// including this executable. Only the 200 ms delay observes the token, so cancelling works
    /// only before removal starts.
    /// </summary>
    public async Task RunUninstallAsync()
    {
        try
        {
            InstallerLogger.Info("=== Uninstall flow starting ===");

            SetState(InstallerState.Uninstalling, "Uninstalling…");

            await Task.Delay(200, _cts.Token);

            KillRunningLauncher();
            RegistryRegistrar.Unregister();
            ShortcutCreator.RemoveAll();
            DeleteAppVersionFolders();
            ScheduleSelfDelete();

            SetState(InstallerState.UninstallDone, "Uninstall complete", "");
            InstallerLogger.Info("=== Uninstall flow complete ===");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            InstallerLogger.Error("Uninstall flow uncaught exception", e);
            SetState(InstallerState.Error, "An uninstall error occurred", Truncate(e.Message, 80));
        }
    }

    /// <summary>
    /// Stops only launcher processes whose executable lives under the install root, trying a
    /// graceful close first. CloseMainWindow returns false when there is no main window to signal,
    /// which leads to an immediate kill of the process tree. Otherwise the process gets 5 seconds
    /// to exit before a forced tree kill and up to 2 more seconds of waiting. Each process is
    /// disposed whatever happens, and one failure does not stop the loop.
    /// </summary>
    private static void KillRunningLauncher()
    {
        var procName = Path.GetFileNameWithoutExtension(Constants.LauncherExeName);
        System.Diagnostics.Process[] procs;
        try { procs = System.Diagnostics.Process.GetProcessesByName(procName); }
        catch { return; }

        // The prefix always ends with exactly one separator, so C:\Apps\Root\x.exe matches but
        // C:\Apps\RootOld\x.exe does not.
        var installRootPrefix = Path.GetFullPath(PathResolver.InstallRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;

        foreach (var p in procs)
        {
            try
            {
                if (!IsUnderInstallRoot(p, installRootPrefix))
                    continue;

                InstallerLogger.Info($"Killing running launcher PID {p.Id}");
                if (!p.CloseMainWindow())
                {
                    p.Kill(entireProcessTree: true);
                }
                else if (!p.WaitForExit(5000))
                {
                    p.Kill(entireProcessTree: true);
                    p.WaitForExit(2000);
                }
            }
            catch (Exception e)
            {
                InstallerLogger.Warn($"Failed to terminate PID {p.Id}: {e.Message}");
            }
            finally
            {
                p.Dispose();
            }
        }
    }

    /// <summary>
    /// An empty or unreadable module path counts as foreign, so only processes shown to run from
    /// under the root are killed.
    /// </summary>
    private static bool IsUnderInstallRoot(System.Diagnostics.Process p, string installRootPrefix)
    {
        try
        {
            var path = p.MainModule?.FileName;
            if (string.IsNullOrEmpty(path)) return false;
            if (Path.GetFullPath(path).StartsWith(installRootPrefix, StringComparison.OrdinalIgnoreCase))
                return true;
            InstallerLogger.Info($"Skipping foreign {Constants.LauncherExeName} PID {p.Id}: {path}");
            return false;
        }
        catch (Exception e)
        {
            InstallerLogger.Warn($"Skipping PID {p.Id}: cannot read module path ({e.Message})");
            return false;
        }
    }

    /// <summary>
    /// Deletes each folder under the install root whose name starts with the app prefix, then the
    /// staging folder. Each failure is only logged, and anything left behind falls to the
    /// self-delete script.
    /// </summary>
    private static void DeleteAppVersionFolders()
    {
        if (!Directory.Exists(PathResolver.InstallRoot)) return;

        foreach (var d in Directory.EnumerateDirectories(PathResolver.InstallRoot, Constants.AppDirPrefix + "*"))
        {
            try
            {
                Directory.Delete(d, recursive: true);
                InstallerLogger.Info("Deleted " + d);
            }
            catch (Exception e)
            {
                InstallerLogger.Warn("Could not delete " + d + ": " + e.Message);
            }
        }

        var stagingDir = Path.Combine(PathResolver.InstallRoot, "staging");
        try
        {
            if (Directory.Exists(stagingDir))
                Directory.Delete(stagingDir, recursive: true);
        }
        catch (Exception e)
        {
            InstallerLogger.Warn("Could not delete staging\\: " + e.Message);
        }
    }

    private static void ScheduleSelfDelete()
    {
        // The script waits about two seconds with three pings to localhost so this process can
        // exit first. It then removes the install root recursively and finally deletes itself
        // through %~f0. Percent signs in the path are doubled so cmd does not expand them as
        // variables.
        var cmd = $"@echo off\r\nping 127.0.0.1 -n 3 >nul\r\nrmdir /S /Q \"{PathResolver.InstallRoot.Replace("%", "%%")}\"\r\ndel \"%~f0\"";
        // A fresh GUID in the file name keeps repeated uninstalls from colliding on the same
        // script.
        var tempBat = Path.Combine(Path.GetTempPath(), $"TalleLia-cleanup-{Guid.NewGuid():N}.bat");
        File.WriteAllText(tempBat, cmd);

        // The extra outer quotes keep the quoted script path intact when cmd /c strips quotes. The
        // window is hidden and the process is not waited on, so it outlives this one.
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c \"\"{tempBat}\"\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
        };
        System.Diagnostics.Process.Start(psi);
        InstallerLogger.Info("Scheduled self-delete via " + tempBat);
    }

    /// <summary>
    /// Returns 0 for missing or unreadable files so the size sum in the install flow does not throw
    /// on them.
    /// </summary>
    private static long GetFileSize(string path)
    {
        try { return File.Exists(path) ? new FileInfo(path).Length : 0; }
        catch { return 0; }
    }

    /// <summary>
    /// Sums file sizes across all subdirectories; a file whose length cannot be read adds nothing
    /// instead of aborting the sum.
    /// </summary>
    private static long MeasureDirectory(string dir)
    {
        long total = 0;
        if (!Directory.Exists(dir)) return 0;
        foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            try { total += new FileInfo(f).Length; }
            catch { }
        }
        return total;
    }

    /// <summary>
    /// Example: 5,242,880 of 104,857,600 bytes gives "5 / 100.0 MB"; the downloaded amount rounds
    /// to whole MB and the total to one decimal.
    /// </summary>
    private static string FormatBytes(long downloaded, long total)
    {
        return $"{ToMb(downloaded):F0} / {ToMb(total):F1} MB";
    }

    private static double ToMb(long bytes) => bytes / 1024.0 / 1024.0;

    /// <summary>
    /// Rounds to whole MB/s, so any speed under 0.5 MB/s shows as 0 MB/s.
    /// </summary>
    private static string FormatSpeed(double bytesPerSecond)
    {
        var mbps = bytesPerSecond / 1024.0 / 1024.0;
        return $"{mbps:F0} MB/s";
    }

    /// <summary>
    /// A 100-character message becomes its first 80 characters plus an ellipsis; 80 or fewer pass
    /// unchanged.
    /// </summary>
    private static string Truncate(string s, int maxLen) =>
        s.Length <= maxLen ? s : s.Substring(0, maxLen) + "…";

    /// <summary>
    /// Every view-model write goes through Dispatcher.Invoke, which runs on the UI thread and
    /// blocks the caller until done. Omitting subText clears any earlier sub-text.
    /// </summary>
    private void SetState(InstallerState state, string statusText, string subText = "")
    {
        _dispatcher.Invoke(() =>
        {
            _vm.State = state;
            _vm.StatusText = statusText;
            _vm.StatusSubText = subText;
        });
    }

    private void UpdateStatusText(string text)
    {
        _dispatcher.Invoke(() => _vm.StatusText = text);
    }

    private void UpdateStatusSubText(string text)
    {
        _dispatcher.Invoke(() => _vm.StatusSubText = text);
    }

    private void UpdateProgress(int percent, string bytesText, string speedText)
    {
        _dispatcher.Invoke(() =>
        {
            _vm.Percent = percent;
            _vm.BytesText = bytesText;
            _vm.SpeedText = speedText;
        });
    }
}
