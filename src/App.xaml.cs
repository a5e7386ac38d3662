/*
 * Creates and starts a LauncherController at application startup, optionally opens one window
 * chosen by a command-line switch, and disposes the controller on exit.
 */
using System.Windows;
using TaskbarLauncher.Services;

namespace TaskbarLauncher;

public partial class App : Application
{
    private LauncherController? controller;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        controller = new LauncherController();
        controller.Start();

        // Switches match whole arguments, ignoring case; if several are given, only the first in
        // the order settings, about, launcher takes effect.
        if (e.Args.Contains("--show-settings", StringComparer.OrdinalIgnoreCase))
        {
            controller.ShowSettings();
        }
        else if (e.Args.Contains("--show-about", StringComparer.OrdinalIgnoreCase))
        {
            controller.ShowAbout();
        }
        else if (e.Args.Contains("--show-launcher", StringComparer.OrdinalIgnoreCase))
        {
            controller.TogglePopup();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The controller is still null if startup failed before it was assigned.
        controller?.Dispose();
        base.OnExit(e);
    }
}
