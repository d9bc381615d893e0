using System.Windows;
using TalleLia.Config;
using TalleLia.Helpers;
using TalleLia.Services;
using TalleLia.ViewModels;

namespace TalleLia;

/// <summary>
/// Reads the command line, then runs one flow: uninstall with --uninstall, else install; with
/// --silent no window is shown and the program exits when the flow ends.
/// </summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // First, since calls made before Init are dropped.
        InstallerLogger.Init();

        var uninstall = e.Args.Contains(Constants.UninstallFlag);
        var silent = e.Args.Contains(Constants.SilentFlag);

        var vm = new MainViewModel();
        var service = new InstallerService(vm, Dispatcher);

        if (!silent)
        {
            var window = new MainWindow { DataContext = vm };
            window.Closed += (_, _) =>
            {
                service.Cancel();
                Shutdown();
            };
            window.Show();
        }

        await Task.Run(() => uninstall ? service.RunUninstallAsync() : service.RunInstallAsync());

        if (silent)
            Shutdown();
    }
}
