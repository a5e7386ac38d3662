namespace TaskbarLauncher.Models;

public enum LauncherDisplayMode
{
    LargeIconOnly,
    SmallIconWithText,
    LargeIconWithText,
    CompactList
}

/// <summary>
/// These map to the arms in ThemeService. GarveLio has no arm and uses the fallback palette.
/// </summary>
public enum LauncherThemeScheme
{
    GarveLio,
    ALTALIXBlueOrange,
    ALTALIXOrange,
    System,
    WindowsClassic
}

public sealed class LauncherConfig
{
    public string Hotkey { get; set; } = "Ctrl+Alt+Space";
    public LauncherThemeScheme ThemeScheme { get; set; } = LauncherThemeScheme.GarveLio;
    public LauncherDisplayMode DisplayMode { get; set; } = LauncherDisplayMode.CompactList;
    public List<LauncherItem> RecentItems { get; set; } = [];
    public List<LauncherItem> Items { get; set; } = [];
}
