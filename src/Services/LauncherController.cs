/*
 * Runs the tray-resident side of the launcher. Start loads the config, applies its theme, builds
 * the notification-area icon and menu, and registers the global hotkey. The hotkey, a double-click
 * and the menu all lead to TogglePopup, which builds a new popup each time and hands it callbacks
 * for launching, opening a whole menu, editing and opening folders. Launches go through
 * TryLaunchItem, which expands environment variables, picks a working folder and may elevate.
 * Successful launches go onto a capped recent list that is saved with the config, and failures are
 * shown in message boxes.
 */
using System.Diagnostics;
using System.Drawing;
using TaskbarLauncher.Models;
using TaskbarLauncher.Views;
using Forms = System.Windows.Forms;
using Wpf = System.Windows;

namespace TaskbarLauncher.Services;

public sealed class LauncherController : IDisposable
{
    /// <summary>
    /// Cap on Config.RecentItems: after each insert, RecordRecentItem trims the list back to this
    /// length, so the oldest entries fall off the end.
    /// </summary>
    private const int MaxRecentItems = 8;
    /// <summary>
    /// Created once with the controller and disposed in Dispose; RegisterHotkey re-registers this
    /// same instance on reload rather than creating a new one.
    /// </summary>
    private readonly HotkeyService hotkeyService = new();
    private Forms.NotifyIcon? notifyIcon;
    private LauncherPopup? popup;
    private MainWindow? settingsWindow;
    private AboutWindow? aboutWindow;

    /// <summary>
    /// Replaced wholesale by Start and ReloadConfig; a popup receives whatever instance is current
    /// when it is opened.
    /// </summary>
    public LauncherConfig Config { get; private set; } = new();

    public void Start()
    {
        Config = ConfigService.Load();
        ThemeService.Apply(Config.ThemeScheme);
        CreateTrayIcon();
        RegisterHotkey();
    }

    public void ReloadConfig()
    {
        Config = ConfigService.Load();
        ThemeService.Apply(Config.ThemeScheme);
        RegisterHotkey();
        // Dropping the open popup means the next toggle builds a new one from the reloaded config
        // instead of showing the old items.
        popup?.Close();
        popup = null;
    }

    public void ShowSettings()
    {
        // The window is created once and kept; nothing here resets the field, so later calls reuse
        // the same instance.
        settingsWindow ??= new MainWindow(this);
        settingsWindow.Show();
        settingsWindow.Activate();
    }

    public void ShowSettings(LauncherItem itemToEdit)
    {
        settingsWindow ??= new MainWindow(this);
        // Unlike the parameterless overload, this does not call Show or Activate here; it only
        // passes the item to the window.
        settingsWindow.SelectItemForEdit(itemToEdit);
    }

    public void ShowAbout()
    {
        // A still-visible About window is brought forward instead of opening a second one; the
        // Closed handler clears the field so a later call builds a fresh window.
        if (aboutWindow?.IsVisible == true)
        {
            aboutWindow.Activate();
            return;
        }

        aboutWindow = new AboutWindow();
        aboutWindow.Closed += (_, _) => aboutWindow = null;
        aboutWindow.Show();
        aboutWindow.Activate();
    }

    public void TogglePopup()
    {
        // A visible popup is closed and dropped; otherwise a new popup is constructed on every
        // call.
        if (popup?.IsVisible == true)
        {
            popup.Close();
            popup = null;
            return;
        }

        // ShowSettings is passed twice; for each argument the compiler picks the parameterless or
        // the LauncherItem overload to match that parameter's delegate type.
        popup = new LauncherPopup(
            Config,
            LaunchItem,
            OpenAllItems,
            ShowSettings,
            ShowSettings,
            OpenContainingFolderFromPopup);
        // Clears the field however the popup closes, including the Close calls after a launch, so
        // the checks here never see a closed window.
        popup.Closed += (_, _) => popup = null;
        popup.ShowNearTaskbar();
    }

    public void Dispose()
    {
        hotkeyService.Dispose();
        notifyIcon?.Dispose();
    }

    private void RegisterHotkey()
    {
        // Removing the handler before adding it keeps exactly one subscription across reloads;
        // otherwise one press would run TogglePopup several times, opening and then closing the
        // popup.
        hotkeyService.Pressed -= HotkeyPressed;
        hotkeyService.Register(Config.Hotkey);
        hotkeyService.Pressed += HotkeyPressed;
    }

    private void HotkeyPressed(object? sender, EventArgs e)
    {
        // Invoke runs TogglePopup on the WPF dispatcher thread, because it creates and closes WPF
        // windows.
        Wpf.Application.Current.Dispatcher.Invoke(TogglePopup);
    }

    private void CreateTrayIcon()
    {
        notifyIcon = new Forms.NotifyIcon
        {
            Text = "Taskbar Launcher",
            Icon = LoadTrayIcon(),
            Visible = true,
            ContextMenuStrip = new Forms.ContextMenuStrip()
        };

        notifyIcon.DoubleClick += (_, _) => TogglePopup();
        notifyIcon.ContextMenuStrip.Items.Add("Open Launcher", null, (_, _) => TogglePopup());
        notifyIcon.ContextMenuStrip.Items.Add("Settings", null, (_, _) => ShowSettings());
        notifyIcon.ContextMenuStrip.Items.Add("About", null, (_, _) => ShowAbout());
        notifyIcon.ContextMenuStrip.Items.Add("Reload Config", null, (_, _) => ReloadConfig());
        notifyIcon.ContextMenuStrip.Items.Add("Open Config Folder", null, (_, _) => ConfigService.OpenConfigFolder());
        notifyIcon.ContextMenuStrip.Items.Add("Exit", null, (_, _) => Wpf.Application.Current.Shutdown());
    }

    /// <summary>
    /// A missing resource stream, or any exception while loading, falls back to the stock
    /// application icon, so the tray icon is still created.
    /// </summary>
    private static Icon LoadTrayIcon()
    {
        try
        {
            var resource = Wpf.Application.GetResourceStream(
                new Uri("pack://application:,,,/Assets/TrayIcon.ico", UriKind.Absolute));
            if (resource?.Stream is null)
            {
                return SystemIcons.Application;
            }

            // The icon read from the stream is disposed when this scope ends, so a clone is what
            // gets handed to the tray.
            using var source = new Icon(resource.Stream);
            return (Icon)source.Clone();
        }
        catch
        {
            return SystemIcons.Application;
        }
    }

    private void LaunchItem(LauncherItem item)
    {
        // On success the popup closes; on failure it stays open. A false result with no error (a
        // menu, a disabled item or a blank target) shows nothing.
        if (TryLaunchItem(item, out var error))
        {
            RecordRecentItem(item);
            popup?.Close();
            return;
        }

        if (!string.IsNullOrWhiteSpace(error))
        {
            Wpf.MessageBox.Show(error, "Taskbar Launcher");
        }
    }

    private void RecordRecentItem(LauncherItem item)
    {
        // Menus, disabled entries and entries with blank targets are never recorded.
        if (item.Type == LauncherItemType.Menu ||
            item.IsDisabled ||
            string.IsNullOrWhiteSpace(item.Target))
        {
            return;
        }

        // Example: with recent entries A, B, C, launching B again removes B and reinserts it at
        // index 0, giving B, A, C.
        Config.RecentItems.RemoveAll(recent => IsSameRecentItem(recent, item));
        Config.RecentItems.Insert(0, CreateRecentItem(item));

        // For example, nine entries after the insert gives RemoveRange(8, 1), which drops the
        // oldest.
        if (Config.RecentItems.Count > MaxRecentItems)
        {
            Config.RecentItems.RemoveRange(MaxRecentItems, Config.RecentItems.Count - MaxRecentItems);
        }

        // The config is written after every recorded launch.
        ConfigService.Save(Config);
    }

    private static bool IsSameRecentItem(LauncherItem recent, LauncherItem item)
    {
        // Target and arguments are compared ignoring case, and null arguments count as equal to
        // empty ones.
        return string.Equals(recent.Target, item.Target, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(recent.Arguments ?? string.Empty, item.Arguments ?? string.Empty, StringComparison.OrdinalIgnoreCase);
    }

    private static LauncherItem CreateRecentItem(LauncherItem item)
    {
        // The copy clears IsFavorite and IsDisabled and gets an empty Children list, so recent
        // entries are flat, enabled copies.
        return new LauncherItem
        {
            Title = item.Title,
            Type = item.Type,
            Target = item.Target,
            Arguments = item.Arguments,
            WorkingFolder = item.WorkingFolder,
            Notes = item.Notes,
            IconPath = item.IconPath,
            IsFavorite = false,
            IsDisabled = false,
            RunAsAdmin = item.RunAsAdmin,
            StartMinimized = item.StartMinimized,
            DisplayMode = item.DisplayMode,
            Children = []
        };
    }

    /// <summary>
    /// Launches only direct children of the menu; nested menus are skipped, not descended into, and
    /// only successful launches are counted and recorded.
    /// </summary>
    private void OpenAllItems(LauncherItem menuItem)
    {
        var failures = new List<string>();
        var opened = 0;
        foreach (var item in menuItem.Children)
        {
            if (item.Type == LauncherItemType.Menu || item.IsDisabled || string.IsNullOrWhiteSpace(item.Target))
            {
                continue;
            }

            if (TryLaunchItem(item, out var error))
            {
                opened++;
                RecordRecentItem(item);
            }
            else if (!string.IsNullOrWhiteSpace(error))
            {
                failures.Add(error);
            }
        }

        // The popup closes even if some launches failed, unlike LaunchItem.
        popup?.Close();

        if (failures.Count > 0)
        {
            // At most the first five error messages are listed, while the count covers every
            // failure.
            Wpf.MessageBox.Show(
                $"Opened {opened} item(s), but {failures.Count} item(s) failed:\n\n{string.Join("\n\n", failures.Take(5))}",
                "Taskbar Launcher");
        }
    }

    private void OpenContainingFolderFromPopup(LauncherItem item)
    {
        if (OpenContainingFolder(item, out var error))
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(error))
        {
            Wpf.MessageBox.Show(error, "Taskbar Launcher");
        }
    }

    /// <summary>
    /// A folder target is opened as is; otherwise its parent folder is opened. Menus and blank
    /// targets return false with no error, so callers stay silent.
    /// </summary>
    public static bool OpenContainingFolder(LauncherItem item, out string? error)
    {
        error = null;
        if (item.Type == LauncherItemType.Menu || string.IsNullOrWhiteSpace(item.Target))
        {
            return false;
        }

        var target = Environment.ExpandEnvironmentVariables(item.Target);
        // Example: "C:\Tools\app.exe" is not a directory, so GetDirectoryName gives "C:\Tools",
        // which must exist for the call to go on.
        var folder = Directory.Exists(target) ? target : Path.GetDirectoryName(target);
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            error = $"{item.Title}: Containing folder was not found.";
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = folder,
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception ex)
        {
            error = $"{item.Title}: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Skipped items return false with a null error. Any exception from Process.Start, including a
    /// declined elevation prompt, becomes "Title: message".
    /// </summary>
    private static bool TryLaunchItem(LauncherItem item, out string? error)
    {
        error = null;
        if (item.Type == LauncherItemType.Menu || item.IsDisabled || string.IsNullOrWhiteSpace(item.Target))
        {
            return false;
        }

        var target = Environment.ExpandEnvironmentVariables(item.Target);
        // RunAsAdmin is honoured only for App and File items and is ignored for other types.
        var runAsAdmin = item.RunAsAdmin && CanRunAsAdmin(item.Type);
        // Only elevated launches search folders for bare names; a normal shell-execute launch
        // passes the target through unchanged.
        var startTarget = runAsAdmin ? ResolveExecutableTarget(target) : target;
        var workingDirectory = GetWorkingDirectory(item, target);

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = startTarget,
                Arguments = item.Arguments ?? string.Empty,
                UseShellExecute = true,
                WorkingDirectory = workingDirectory
            };

            if (runAsAdmin)
            {
                // With UseShellExecute set, the "runas" verb asks Windows to start the target
                // elevated.
                startInfo.Verb = "runas";
            }

            if (item.StartMinimized && CanUseLaunchOptions(item.Type))
            {
                startInfo.WindowStyle = ProcessWindowStyle.Minimized;
            }

            Process.Start(startInfo);
            return true;
        }
        catch (Exception ex)
        {
            error = $"{item.Title}: {ex.Message}";
            return false;
        }
    }

    public static bool CanRunAsAdmin(LauncherItemType itemType)
    {
        return itemType is LauncherItemType.App or LauncherItemType.File;
    }

    public static bool CanUseLaunchOptions(LauncherItemType itemType)
    {
        return itemType is LauncherItemType.App or LauncherItemType.File;
    }

    /// <summary>
    /// Precedence: a configured working folder that exists (App and File only), then the target
    /// itself if it is a folder, else the app folder. A configured folder that does not exist falls
    /// through without an error.
    /// </summary>
    private static string GetWorkingDirectory(LauncherItem item, string target)
    {
        if (CanUseLaunchOptions(item.Type) && !string.IsNullOrWhiteSpace(item.WorkingFolder))
        {
            var configured = Environment.ExpandEnvironmentVariables(item.WorkingFolder.Trim());
            if (Directory.Exists(configured))
            {
                return configured;
            }
        }

        return Directory.Exists(target) ? target : ConfigService.AppFolder;
    }

    /// <summary>
    /// A rooted path, or one with any directory part such as "tools\x.exe", is returned unchanged.
    /// A bare name is tried under the current directory, the Windows folder, the system folder,
    /// then each PATH entry, in that order. Duplicates are removed ignoring case and missing
    /// folders are skipped. No extension is added, so "cmd" only matches a file literally named
    /// "cmd". If nothing matches, the bare name is returned.
    /// </summary>
    private static string ResolveExecutableTarget(string target)
    {
        if (Path.IsPathRooted(target) || Path.GetDirectoryName(target) is { Length: > 0 })
        {
            return target;
        }

        var folders = new List<string>
        {
            Environment.CurrentDirectory,
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.System)
        };

        folders.AddRange((Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        foreach (var folder in folders.Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists))
        {
            var candidate = Path.Combine(folder, target);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return target;
    }
}
