/*
 * Copies Update.exe, an embedded assembly resource, and the icon, a WPF pack resource, into the
 * install root. The directory is created first because both writes open their target with
 * FileMode.Create, which needs the folder to exist. If Update.exe is missing, an exception stops
 * deployment before the icon is written; if the icon is missing, only a warning is logged.
 */
using System;
using System.IO;
using TalleLia.Helpers;

namespace TalleLia.Services
{
    /// <summary>
    /// Deploys Update.exe and the launcher icon to the install root.
    /// Update.exe is an embedded resource; the icon is an application resource.
    /// </summary>
    internal static class UpdateExeDeployer
    {
        private const string UpdateExeResourceName = "Update.exe";

        public static void DeployToInstallRoot()
        {
            Directory.CreateDirectory(PathResolver.InstallRoot);
            WriteEmbeddedResource(UpdateExeResourceName, PathResolver.UpdateExePath);
            WriteWpfResource("Resources/icon.ico", PathResolver.InstalledIconPath);
            InstallerLogger.Info($"Deployed Update.exe + icon.ico to {PathResolver.InstallRoot}");
        }

        private static void WriteEmbeddedResource(string logicalName, string targetPath)
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // The lookup uses the exact logical name given to the resource at build time.
            using var resStream = assembly.GetManifestResourceStream(logicalName);
            if (resStream is null)
                throw new FileNotFoundException(
                    $"Embedded resource '{logicalName}' not found. Build the installer with RegionalUpdateExePath.");

            // FileMode.Create overwrites any earlier copy, so running this again replaces both
            // files. FileShare.None keeps other processes from opening the file while it is
            // written.
            using var target = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);
            resStream.CopyTo(target);
            InstallerLogger.Info($"Wrote {targetPath} ({resStream.Length} bytes)");
        }

        /// <summary>
        /// Pull a resource from the WPF application — used for the icon that
        /// shortcuts look at.
        /// </summary>
        private static void WriteWpfResource(string relativePath, string targetPath)
        {
            var info = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/" + relativePath, UriKind.Absolute));

            if (info is null)
            {
                InstallerLogger.Warn($"WPF resource '{relativePath}' not found — shortcuts will use a generic icon");
                return;
            }

            using Stream stream = info.Stream;
            using var target = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);
            stream.CopyTo(target);
            InstallerLogger.Info($"Wrote {targetPath}");
        }
    }
}
