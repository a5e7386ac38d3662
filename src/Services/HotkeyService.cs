/*
 * Registers one system-wide hotkey with Windows and raises Pressed when it fires. Register parses
 * text such as "Ctrl+Alt+Space" into a modifier mask and a virtual-key code and tears down any
 * earlier registration. It then creates an invisible off-screen window whose handle receives
 * WM_HOTKEY and whose message hook filters for this service's id. Unregister and Dispose release
 * the hotkey, the hook and the window. Normalize reuses the same parser to produce a canonical
 * display string.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;

namespace TaskbarLauncher.Services;

public sealed class HotkeyService : IDisposable
{
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// Fixed id, so one instance holds at most one hotkey at a time; WndProc matches the wParam of
    /// WM_HOTKEY against it.
    /// </summary>
    private const int HotkeyId = 9001;

    /// <summary>
    /// Bit flags for the fsModifiers mask of RegisterHotKey; they combine with OR, so Ctrl+Shift is
    /// 0x0006.
    /// </summary>
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    private const uint ModWin = 0x0008;

    private HwndSource? source;
    private Window? window;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    public event EventHandler? Pressed;

    public void Register(string hotkey)
    {
        // Parsing happens first, so a malformed string throws FormatException and leaves any
        // existing registration in place.
        ParseHotkey(hotkey, out var modifiers, out var key);
        Unregister();

        // A zero-size, fully transparent window far off-screen exists only to own an HWND. WPF
        // requires WindowStyle.None whenever AllowsTransparency is true.
        window = new Window
        {
            Width = 0,
            Height = 0,
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Opacity = 0,
            Left = -10000,
            Top = -10000
        };

        // SourceInitialized fires during Show, once the HWND exists, so a failed registration
        // thrown here surfaces from Register.
        window.SourceInitialized += (_, _) =>
        {
            var helper = new WindowInteropHelper(window);
            source = HwndSource.FromHwnd(helper.Handle);
            source?.AddHook(WndProc);

            if (!RegisterHotKey(helper.Handle, HotkeyId, modifiers, key))
            {
                var error = Marshal.GetLastWin32Error();
                throw new InvalidOperationException(
                    $"Windows could not register hotkey '{Normalize(hotkey)}'. It may already be used by another app.",
                    new System.ComponentModel.Win32Exception(error));
            }
        };

        // Show creates the native handle, and Hide keeps it alive but invisible; the hidden window
        // still receives WM_HOTKEY.
        window.Show();
        window.Hide();
    }

    public void Unregister()
    {
        if (window is not null)
        {
            var helper = new WindowInteropHelper(window);
            // The handle is zero if the window was never shown, and then there is nothing to
            // unregister.
            if (helper.Handle != IntPtr.Zero)
            {
                UnregisterHotKey(helper.Handle, HotkeyId);
            }
        }

        source?.RemoveHook(WndProc);
        source = null;

        window?.Close();
        window = null;
    }

    public void Dispose()
    {
        Unregister();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey && wParam.ToInt32() == HotkeyId)
        {
            Pressed?.Invoke(this, EventArgs.Empty);
            handled = true;
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Modifiers always come out in the order Ctrl, Alt, Shift, Win, whatever order they were typed
    /// in; for example, "shift + control s" becomes "Ctrl+Shift+S".
    /// </summary>
    public static string Normalize(string hotkey)
    {
        ParseHotkey(hotkey, out var modifiers, out var key);
        var parts = new List<string>();

        if ((modifiers & ModControl) != 0)
        {
            parts.Add("Ctrl");
        }

        if ((modifiers & ModAlt) != 0)
        {
            parts.Add("Alt");
        }

        if ((modifiers & ModShift) != 0)
        {
            parts.Add("Shift");
        }

        if ((modifiers & ModWin) != 0)
        {
            parts.Add("Win");
        }

        var keyName = KeyInterop.KeyFromVirtualKey((int)key);
        parts.Add(keyName.ToString());

        return string.Join("+", parts);
    }

    private static void ParseHotkey(string hotkey, out uint modifiers, out uint key)
    {
        modifiers = 0;
        key = 0;

        // Commas and spaces also act as separators, so "Ctrl, Alt Space" parses the same as
        // "Ctrl+Alt+Space". Repeated modifiers are harmless, and if several keys appear the last
        // one wins.
        var tokens = hotkey
            .Replace(",", "+", StringComparison.Ordinal)
            .Replace(" ", "+", StringComparison.Ordinal)
            .Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var token in tokens)
        {
            if (token.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) ||
                token.Equals("Control", StringComparison.OrdinalIgnoreCase))
            {
                modifiers |= ModControl;
                continue;
            }

            if (token.Equals("Alt", StringComparison.OrdinalIgnoreCase))
            {
                modifiers |= ModAlt;
                continue;
            }

            if (token.Equals("Shift", StringComparison.OrdinalIgnoreCase))
            {
                modifiers |= ModShift;
                continue;
            }

            if (token.Equals("Win", StringComparison.OrdinalIgnoreCase))
            {
                modifiers |= ModWin;
                continue;
            }

            if (TryParseKey(token, out var parsedKey))
            {
                key = (uint)KeyInterop.VirtualKeyFromKey(parsedKey);
                continue;
            }

            throw new FormatException($"'{token}' is not a valid hotkey key.");
        }

        // These checks run only after every token has been recognized.
        if (modifiers == 0)
        {
            throw new FormatException("Hotkeys must include at least one modifier: Ctrl, Alt, Shift, or Win.");
        }

        if (key == 0)
        {
            throw new FormatException("Hotkeys must include a final key, such as Space, S, F12, or D1.");
        }
    }

    private static bool TryParseKey(string value, out Key key)
    {
        // Enum.TryParse also accepts numeric strings as raw enum values, so tokens that start with
        // a digit skip this branch. A token of "1" is mapped to D1 below, while a multi-digit
        // token such as "12" is rejected.
        if (Enum.TryParse(value, ignoreCase: true, out key) && !char.IsDigit(value[0]))
        {
            return true;
        }

        if (value.Length == 1 && char.IsLetter(value[0]))
        {
            return Enum.TryParse(value.ToUpperInvariant(), out key);
        }

        if (value.Length == 1 && char.IsDigit(value[0]))
        {
            return Enum.TryParse("D" + value, out key);
        }

        return false;
    }
}
