/*
 * Turns launch at sign-in on and off through a shortcut in the user's Startup folder: the
 * shortcut's existence is the enabled state, and SetEnabled creates or deletes it. Reading or
 * writing the shortcut's target goes through the Windows Script Host shell COM object, called via
 * dynamic.
 */
namespace TaskbarLauncher.Services;

public static class StartupService
{
    private const string ShortcutName = "TaskbarLauncher.lnk";

    public static string StartupFolder =>
        Environment.GetFolderPath(Environment.SpecialFolder.Startup);

    public static string ShortcutPath => Path.Combine(StartupFolder, ShortcutName);

    /// <summary>
    /// Only checks that the file exists, so a shortcut pointing somewhere else still counts as
    /// enabled; GetShortcutTarget shows where it points.
    /// </summary>
    public static bool IsEnabled() => File.Exists(ShortcutPath);

    public static void SetEnabled(bool enabled)
    {
        if (enabled)
        {
            CreateShortcut();
        }
        else
        {
            RemoveShortcut();
        }
    }

    /// <summary>
    /// Returns null when there is no shortcut; throws InvalidOperationException when WScript.Shell
    /// cannot be found or created.
    /// </summary>
    public static string? GetShortcutTarget()
    {
        if (!File.Exists(ShortcutPath))
        {
            return null;
        }

        var shellType = Type.GetTypeFromProgID("WScript.Shell")
                        ?? throw new InvalidOperationException("Windows Script Host is not available.");
        dynamic shell = Activator.CreateInstance(shellType)
                        ?? throw new InvalidOperationException("Could not create Windows Script Host shell.");
        dynamic shortcut = shell.CreateShortcut(ShortcutPath);
        return shortcut.TargetPath;
    }

    private static void CreateShortcut()
    {
        Directory.CreateDirectory(StartupFolder);
        // Environment.ProcessPath can be null, so the fallback assumes the executable sits in the
        // app folder.
        var exePath = Environment.ProcessPath ?? Path.Combine(ConfigService.AppFolder, "TaskbarLauncher.exe");

        var shellType = Type.GetTypeFromProgID("WScript.Shell")
                        ?? throw new InvalidOperationException("Windows Script Host is not available.");
        dynamic shell = Activator.CreateInstance(shellType)
                        ?? throw new InvalidOperationException("Could not create Windows Script Host shell.");
        // If a shortcut already exists, it is updated and re-saved, so enabling twice refreshes
        // the target path.
        dynamic shortcut = shell.CreateShortcut(ShortcutPath);
        shortcut.TargetPath = exePath;
        shortcut.WorkingDirectory = ConfigService.AppFolder;
        shortcut.Description = "Start Taskbar Launcher";
        shortcut.Save();
    }

    private static void RemoveShortcut()
    {
        // Disabling when no shortcut exists does nothing.
        if (File.Exists(ShortcutPath))
        {
            File.Delete(ShortcutPath);
        }
    }
}
