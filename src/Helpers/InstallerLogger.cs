/*
 * Appends timestamped, level-tagged lines to the installer log under the install root. Init must
 * run first, because every write is skipped while no log path is set. Any write failure is
 * swallowed.
 */
using System;
using System.IO;
using System.Text;

namespace TalleLia.Helpers;

internal static class InstallerLogger
{
    private static readonly object _lock = new();
    private static string? _logPath;

    public static void Init()
    {
        // Logging must never break the installer itself.
        try
        {
            Directory.CreateDirectory(PathResolver.InstallRoot);
        }
        catch
        {
            // If the folder cannot be created, no log path is set, so all later writes silently do
            // nothing.
            return;
        }

        _logPath = PathResolver.LogFilePath;
        try
        {
            // A log over 1 MB is deleted at start, so the file restarts instead of growing without
            // bound.
            if (File.Exists(_logPath) && new FileInfo(_logPath).Length > 1_048_576) // 1 MB
            {
                File.Delete(_logPath);
            }
        }
        catch { /* ignore */ }

        Info($"=== TalleLia started ({DateTime.UtcNow:O}) ===");
    }

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);

    public static void Error(string message, Exception ex)
    {
        Write("ERROR", $"{message}: {ex.GetType().Name}: {ex.Message}");
        if (ex.StackTrace is not null)
            Write("ERROR", ex.StackTrace);
    }

    private static void Write(string level, string message)
    {
        if (_logPath is null) return;
        string line = $"{DateTime.UtcNow:HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
        // The lock keeps lines from concurrent threads in this process from interleaving in the
        // file.
        lock (_lock)
        {
            try { File.AppendAllText(_logPath, line, Encoding.UTF8); }
            catch { /* ignore */ }
        }
    }
}
