/*
 * Validates a launcher manifest before any of its files are placed. The version must be a
 * semantic-version string. The version folder and each listed file path are split into segments,
 * and each segment is checked for unsafe names. Each resolved path is then confined to its parent
 * by a prefix test and checked for symbolic links or junctions along the part that already exists.
 * Any failure throws InvalidDataException; on success the resolved paths are returned paired with
 * their manifest entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TalleLia.Config;
using TalleLia.Models;

namespace TalleLia.Helpers;

internal sealed record ValidatedLauncherFile(
    LauncherFile File,
    string TargetPath);

internal sealed record ManifestInstallPaths(
    string VersionDirectory,
    IReadOnlyList<ValidatedLauncherFile> Files)
{
    /// <summary>
    /// Accepts MAJOR.MINOR.PATCH with an optional dot-separated prerelease after '-' and build
    /// metadata after '+', e.g. 1.4.2-beta.1+x1; anything else, such as a leading 'v' or only two
    /// numbers, fails.
    /// </summary>
    private static readonly Regex VersionPattern = new(
        @"\A[0-9]+\.[0-9]+\.[0-9]+(?:-[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?\z",
        RegexOptions.NonBacktracking);
    /// <summary>
    /// Matches bare Windows device names; the COM and LPT numbers include the superscript digits as
    /// well as 0-9.
    /// </summary>
    private static readonly Regex ReservedDeviceName = new(
        @"\A(?:CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|(?:COM|LPT)[0-9¹²³])\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly char[] InvalidFileNameChars = Path.GetInvalidFileNameChars();

    public static ManifestInstallPaths Validate(LauncherManifest manifest, string installRoot)
    {
        if (manifest.Version is null || !VersionPattern.IsMatch(manifest.Version))
            throw new InvalidDataException("The launcher manifest has an invalid version.");

        // The version folder goes through the same segment and containment checks as the files, so
        // app-<version> must land directly under the install root.
        string versionDirectory = ResolveChildPath(installRoot, Constants.AppDirPrefix + manifest.Version);
        AssertNoReparsePoints(versionDirectory);

        var files = new List<ValidatedLauncherFile>(manifest.Files.Count);
        foreach (LauncherFile file in manifest.Files)
        {
            // A null entry gives a null path, which ResolveChildPath rejects by throwing, so the
            // null-forgiving add below is only reached for real entries.
            string targetPath = ResolveChildPath(versionDirectory, file?.Path);
            AssertNoReparsePoints(targetPath);
            files.Add(new ValidatedLauncherFile(file!, targetPath));
        }

        return new ManifestInstallPaths(versionDirectory, files);
    }

    private static string ResolveChildPath(string root, string? relativePath)
    {
        // Both slash kinds split, so 'bin/x.dll' and 'bin\x.dll' give the same segments. '.' and
        // '..' end in a dot and are rejected, and so are the empty segments produced by '//' or a
        // leading slash.
        string[]? segments = relativePath?.Split('/', '\\');
        if (segments is null || segments.Any(segment => !IsSafeSegment(segment)))
            throw new InvalidDataException("The launcher manifest has an invalid file path.");

        string fullRoot = Path.GetFullPath(root);
        // The trailing separator stops a sibling such as C:\ab\f from passing the prefix test for
        // root C:\a.
        string rootWithSeparator = Path.EndsInDirectorySeparator(fullRoot)
            ? fullRoot
            : fullRoot + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(Path.Combine(fullRoot, string.Join(Path.DirectorySeparatorChar, segments)));
        if (!fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The launcher manifest has a file path outside the installation folder.");

        return fullPath;
    }

    private static bool IsSafeSegment(string segment)
    {
        // Rejects empty names, names with a trailing dot or leading or trailing spaces, and names
        // with any invalid file-name character, since Windows strips trailing dots and spaces and
        // the name would then point elsewhere.
        if (segment.Length == 0 || segment.EndsWith('.') || segment != segment.Trim(' ') ||
            segment.IndexOfAny(InvalidFileNameChars) >= 0)
            return false;

        // Windows treats the first dot as an extension separator for reserved device names.
        int extensionIndex = segment.IndexOf('.');
        // Example: 'nul .txt' gives 'nul ' before the dot, trimmed to 'nul', which matches and is
        // rejected; 'console' does not match.
        string deviceName = (extensionIndex < 0 ? segment : segment[..extensionIndex]).TrimEnd(' ');
        return !ReservedDeviceName.IsMatch(deviceName);
    }

    public static void AssertNoReparsePoints(string fullPath)
    {
        string? root = Path.GetPathRoot(fullPath);
        // The walk starts at the drive root and adds one component at a time, so a junction on any
        // ancestor is caught, not only on the last component.
        string[] relativeParts = fullPath[root!.Length..].Split(Path.DirectorySeparatorChar);
        string current = root;

        foreach (string part in relativeParts)
        {
            current = Path.Combine(current, part);
            try
            {
                // The first missing component ends the walk through the catches below, since
                // nothing beneath it exists to be a link.
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("The installation path contains a symbolic link or junction.");
            }
            catch (FileNotFoundException) { break; }
            catch (DirectoryNotFoundException) { break; }
        }
    }
}
