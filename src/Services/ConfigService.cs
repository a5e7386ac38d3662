/*
 * Loads, saves, backs up, imports and exports the launcher's JSON configuration, which is stored
 * as config.json beside the executable. Every read uses one shared options object. The result is
 * then normalized: enum values are reset and the recent-items list is pruned before it is returned
 * or written. Imports from a chosen file also run a validation pass that throws
 * InvalidDataException on structural problems. Load, ImportFrom, Restore and ResetToDefaults all
 * end by writing config.json, so what they return is also what is on disk.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using TaskbarLauncher.Models;

namespace TaskbarLauncher.Services;

public static class AppInfo
{
    public const string ProductName = "Taskbar Launcher";

    /// <summary>
    /// Reads the informational version attribute, which can carry text such as a prerelease suffix,
    /// and falls back to "development" when the assembly has none.
    /// </summary>
    public static string Version =>
        Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion
        ?? "development";

    public const string Author = "Alex Sample";
    public const string GiveawaySiteUrl = "";

    public static string Build =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString()
        ?? "development";
}

public static class ConfigService
{
    /// <summary>
    /// Shared by every serialize and deserialize call here, so files written by Save and ExportTo
    /// are read back with the same indentation and case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    static ConfigService()
    {
        // Enums are written as names, but the converter still accepts integers on read. That is
        // why enum values are checked with Enum.IsDefined after deserializing.
        JsonOptions.Converters.Add(new JsonStringEnumConverter());
    }

    /// <summary>
    /// config.json and the backups folder sit next to the executable rather than in a per-user
    /// folder.
    /// </summary>
    public static string AppFolder => AppContext.BaseDirectory;
    public static string ConfigPath => Path.Combine(AppFolder, "config.json");
    public static string BackupFolder => Path.Combine(AppFolder, "backups");

    /// <summary>
    /// On first run a default config is written, so the file exists afterwards. An existing file is
    /// normalized and rewritten on every load, so corrections such as pruned recent items persist.
    /// A literal null JSON document is replaced by defaults.
    /// </summary>
    public static LauncherConfig Load()
    {
        if (!File.Exists(ConfigPath))
        {
            var config = CreateDefaultConfig();
            Save(config);
            return config;
        }

        var json = File.ReadAllText(ConfigPath);
        var loaded = JsonSerializer.Deserialize<LauncherConfig>(json, JsonOptions) ?? CreateDefaultConfig();

        NormalizeConfig(loaded);
        Save(loaded);
        return loaded;
    }

    public static void Save(LauncherConfig config)
    {
        var json = JsonSerializer.Serialize(config, JsonOptions);
        File.WriteAllText(ConfigPath, json);
    }

    /// <summary>
    /// Copies the current config.json to backups/config-yyyyMMdd-HHmmss.json and returns that path.
    /// If no config exists yet, defaults are written first so there is something to copy.
    /// </summary>
    public static string Backup()
    {
        Directory.CreateDirectory(BackupFolder);

        if (!File.Exists(ConfigPath))
        {
            Save(CreateDefaultConfig());
        }

        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var target = Path.Combine(BackupFolder, $"config-{stamp}.json");
        // With overwrite: false, File.Copy throws IOException if a backup with the same
        // second-resolution stamp already exists.
        File.Copy(ConfigPath, target, overwrite: false);
        return target;
    }

    public static string ExportTo(string destinationPath, LauncherConfig config)
    {
        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            throw new ArgumentException("Choose a destination path for the exported config.", nameof(destinationPath));
        }

        // Path.GetDirectoryName returns an empty string for a bare file name, so a directory is
        // created only when the destination names one.
        var directory = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Normalizes the caller's config object in place before writing it.
        NormalizeConfig(config);
        var json = JsonSerializer.Serialize(config, JsonOptions);
        File.WriteAllText(destinationPath, json);
        return destinationPath;
    }

    public static string ExportItemTo(string destinationPath, LauncherItem item)
    {
        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            throw new ArgumentException("Choose a destination path for the exported item.", nameof(destinationPath));
        }

        var directory = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // For a single item only display modes are normalized; the recent-item rules apply only at
        // config level.
        NormalizeDisplayModes(item);
        var json = JsonSerializer.Serialize(item, JsonOptions);
        File.WriteAllText(destinationPath, json);
        return destinationPath;
    }

    /// <summary>
    /// Parse failures are rewrapped as InvalidDataException with the JsonException kept as the
    /// inner exception, so callers catch one exception type for any unreadable file.
    /// </summary>
    public static LauncherItem ImportItemFrom(string sourcePath)
    {
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException("The selected item file was not found.", sourcePath);
        }

        var json = File.ReadAllText(sourcePath);

        LauncherItem item;
        try
        {
            item = JsonSerializer.Deserialize<LauncherItem>(json, JsonOptions)
                ?? throw new InvalidDataException("The selected item file could not be read.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The selected file is not a valid Taskbar Launcher item export.", ex);
        }

        // Validation runs before normalizing because NormalizeDisplayModes walks Children and
        // needs every list to be non-null.
        ValidateItem(item);
        NormalizeDisplayModes(item);
        return item;
    }

    /// <summary>
    /// Replaces the current config.json with the validated import; nothing is merged.
    /// </summary>
    public static LauncherConfig ImportFrom(string sourcePath)
    {
        var imported = ReadConfigFile(sourcePath);
        Save(imported);
        return imported;
    }

    public static LauncherConfig ResetToDefaults()
    {
        var config = CreateDefaultConfig();
        Save(config);
        return config;
    }

    /// <summary>
    /// Behaves the same as ImportFrom: any path is read through ReadConfigFile and then overwrites
    /// config.json.
    /// </summary>
    public static LauncherConfig Restore(string sourcePath)
    {
        var restored = ReadConfigFile(sourcePath);
        Save(restored);
        return restored;
    }

    /// <summary>
    /// Starting a directory path with UseShellExecute hands it to the shell, which opens it in a
    /// file browser.
    /// </summary>
    public static void OpenConfigFolder()
    {
        Directory.CreateDirectory(AppFolder);
        Process.Start(new ProcessStartInfo
        {
            FileName = AppFolder,
            UseShellExecute = true
        });
    }

    private static LauncherConfig CreateDefaultConfig()
    {
        // Builds two menus: Folders, holding Documents and Downloads, and Apps, holding Notepad.
        // Downloads is built as the user profile path plus "Downloads".
        var config = new LauncherConfig
        {
            Items =
            [
                new LauncherItem
                {
                    Title = "Folders",
                    Type = LauncherItemType.Menu,
                    Children =
                    [
                        new LauncherItem { Title = "Documents", Type = LauncherItemType.Folder, Target = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) },
                        new LauncherItem { Title = "Downloads", Type = LauncherItemType.Folder, Target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads") }
                    ]
                },
                new LauncherItem
                {
                    Title = "Apps",
                    Type = LauncherItemType.Menu,
                    Children =
                    [
                        new LauncherItem { Title = "Notepad", Type = LauncherItemType.App, Target = "notepad.exe", IconPath = "notepad.exe" }
                    ]
                }
            ]
        };

        // Fills in RecentItems and display modes, so the default object has the same shape as a
        // loaded file.
        NormalizeConfig(config);
        return config;
    }

    private static LauncherConfig ReadConfigFile(string sourcePath)
    {
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException("The selected config file was not found.", sourcePath);
        }

        var json = File.ReadAllText(sourcePath);

        LauncherConfig config;
        try
        {
            config = JsonSerializer.Deserialize<LauncherConfig>(json, JsonOptions)
                ?? throw new InvalidDataException("The selected config file could not be read.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The selected file is not a valid Taskbar Launcher config.", ex);
        }

        ValidateConfig(config);
        NormalizeConfig(config);
        return config;
    }

    /// <summary>
    /// Items must exist, while a missing RecentItems list is treated as empty. Every item in both
    /// lists is then checked recursively.
    /// </summary>
    private static void ValidateConfig(LauncherConfig config)
    {
        if (config.Items is null)
        {
            throw new InvalidDataException("The selected config is missing launcher items.");
        }

        config.RecentItems ??= [];

        foreach (var item in config.Items)
        {
            ValidateItem(item);
        }

        foreach (var item in config.RecentItems)
        {
            ValidateItem(item);
        }
    }

    /// <summary>
    /// Walks the whole tree depth-first. For example, a Menu whose grandchild has Type 99 is
    /// rejected with the grandchild's title in the message. A Children list set to null in the JSON
    /// is rejected rather than defaulted.
    /// </summary>
    private static void ValidateItem(LauncherItem item)
    {
        if (item.Children is null)
        {
            throw new InvalidDataException($"The item '{item.Title}' has an invalid children list.");
        }

        if (!Enum.IsDefined(typeof(LauncherItemType), item.Type))
        {
            throw new InvalidDataException($"The item '{item.Title}' has an invalid type.");
        }

        foreach (var child in item.Children)
        {
            ValidateItem(child);
        }
    }

    /// <summary>
    /// Requires non-null Items and non-null Children on every item. Invalid display mode and theme
    /// values fall back to CompactList and GarveLio.
    /// </summary>
    private static void NormalizeConfig(LauncherConfig config)
    {
        if (!Enum.IsDefined(typeof(LauncherDisplayMode), config.DisplayMode))
        {
            config.DisplayMode = LauncherDisplayMode.CompactList;
        }

        if (!Enum.IsDefined(typeof(LauncherThemeScheme), config.ThemeScheme))
        {
            config.ThemeScheme = LauncherThemeScheme.GarveLio;
        }

        config.RecentItems ??= [];

        // A recent entry must be launchable, so menus, disabled items and entries without a target
        // are dropped. The remaining entries are flattened below: favorite and disabled flags are
        // cleared and children removed.
        config.RecentItems.RemoveAll(item =>
            item.Type == LauncherItemType.Menu ||
            item.IsDisabled ||
            string.IsNullOrWhiteSpace(item.Target));

        foreach (var item in config.RecentItems)
        {
            item.IsFavorite = false;
            item.IsDisabled = false;
            item.Children = [];
            NormalizeDisplayModes(item);
        }

        foreach (var item in config.Items)
        {
            NormalizeDisplayModes(item);
        }
    }

    /// <summary>
    /// Recursive, so every nested child with an out-of-range display mode is reset to CompactList.
    /// </summary>
    private static void NormalizeDisplayModes(LauncherItem item)
    {
        if (!Enum.IsDefined(typeof(LauncherDisplayMode), item.DisplayMode))
        {
            item.DisplayMode = LauncherDisplayMode.CompactList;
        }

        foreach (var child in item.Children)
        {
            NormalizeDisplayModes(child);
        }
    }
}

/// <summary>
/// Maps each display mode to pixel sizes for layout. Any undefined value gets the CompactList
/// sizes, matching the fallback NormalizeConfig applies. For example, LargeIconWithText gives a
/// 32-pixel icon in a 52-pixel row.
/// </summary>
public static class DisplayModeMetrics
{
    public static double GetIconSize(LauncherDisplayMode displayMode) => displayMode switch
    {
        LauncherDisplayMode.CompactList => 14,
        LauncherDisplayMode.SmallIconWithText => 20,
        LauncherDisplayMode.LargeIconWithText => 32,
        LauncherDisplayMode.LargeIconOnly => 40,
        _ => 14
    };

    public static double GetRowHeight(LauncherDisplayMode displayMode) => displayMode switch
    {
        LauncherDisplayMode.CompactList => 28,
        LauncherDisplayMode.SmallIconWithText => 34,
        LauncherDisplayMode.LargeIconWithText => 52,
        LauncherDisplayMode.LargeIconOnly => 56,
        _ => 28
    };
}
