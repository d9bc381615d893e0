/*
 * Re-exports the installer's registry URL, install path, shortcut and uninstall-key constants
 * under a second class name, each equal to its Constants value.
 */
namespace TalleLia.Config;

internal static class RegionalConstants
{
    public const string GameDataUrl = Constants.GameDataUrl;

    public const string InstallRelativePath = Constants.InstallRelativePath;

    public const string LocalAppDataSubdir = Constants.LocalAppDataSubdir;
    public const string ShortcutName = Constants.ShortcutName;
    public const string UninstallRegistryKey = Constants.UninstallRegistryKey;
}
