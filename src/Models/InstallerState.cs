namespace TalleLia.Models;

/// <summary>
/// États du moteur d'installation.
/// </summary>
internal enum InstallerState
{
    /// <summary>
    /// Checking is the first member and so the enum's default value.
    /// </summary>
    Checking,
    Downloading,
    Done,
    Offline,
    Error,
    Uninstalling,
    UninstallDone,
}
