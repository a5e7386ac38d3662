/*
 * Builds the launcher's colors from the chosen LauncherThemeScheme and the current user's Windows
 * settings, then publishes them as application-wide brushes. Apply reads the light or dark app
 * mode and the accent color from HKCU. GetPalette then picks one light or dark value per role, and
 * CreatePalette adds softened accent and orange tones. Each color becomes a frozen SolidColorBrush
 * stored in Application.Current.Resources under the app's own keys and the SystemColors keys,
 * replacing earlier entries, so calling Apply again re-themes the app.
 */
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using TaskbarLauncher.Models;

namespace TaskbarLauncher.Services;

public static class ThemeService
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const string DwmKey = @"Software\Microsoft\Windows\DWM";

    /// <summary>
    /// Application.Current must exist before this is called, because SetBrush writes straight into
    /// its Resources.
    /// </summary>
    public static void Apply(LauncherThemeScheme scheme = LauncherThemeScheme.GarveLio)
    {
        var isLight = IsLightTheme();
        var palette = GetPalette(scheme, isLight);
        var selectedBackground = palette.Accent;
        // The text color is picked for contrast. For example, the fallback light accent
        // (20,107,82) has luminance about 78, which gives white text. The dark accent (88,208,163)
        // gives about 167, which gives black text.
        var selectedText = IsDark(selectedBackground) ? Colors.White : Colors.Black;

        SetBrush("AppWindowBrush", palette.Window);
        SetBrush("AppSurfaceBrush", palette.Surface);
        SetBrush("AppPanelBrush", palette.Panel);
        SetBrush("AppControlBrush", palette.Control);
        SetBrush("AppControlHoverBrush", palette.Hover);
        SetBrush("AppTextBrush", palette.Text);
        SetBrush("AppMutedTextBrush", palette.Muted);
        SetBrush("AppBorderBrush", palette.Border);
        SetBrush("AppAccentBrush", selectedBackground);
        SetBrush("AppAccentSoftBrush", palette.AccentSoft);
        SetBrush("AppOrangeBrush", palette.Orange);
        SetBrush("AppOrangeSoftBrush", palette.OrangeSoft);
        SetBrush("AppSelectedTextBrush", selectedText);
        // Overriding the SystemColors keys as well lets standard controls that look up system
        // brushes pick up the palette.
        SetBrush(SystemColors.WindowBrushKey, palette.Surface);
        SetBrush(SystemColors.WindowTextBrushKey, palette.Text);
        SetBrush(SystemColors.ControlBrushKey, palette.Control);
        SetBrush(SystemColors.ControlTextBrushKey, palette.Text);
        SetBrush(SystemColors.ControlDarkBrushKey, palette.Border);
        SetBrush(SystemColors.HighlightBrushKey, selectedBackground);
        SetBrush(SystemColors.HighlightTextBrushKey, selectedText);
    }

    private static bool IsLightTheme()
    {
        // OpenSubKey returns null when the key is absent, and the null-conditional call then
        // yields a null value.
        using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
        var value = key?.GetValue("AppsUseLightTheme");
        // A missing value counts as light, and so does any nonzero value. Only an explicit zero
        // selects the dark palettes.
        return value is null || Convert.ToInt32(value) != 0;
    }

    private static Color GetAccentColor()
    {
        using var key = Registry.CurrentUser.OpenSubKey(DwmKey);
        // The DWORD keeps red in the low byte and blue in the third byte, and the top byte is
        // ignored. For example, 0xFFD47800 yields (0,120,212). A missing or non-int value falls
        // through to the default.
        if (key?.GetValue("AccentColor") is int accent)
        {
            var red = (byte)(accent & 0xFF);
            var green = (byte)((accent >> 8) & 0xFF);
            var blue = (byte)((accent >> 16) & 0xFF);
            return Color.FromRgb(red, green, blue);
        }

        return Color.FromRgb(0, 120, 212);
    }

    /// <summary>
    /// The accent is read from the registry on every call, even for schemes that do not use it.
    /// System and WindowsClassic use the Windows accent. ALTALIXOrange uses its fixed orange for
    /// both accent and orange, and the remaining arms use fixed light and dark pairs.
    /// </summary>
    private static ThemePalette GetPalette(LauncherThemeScheme scheme, bool isLight)
    {
        var windowsAccent = GetAccentColor();
        var altalixOrange = Color.FromRgb(216, 120, 29);

        // The discard arm also catches GarveLio and any undefined enum value read from settings.
        return scheme switch
        {
            LauncherThemeScheme.System => CreatePalette(
                isLight,
                windowsAccent,
                altalixOrange,
                window: LightDark(isLight, 0xF7F7F7, 0x202020),
                surface: LightDark(isLight, 0xFFFFFF, 0x2B2B2B),
                panel: LightDark(isLight, 0xF3F3F3, 0x333333),
                control: LightDark(isLight, 0xF3F3F3, 0x333333),
                hover: LightDark(isLight, 0xEAF3FF, 0x3B4A5C),
                text: LightDark(isLight, 0x1A1A1A, 0xF3F3F3),
                muted: LightDark(isLight, 0x666666, 0xB8B8B8),
                border: LightDark(isLight, 0xC8C8C8, 0x555555)),
            LauncherThemeScheme.WindowsClassic => CreatePalette(
                isLight,
                windowsAccent,
                altalixOrange,
                window: LightDark(isLight, 0xF0F0F0, 0x1F1F1F),
                surface: LightDark(isLight, 0xFAFAFA, 0x2D2D30),
                panel: LightDark(isLight, 0xFFFFFF, 0x252526),
                control: LightDark(isLight, 0xF5F5F5, 0x333337),
                hover: LightDark(isLight, 0xEDEDED, 0x3E3E42),
                text: LightDark(isLight, 0x111111, 0xF1F1F1),
                muted: LightDark(isLight, 0x5F5F5F, 0xBDBDBD),
                border: LightDark(isLight, 0xD0D0D0, 0x565656)),
            LauncherThemeScheme.ALTALIXOrange => CreatePalette(
                isLight,
                altalixOrange,
                altalixOrange,
                window: LightDark(isLight, 0xF6F1EA, 0x181614),
                surface: LightDark(isLight, 0xFFFCF8, 0x221F1B),
                panel: LightDark(isLight, 0xFFF7EE, 0x2A241E),
                control: LightDark(isLight, 0xFAF1E7, 0x322B24),
                hover: LightDark(isLight, 0xFFEDDA, 0x423428),
                text: LightDark(isLight, 0x241D17, 0xF8F2EA),
                muted: LightDark(isLight, 0x75685C, 0xC3B5A6),
                border: LightDark(isLight, 0xE4D1BC, 0x5B4B3C)),
            LauncherThemeScheme.ALTALIXBlueOrange => CreatePalette(
                isLight,
                LightDark(isLight, 0x1450A0, 0x78B4F0),
                LightDark(isLight, 0xF4A000, 0xFFB400),
                window: LightDark(isLight, 0xEEF3F9, 0x0D1424),
                surface: LightDark(isLight, 0xFFFFFF, 0x141C2D),
                panel: LightDark(isLight, 0xF5F8FC, 0x19243A),
                control: LightDark(isLight, 0xFFF3DA, 0x2F2A20),
                hover: LightDark(isLight, 0xE8F1FF, 0x203457),
                text: LightDark(isLight, 0x162235, 0xEEF5FF),
                muted: LightDark(isLight, 0x617086, 0xAAB8CC),
                border: LightDark(isLight, 0xCBD7E7, 0x354762)),
            _ => CreatePalette(
                isLight,
                accent: LightDark(isLight, 0x146B52, 0x58D0A3),
                orange: LightDark(isLight, 0xB56B08, 0xF4BD54),
                window: LightDark(isLight, 0xF9FBFA, 0x0D1A16),
                surface: LightDark(isLight, 0xFFFFFF, 0x14231E),
                panel: LightDark(isLight, 0xF9FBFA, 0x14231E),
                control: LightDark(isLight, 0xEEF3F0, 0x1A2A24),
                hover: LightDark(isLight, 0xE2F3EC, 0x163B2F),
                text: LightDark(isLight, 0x192721, 0xEDF5F2),
                muted: LightDark(isLight, 0x68766F, 0x9FB0A9),
                border: LightDark(isLight, 0xD9E2DE, 0x30463D))
        };
    }

    /// <summary>
    /// The soft tones mix the accent or orange into the surface color, more strongly in dark mode.
    /// For example, the fallback light accent (20,107,82) blended at 0.14 into white (255,255,255)
    /// gives (222,234,231).
    /// </summary>
    private static ThemePalette CreatePalette(
        bool isLight,
        Color accent,
        Color orange,
        Color window,
        Color surface,
        Color panel,
        Color control,
        Color hover,
        Color text,
        Color muted,
        Color border)
    {
        // The arguments are positional and all of type Color, so this order must match the
        // ThemePalette declaration exactly. A swap would compile but give the wrong roles.
        return new ThemePalette(
            window,
            surface,
            panel,
            control,
            hover,
            text,
            muted,
            border,
            accent,
            Blend(accent, surface, isLight ? 0.14 : 0.24),
            orange,
            Blend(orange, surface, isLight ? 0.16 : 0.30));
    }

    /// <summary>
    /// Takes a 0xRRGGBB integer, and each byte cast keeps only the low eight bits of the shifted
    /// value. For example, 0x146B52 gives 20, 107 and 82, and any bits above the 24th are dropped.
    /// </summary>
    private static Color LightDark(bool isLight, int lightRgb, int darkRgb)
    {
        var rgb = isLight ? lightRgb : darkRgb;
        return Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    /// <summary>
    /// Clamping keeps each channel a weighted average of two bytes, so the result stays within 0 to
    /// 255. Math.Round here uses its default midpoint rule, which rounds halves to even.
    /// </summary>
    private static Color Blend(Color foreground, Color background, double foregroundAmount)
    {
        var amount = Math.Clamp(foregroundAmount, 0, 1);
        var red = (byte)Math.Round(foreground.R * amount + background.R * (1 - amount));
        var green = (byte)Math.Round(foreground.G * amount + background.G * (1 - amount));
        var blue = (byte)Math.Round(foreground.B * amount + background.B * (1 - amount));
        return Color.FromRgb(red, green, blue);
    }

    /// <summary>
    /// Freezing makes the brush immutable and usable from any thread. Consumers that look the key
    /// up dynamically see the replacement, while already resolved static lookups keep the old
    /// brush.
    /// </summary>
    private static void SetBrush(string key, Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        Application.Current.Resources[key] = brush;
    }

    /// <summary>
    /// This overload targets the SystemColors ResourceKey objects, which are not strings.
    /// </summary>
    private static void SetBrush(ResourceKey key, Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        Application.Current.Resources[key] = brush;
    }

    /// <summary>
    /// Uses the common 0.299/0.587/0.114 weighted sum on the 0–255 scale and treats anything under
    /// 140 as dark.
    /// </summary>
    private static bool IsDark(Color color)
    {
        var luminance = (0.299 * color.R) + (0.587 * color.G) + (0.114 * color.B);
        return luminance < 140;
    }

    /// <summary>
    /// The constructor order of this record is what CreatePalette relies on, and AccentSoft and
    /// OrangeSoft are the blended tones.
    /// </summary>
    private sealed record ThemePalette(
        Color Window,
        Color Surface,
        Color Panel,
        Color Control,
        Color Hover,
        Color Text,
        Color Muted,
        Color Border,
        Color Accent,
        Color AccentSoft,
        Color Orange,
        Color OrangeSoft);
}
