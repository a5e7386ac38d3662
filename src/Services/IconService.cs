/*
 * Produces frozen WPF images for launcher items from the Windows shell icon of a path. GetIcon
 * tries the item's IconPath, then its Target, and finally a generic shell icon chosen by item
 * type. Each attempt goes through TryLoadIcon, which returns null rather than throwing. If the
 * SHGetFileInfo call throws, TryLoadIcon falls back to System.Drawing's associated-icon extraction
 * for files that exist.
 */
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TaskbarLauncher.Models;

namespace TaskbarLauncher.Services;

public static class IconService
{
    private const uint ShgfiIcon = 0x000000100;
    private const uint ShgfiLargeIcon = 0x000000000;
    private const uint ShgfiSmallIcon = 0x000000001;
    private const uint ShgfiUseFileAttributes = 0x000000010;
    private const uint FileAttributeDirectory = 0x00000010;
    private const uint FileAttributeNormal = 0x00000080;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(
        string path,
        uint fileAttributes,
        out ShFileInfo fileInfo,
        uint fileInfoSize,
        uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr icon);

    public static ImageSource? GetIcon(LauncherItem item, bool large)
    {
        var direct = TryLoadIcon(item.IconPath, large);
        if (direct is not null)
        {
            return direct;
        }

        if (!string.IsNullOrWhiteSpace(item.Target))
        {
            var target = TryLoadIcon(item.Target, large);
            if (target is not null)
            {
                return target;
            }
        }

        // With useAttributes set, the shell picks the icon from the name and attribute alone, so
        // "folder", ".url" and ".txt" need not exist on disk. Menus reuse the folder icon, and any
        // other type gets the .exe icon.
        return item.Type switch
        {
            LauncherItemType.Folder => TryLoadIcon("folder", large, useAttributes: true, isDirectory: true),
            LauncherItemType.Website => TryLoadIcon(".url", large, useAttributes: true),
            LauncherItemType.File => TryLoadIcon(".txt", large, useAttributes: true),
            LauncherItemType.Menu => TryLoadIcon("folder", large, useAttributes: true, isDirectory: true),
            _ => TryLoadIcon(".exe", large, useAttributes: true)
        };
    }

    private static ImageSource? TryLoadIcon(string? path, bool large, bool useAttributes = false, bool isDirectory = false)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Environment variables are expanded first, so %SystemRoot%\notepad.exe becomes a full
        // path.
        path = Environment.ExpandEnvironmentVariables(path);

        try
        {
            // ShgfiLargeIcon is zero, so for a large icon only ShgfiIcon is set and the shell's
            // default large size applies.
            var flags = ShgfiIcon | (large ? ShgfiLargeIcon : ShgfiSmallIcon);
            var attributes = isDirectory ? FileAttributeDirectory : FileAttributeNormal;
            if (useAttributes)
            {
                flags |= ShgfiUseFileAttributes;
            }

            var result = SHGetFileInfo(path, attributes, out var info, (uint)Marshal.SizeOf<ShFileInfo>(), flags);
            // A zero result or a zero icon handle returns null directly; the System.Drawing
            // fallback runs only when an exception is thrown.
            if (result == IntPtr.Zero || info.IconHandle == IntPtr.Zero)
            {
                return null;
            }

            var image = Imaging.CreateBitmapSourceFromHIcon(
                info.IconHandle,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the image usable from other threads and safe to share.
            image.Freeze();
            // The icon handle from SHGetFileInfo is released once it has been turned into a
            // bitmap.
            DestroyIcon(info.IconHandle);
            return image;
        }
        catch
        {
            try
            {
                // The fallback only handles existing files, so directories and missing paths yield
                // null.
                using var icon = File.Exists(path) ? Icon.ExtractAssociatedIcon(path) : null;
                if (icon is null)
                {
                    return null;
                }

                var image = Imaging.CreateBitmapSourceFromHIcon(
                    icon.Handle,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                image.Freeze();
                return image;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Sequential Unicode layout mirroring the shell's SHFILEINFO, whose name fields are fixed 260-
    /// and 80-character buffers. Marshal.SizeOf of this struct is passed as the buffer size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileInfo
    {
        public IntPtr IconHandle;
        public int IconIndex;
        public uint Attributes;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string DisplayName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string TypeName;
    }
}
