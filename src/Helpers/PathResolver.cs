/*
 * Derives the installer's folders, files and registry key from the current user's LocalAppData,
 * Desktop and Start Menu folders. Each property recomputes its path on every read instead of
 * caching it.
 */
using System;
using System.IO;
using TalleLia.Config;

namespace TalleLia.Helpers;

internal static class PathResolver
{
    public static string LocalAppData =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public static string CompanyDir =>
        Path.Combine(LocalAppData, Constants.LocalAppDataSubdir);

    public static string InstallRoot =>
        Path.Combine(LocalAppData, Constants.InstallRelativePath.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// CompanyDir is the parent of InstallRoot, so the legacy folder sits beside the launcher
    /// folder, not inside it.
    /// </summary>
    public static string LegacyElectronDir => Path.Combine(CompanyDir, Constants.LegacyElectronDirName);

    public static string UpdateExePath => Path.Combine(InstallRoot, Constants.UpdateExeName);

    public static string InstalledIconPath => Path.Combine(InstallRoot, Constants.IconFileName);

    public static string LogFilePath => Path.Combine(InstallRoot, Constants.LogFileName);

    public static string RegistryUninstallSubKey => Constants.UninstallRegistryKey;

    /// <summary>
    /// The version is used as given, e.g. '2.0.1' becomes InstallRoot\app-2.0.1; manifest versions
    /// are checked by ManifestInstallPaths.Validate instead.
    /// </summary>
    public static string AppVersionDir(string version) =>
        Path.Combine(InstallRoot, Constants.AppDirPrefix + version);

    public static string LauncherExeInVersion(string version) =>
        Path.Combine(AppVersionDir(version), Constants.LauncherExeName);

    public static string DesktopDir =>
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    public static string StartMenuProgramsDir =>
        Environment.GetFolderPath(Environment.SpecialFolder.Programs);
}
