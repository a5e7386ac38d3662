/*
 * Exercises ConfigService's static load, save, backup, restore, export, import and reset paths
 * against the real config.json and backup folder that sit beside the test assembly. Every test
 * starts and ends with neither of them present, and writes its own throwaway input files into a
 * per-instance temp directory. Tests build configs from small App leaves, save or import them,
 * then read the result back through Load or the raw file text. This checks what the service
 * normalizes, what it rejects and what it rewrites. Because the config path is shared state,
 * parallel test runs are switched off.
 */
using System.Text.Json;
using TaskbarLauncher.Models;
using TaskbarLauncher.Services;

// ConfigPath lies beside the test assembly, so all tests share one config.json.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaskbarLauncher.Tests;

public sealed class ConfigServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own scratch folder,
    /// which Dispose deletes recursively.
    /// </summary>
    private readonly string scratch = Directory.CreateTempSubdirectory("launcher-tests-").FullName;

    /// <summary>
    /// Clearing in the constructor keeps a config left by an earlier aborted run from leaking in;
    /// the first-load and invalid-import tests rely on config.json being absent.
    /// </summary>
    public ConfigServiceTests() => RemoveSavedConfig();

    public void Dispose()
    {
        RemoveSavedConfig();
        Directory.Delete(scratch, recursive: true);
    }

    /// <summary>
    /// File.Delete does not throw when the file is already gone, but Directory.Delete does, hence
    /// the Exists check on the backup folder only.
    /// </summary>
    private static void RemoveSavedConfig()
    {
        File.Delete(ConfigService.ConfigPath);
        if (Directory.Exists(ConfigService.BackupFolder))
        {
            Directory.Delete(ConfigService.BackupFolder, recursive: true);
        }
    }

    private string WriteScratchFile(string name, string text)
    {
        var path = Path.Combine(scratch, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The target is derived from the title, so Leaf("Mail") gets Target "Mail.exe"; several tests
    /// assert that derived target after a round trip.
    /// </summary>
    private static LauncherItem Leaf(string title) =>
        new() { Title = title, Type = LauncherItemType.App, Target = $"{title}.exe" };

    /// <summary>
    /// Expected default tree: two Menu items, Folders holding Documents and Downloads, and Apps
    /// holding a single notepad.exe child.
    /// </summary>
    private static void AssertDefaultMenus(LauncherConfig config)
    {
        Assert.Equal(["Folders", "Apps"], config.Items.Select(item => item.Title));
        Assert.All(config.Items, item => Assert.Equal(LauncherItemType.Menu, item.Type));
        Assert.Equal(["Documents", "Downloads"], config.Items[0].Children.Select(item => item.Title));
        Assert.Equal("notepad.exe", Assert.Single(config.Items[1].Children).Target);
    }

    [Fact]
    public void FirstLoadWritesDefaultConfig()
    {
        // The constructor removed config.json, so Load has to build the defaults and write them to
        // disk, which the raw-text check below reads.
        var config = ConfigService.Load();

        AssertDefaultMenus(config);
        Assert.Equal("Ctrl+Alt+Space", config.Hotkey);
        Assert.Empty(config.RecentItems);
        // Enums are stored by name.
        Assert.Contains("\"Type\": \"Menu\"", File.ReadAllText(ConfigService.ConfigPath));
    }

    [Fact]
    public void SaveThenLoadNormalizesTheConfig()
    {
        // Mixes out-of-range enum values with a recent list of a menu, a disabled leaf, a
        // whitespace-target item and a favorite leaf carrying children.
        var kept = Leaf("Editor");
        kept.IsFavorite = true;
        kept.Children = [Leaf("Stray")];
        var menu = new LauncherItem
        {
            Title = "Tools",
            Type = LauncherItemType.Menu,
            Children = [new LauncherItem { Title = "Odd", Target = "odd.exe", DisplayMode = (LauncherDisplayMode)77 }]
        };
        var disabled = Leaf("Retired");
        disabled.IsDisabled = true;
        ConfigService.Save(new LauncherConfig
        {
            Hotkey = "Ctrl+Shift+K",
            DisplayMode = (LauncherDisplayMode)99,
            ThemeScheme = (LauncherThemeScheme)99,
            Items = [menu],
            RecentItems = [menu, disabled, new LauncherItem { Title = "Blank", Target = "  " }, kept]
        });

        // Expected outcome: display mode 99 falls back to CompactList, the nested 77 does too, and
        // theme 99 becomes GarveLio. Of the four recent entries only Editor survives, with
        // IsFavorite cleared and Children emptied.
        var loaded = ConfigService.Load();

        Assert.Equal("Ctrl+Shift+K", loaded.Hotkey);
        Assert.Equal(LauncherDisplayMode.CompactList, loaded.DisplayMode);
        Assert.Equal(LauncherThemeScheme.GarveLio, loaded.ThemeScheme);
        Assert.Equal(LauncherDisplayMode.CompactList, loaded.Items[0].Children[0].DisplayMode);
        var recent = Assert.Single(loaded.RecentItems);
        Assert.Equal("Editor", recent.Title);
        Assert.False(recent.IsFavorite);
        Assert.Empty(recent.Children);
        // Load writes the normalized config back.
        Assert.DoesNotContain("Retired", File.ReadAllText(ConfigService.ConfigPath));
    }

    [Fact]
    public void BackupCopiesTheSavedConfig()
    {
        ConfigService.Save(new LauncherConfig { Hotkey = "Ctrl+Alt+B", Items = [Leaf("Mail")] });

        var backupPath = ConfigService.Backup();

        // The backup lands directly in BackupFolder, its name starts with "config-", and its text
        // matches the saved file exactly.
        Assert.Equal(ConfigService.BackupFolder, Path.GetDirectoryName(backupPath));
        Assert.StartsWith("config-", Path.GetFileName(backupPath));
        Assert.Equal(File.ReadAllText(ConfigService.ConfigPath), File.ReadAllText(backupPath));
    }

    [Fact]
    public void RestoreReplacesTheConfigWithABackup()
    {
        ConfigService.Save(new LauncherConfig { Hotkey = "Ctrl+Alt+R", Items = [Leaf("Old")] });
        var backupPath = ConfigService.Backup();
        // Saving a different config after the backup means Restore has to overwrite real content
        // rather than pass by coincidence.
        ConfigService.Save(new LauncherConfig { Hotkey = "Ctrl+Alt+N", Items = [Leaf("New")] });

        // Restore both returns the restored config and persists it, which the fresh Load below
        // confirms.
        var restored = ConfigService.Restore(backupPath);

        Assert.Equal("Ctrl+Alt+R", restored.Hotkey);
        var loaded = ConfigService.Load();
        Assert.Equal("Ctrl+Alt+R", loaded.Hotkey);
        Assert.Equal("Old", Assert.Single(loaded.Items).Title);
    }

    [Fact]
    public void ExportThenImportConfigReplacesTheSavedConfig()
    {
        var exported = new LauncherConfig
        {
            Hotkey = "Ctrl+Alt+E",
            ThemeScheme = LauncherThemeScheme.ALTALIXOrange,
            Items = [Leaf("Browser")],
            RecentItems = [Leaf("Browser")]
        };
        // The "exports" subfolder does not exist yet, so ExportTo must create parent directories;
        // it also returns the path it wrote.
        var exportPath = Path.Combine(scratch, "exports", "config.json");

        Assert.Equal(exportPath, ConfigService.ExportTo(exportPath, exported));
        // ImportFrom returns the parsed config and also replaces the saved config.json, as the
        // following Load shows.
        var imported = ConfigService.ImportFrom(exportPath);

        Assert.Equal(LauncherThemeScheme.ALTALIXOrange, imported.ThemeScheme);
        Assert.Equal("Browser", Assert.Single(imported.RecentItems).Title);
        var loaded = ConfigService.Load();
        Assert.Equal("Ctrl+Alt+E", loaded.Hotkey);
        Assert.Equal("Browser.exe", Assert.Single(loaded.Items).Target);
    }

    [Fact]
    public void ExportThenImportItemKeepsAMenuWithItsChildren()
    {
        // Two levels of nesting check that the item export keeps the whole subtree, the child
        // order and the menu's own DisplayMode.
        var submenu = new LauncherItem { Title = "Editors", Type = LauncherItemType.Menu, Children = [Leaf("Notepad")] };
        var menu = new LauncherItem
        {
            Title = "Tools",
            Type = LauncherItemType.Menu,
            DisplayMode = LauncherDisplayMode.LargeIconWithText,
            Children = [Leaf("Terminal"), submenu]
        };
        var exportPath = Path.Combine(scratch, "items", "tools.json");

        ConfigService.ExportItemTo(exportPath, menu);
        var imported = ConfigService.ImportItemFrom(exportPath);

        Assert.Equal("Tools", imported.Title);
        Assert.Equal(LauncherItemType.Menu, imported.Type);
        Assert.Equal(LauncherDisplayMode.LargeIconWithText, imported.DisplayMode);
        Assert.Equal(["Terminal", "Editors"], imported.Children.Select(item => item.Title));
        Assert.Equal("Notepad.exe", Assert.Single(imported.Children[1].Children).Target);
    }

    [Fact]
    public void ResetToDefaultsReplacesTheSavedConfig()
    {
        ConfigService.Save(new LauncherConfig { Hotkey = "Ctrl+Alt+X", Items = [Leaf("Custom")] });

        AssertDefaultMenus(ConfigService.ResetToDefaults());

        var loaded = ConfigService.Load();
        AssertDefaultMenus(loaded);
        Assert.Equal("Ctrl+Alt+Space", loaded.Hotkey);
    }

    [Fact]
    public void MissingFilesAreReportedAsNotFound()
    {
        var missing = Path.Combine(scratch, "missing.json");

        Assert.Throws<FileNotFoundException>(() => ConfigService.Restore(missing));
        Assert.Throws<FileNotFoundException>(() => ConfigService.ImportItemFrom(missing));
    }

    [Fact]
    public void MalformedJsonIsRejectedAndLeavesTheConfigAlone()
    {
        ConfigService.Save(new LauncherConfig { Hotkey = "Ctrl+Alt+K" });
        var saved = File.ReadAllText(ConfigService.ConfigPath);
        // Truncated JSON: the Items array and the object are never closed.
        var malformed = WriteScratchFile("malformed.json", "{ \"Items\": [ ");

        // The parse failure surfaces as InvalidDataException wrapping the JsonException. The
        // unchanged config.json text afterwards shows the import fails before anything is saved.
        var error = Assert.Throws<InvalidDataException>(() => ConfigService.ImportFrom(malformed));
        Assert.IsAssignableFrom<JsonException>(error.InnerException);
        Assert.Throws<InvalidDataException>(() => ConfigService.ImportItemFrom(malformed));
        Assert.Equal(saved, File.ReadAllText(ConfigService.ConfigPath));

        // Load does not validate: a malformed config.json reaches its caller as JsonException.
        File.WriteAllText(ConfigService.ConfigPath, "{ \"Items\": [ ");
        Assert.ThrowsAny<JsonException>(() => ConfigService.Load());
    }

    /// <summary>
    /// Both inputs parse but are invalid: one has a null Items list, the other a grandchild whose
    /// numeric Type 42 is no named member, which shows validation reaches nested children.
    /// </summary>
    [Theory]
    [InlineData("{ \"Items\": null }")]
    [InlineData("{ \"Items\": [ { \"Title\": \"Tools\", \"Type\": \"Menu\", \"Children\": [ { \"Title\": \"Odd\", \"Type\": 42 } ] } ] }")]
    public void InvalidConfigContentIsRejected(string json)
    {
        var path = WriteScratchFile("invalid.json", json);

        Assert.Throws<InvalidDataException>(() => ConfigService.ImportFrom(path));
        // Nothing was written, because the constructor removed config.json and the rejection
        // happens before any save.
        Assert.False(File.Exists(ConfigService.ConfigPath));
    }

    [Fact]
    public void AnItemWithNullChildrenIsRejected()
    {
        // A menu with explicit null Children must fail item import rather than produce an item
        // with no child list.
        var path = WriteScratchFile("item.json", "{ \"Title\": \"Tools\", \"Type\": \"Menu\", \"Children\": null }");

        Assert.Throws<InvalidDataException>(() => ConfigService.ImportItemFrom(path));
    }

    [Fact]
    public void ABlankExportPathIsRejected()
    {
        // Whitespace-only and empty paths are both refused with ArgumentException, for
        // whole-config and single-item export alike.
        Assert.Throws<ArgumentException>(() => ConfigService.ExportTo("  ", new LauncherConfig()));
        Assert.Throws<ArgumentException>(() => ConfigService.ExportItemTo("", Leaf("Mail")));
    }
}
