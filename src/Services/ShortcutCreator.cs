using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using TalleLia.Config;
using TalleLia.Helpers;

namespace TalleLia.Services;

/// <summary>
/// Writes the desktop and Start menu shortcuts through the Windows shell's link object; every
/// failure is logged and swallowed, so install and uninstall never fail here.
/// </summary>
internal static class ShortcutCreator
{
    private static string ShortcutFileName => Constants.ShortcutName + ".lnk";

    private static IEnumerable<string> ShortcutPaths => new[]
    {
        Path.Combine(PathResolver.DesktopDir, ShortcutFileName),
        Path.Combine(PathResolver.StartMenuProgramsDir, ShortcutFileName),
    };

    public static void CreateAll()
    {
        // Each path has its own try, so a failure on the desktop shortcut does not stop the Start
        // menu one.
        foreach (var path in ShortcutPaths)
        {
            try
            {
                // The shell link is COM, so its class must be created on Windows; elsewhere this throws
                // and is logged below.
                var link = (IShellLinkW)new ShellLink();
                // The shortcut starts UpdateExePath, which is told which launcher to run through
                // the arguments.
                link.SetPath(PathResolver.UpdateExePath);
                // The quotes keep a launcher name with spaces as one argument.
                link.SetArguments($"--processStart \"{Constants.LauncherExeName}\"");
                link.SetWorkingDirectory(PathResolver.InstallRoot);
                // Index 0 is the first icon in that file.
                link.SetIconLocation(PathResolver.InstalledIconPath, 0);
                ((IPersistFile)link).Save(path, true);
                InstallerLogger.Info("Shortcut created: " + path);
            }
            catch (Exception e)
            {
                InstallerLogger.Error("Shortcut creation failed (non-fatal): " + path, e);
            }
        }
    }

    public static void RemoveAll()
    {
        foreach (var path in ShortcutPaths)
        {
            try
            {
                // A missing shortcut is skipped without a log line.
                if (!File.Exists(path)) continue;
                File.Delete(path);
                InstallerLogger.Info("Shortcut removed: " + path);
            }
            catch (Exception e)
            {
                InstallerLogger.Warn("Shortcut removal failed (non-fatal): " + path + ": " + e.Message);
            }
        }
    }

    /// <summary>
    /// ComImport with a Guid makes new ShellLink() create that COM class; the body stays empty
    /// because COM supplies the members.
    /// </summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }

    /// <summary>
    /// The methods stand in their vtable order; only the setters are called.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        /// <summary>
        /// Unused getters must stay: dropping or moving any line shifts every later slot, and
        /// SetPath would then call a different method. With InterfaceIsIUnknown, the slots start
        /// right after IUnknown's three.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, int fFlags);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
        void Resolve(IntPtr hwnd, int fFlags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }
}
