/*
 * Writes and removes the per-user uninstall entry for the launcher under HKEY_CURRENT_USER at
 * PathResolver.RegistryUninstallSubKey. Register records the name, version, publisher, location,
 * icon, an uninstall command and an estimated size; Unregister deletes the whole key. Both catch
 * every exception and only log it, so neither can fail an install or uninstall.
 */
using System.IO;
using Microsoft.Win32;
using TalleLia.Config;
using TalleLia.Helpers;

namespace TalleLia.Services;

internal static class RegistryRegistrar
{
    public static void Register(string version, long installSizeBytes)
    {
        try
        {
            // CreateSubKey also opens an existing key, so rerunning the install overwrites the
            // values in place.
            using var key = Registry.CurrentUser.CreateSubKey(PathResolver.RegistryUninstallSubKey);
            if (key == null)
                throw new InvalidOperationException("CreateSubKey returned null");

            key.SetValue("DisplayName", Constants.AppDisplayName, RegistryValueKind.String);
            key.SetValue("DisplayVersion", version, RegistryValueKind.String);
            key.SetValue("Publisher", Constants.Publisher, RegistryValueKind.String);
            key.SetValue("InstallLocation", PathResolver.InstallRoot, RegistryValueKind.String);

            // Update.exe becomes the icon source when the installed icon file is missing.
            var iconPath = File.Exists(PathResolver.InstalledIconPath)
                ? PathResolver.InstalledIconPath
                : PathResolver.UpdateExePath;
            key.SetValue("DisplayIcon", iconPath, RegistryValueKind.String);

            var selfPath = Path.Combine(PathResolver.InstallRoot, "TalleLia.exe");
            // The command runs the copy that the install flow placed at InstallRoot\TalleLia.exe,
            // passing --uninstall.
            key.SetValue("UninstallString", $"\"{selfPath}\" --uninstall", RegistryValueKind.String);

            // EstimatedSize is stored in kilobytes as a DWORD: 52,428,800 bytes gives 51200. A
            // size of 0 leaves the value unset.
            if (installSizeBytes > 0)
                key.SetValue("EstimatedSize", (int)(installSizeBytes / 1024), RegistryValueKind.DWord);

            key.SetValue("URLInfoAbout", Constants.SupportUrl, RegistryValueKind.String);
            key.SetValue("HelpLink", Constants.HelpUrl, RegistryValueKind.String);
            // Setting NoModify and NoRepair to 1 hides the modify and repair options for this
            // entry.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);

            InstallerLogger.Info($"Registry: registered HKCU\\{PathResolver.RegistryUninstallSubKey} (v{version}, {installSizeBytes / 1024 / 1024} MB)");
        }
        catch (Exception e)
        {
            InstallerLogger.Error("Registry registration failed (non-fatal)", e);
        }
    }

    public static void Unregister()
    {
        try
        {
            // With throwOnMissingSubKey false, removing an entry that is already gone succeeds
            // silently.
            Registry.CurrentUser.DeleteSubKeyTree(PathResolver.RegistryUninstallSubKey, throwOnMissingSubKey: false);
            InstallerLogger.Info("Registry: removed HKCU\\" + PathResolver.RegistryUninstallSubKey);
        }
        catch (Exception e)
        {
            InstallerLogger.Warn("Registry unregister failed (non-fatal): " + e.Message);
        }
    }
}
