/*
 * Deletes the folder at PathResolver.LegacyElectronDir, but only when a recursive scan finds none
 * of the marker file names in it. It measures the folder, tries one recursive delete, and on
 * failure falls back to deleting each top-level subfolder separately. The return value is the
 * number of bytes counted as freed, which the install flow ignores.
 */
using System.IO;
using System.Linq;
using TalleLia.Helpers;

namespace TalleLia.Services;

internal static class LegacyCleaner
{
    /// <summary>
    /// Matched by file name alone, ignoring case, at any depth.
    /// </summary>
    private static readonly string[] GameMarkers = new[]
    {
        "MO2.exe",
        "SkyrimSE.exe",
        "ModOrganizer.ini",
    };

    public static long Clean()
    {
        var root = PathResolver.LegacyElectronDir;
        if (!Directory.Exists(root))
        {
            InstallerLogger.Info("LegacyCleaner: nothing to clean (no electron\\ folder found)");
            return 0;
        }

        // A non-null result means skip: either a marker was found or the scan itself failed.
        var gameMarker = FindGameMarker(root);
        if (gameMarker != null)
        {
            InstallerLogger.Warn($"LegacyCleaner: skipped {root} — game data found or folder unverifiable ({gameMarker})");
            return 0;
        }

        long bytesFreed = 0;
        try
        {
            // A failed measurement only loses the byte count; deletion still goes ahead and
            // reports 0 freed.
            bytesFreed = MeasureDirectory(root);
        }
        catch (Exception e)
        {
            InstallerLogger.Warn("LegacyCleaner: failed to measure size: " + e.Message);
        }

        try
        {
            Directory.Delete(root, recursive: true);
            InstallerLogger.Info($"LegacyCleaner: removed {root} ({bytesFreed / 1024 / 1024} MB freed)");
            return bytesFreed;
        }
        catch (Exception e)
        {
            InstallerLogger.Warn("LegacyCleaner: partial failure removing " + root + ": " + e.Message);
            // The fallback clears subdirectories only; files directly inside root, and root
            // itself, stay in place.
            return CleanIndividually(root);
        }
    }

    private static string? FindGameMarker(string root)
    {
        // Skipping reparse points keeps the scan from following links out of the folder.
        var opts = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };
        try
        {
            foreach (var file in Directory.EnumerateFiles(root, "*", opts))
            {
                if (GameMarkers.Contains(Path.GetFileName(file), StringComparer.OrdinalIgnoreCase))
                    return file;
            }
            return null;
        }
        catch (Exception e)
        {
            InstallerLogger.Warn("LegacyCleaner: marker scan failed, treating folder as non-empty: " + e.Message);
            // Returning root makes Clean treat the folder as holding marker files, so a tree that
            // cannot be scanned is never deleted.
            return root;
        }
    }

    /// <summary>
    /// A subfolder's size is added to the total only after it has been deleted.
    /// </summary>
    private static long CleanIndividually(string root)
    {
        long totalFreed = 0;
        try
        {
            foreach (var sub in Directory.EnumerateDirectories(root))
            {
                try
                {
                    var size = MeasureDirectory(sub);
                    Directory.Delete(sub, recursive: true);
                    totalFreed += size;
                    InstallerLogger.Info("LegacyCleaner: removed " + Path.GetFileName(sub));
                }
                catch (Exception e)
                {
                    InstallerLogger.Warn("LegacyCleaner: could not remove " + sub + ": " + e.Message);
                }
            }
        }
        catch (Exception e)
        {
            InstallerLogger.Warn("LegacyCleaner: enumerate failed: " + e.Message);
        }
        return totalFreed;
    }

    private static long MeasureDirectory(string dir)
    {
        long total = 0;
        foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            try { total += new FileInfo(f).Length; } catch { }
        }
        return total;
    }
}
