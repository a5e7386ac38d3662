/*
 * Describes one launcher entry as plain settable properties with non-null defaults for Title,
 * Target, Type, DisplayMode and Children. Children lets an entry hold a nested list of further
 * LauncherItem objects, forming a tree.
 */
namespace TaskbarLauncher.Models;

public enum LauncherItemType
{
    App,
    Folder,
    File,
    Website,
    Menu
}

public sealed class LauncherItem
{
    public string Title { get; set; } = "";
    public LauncherItemType Type { get; set; } = LauncherItemType.App;
    public string Target { get; set; } = "";
    public string? Arguments { get; set; }
    public string? WorkingFolder { get; set; }
    public string? Notes { get; set; }
    public string? IconPath { get; set; }
    public bool IsFavorite { get; set; }
    public bool IsDisabled { get; set; }
    public bool RunAsAdmin { get; set; }
    public bool StartMinimized { get; set; }
    public LauncherDisplayMode DisplayMode { get; set; } = LauncherDisplayMode.CompactList;
    public List<LauncherItem> Children { get; set; } = [];
}
