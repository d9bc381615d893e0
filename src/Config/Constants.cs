namespace TalleLia.Config;

internal static class Constants
{
    /// <summary>
    /// Base window size in pixels, used together with ScreenFraction.
    /// </summary>
    public const int WindowBaseWidth = 1110;
    public const int WindowBaseHeight = 734;
    public const double ScreenFraction = 0.75;

    /// <summary>
    /// URL du registre des jeux.
    /// </summary>
    public const string GameDataUrl = "https://cdn.braravik.example/gameData.json";

    /// <summary>
    /// Chemin d'installation : LocalAppData + "BraraVik/Launcher".
    /// </summary>
    public const string InstallRelativePath = "BraraVik/Launcher";

    /// <summary>
    /// Sous-dossier parent qu'on crée dans LocalAppData pour ranger le launcher.
    /// </summary>
    public const string LocalAppDataSubdir = "BraraVik";

    /// <summary>
    /// Nom du raccourci de bureau et du menu Démarrer.
    /// </summary>
    public const string ShortcutName = "BraraVik Launcher";

    /// <summary>
    /// Nom de la clé du registre Windows pour la désinstallation
    /// (apparaît dans "Applications et fonctionnalités").
    /// </summary>
    public const string UninstallRegistryKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\BraraVikLauncher";

    /// <summary>
    /// Ancien dossier d'installation Electron.
    /// </summary>
    public const string LegacyElectronDirName = "electron";

    public const string AppDirPrefix = "app-";
    public const string UpdateExeName = "Update.exe";
    public const string LauncherExeName = "Launcher.exe";
    public const string IconFileName = "icon.ico";
    /// <summary>
    /// Lives inside InstallRoot, so the logger must create that folder before writing.
    /// </summary>
    public const string LogFileName = "installer.log";

    public const string AppDisplayName = "BraraVik Launcher";
    public const string Publisher = "LANVELIN Team";
    public const string SupportUrl = "https://braravik.example/";
    public const string HelpUrl = "https://braravik.example/";

    /// <summary>
    /// Command-line switches; argument matching must use these exact strings.
    /// </summary>
    public const string UninstallFlag = "--uninstall";

    public const string SilentFlag = "--silent";

    /// <summary>
    /// Seconds, not milliseconds.
    /// </summary>
    public const int HttpTimeoutSeconds = 30;
    public const string UserAgent = "TalleLia/1.0";
}
