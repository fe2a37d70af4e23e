using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BradaRo.Services;

/// <summary>
/// The shell icon of what a startup entry launches, as Explorer shows it.
/// </summary>
internal static class StartupIconService
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    private const uint SHGFI_ICON = 0x100;
    private const uint SHGFI_LARGEICON = 0x0;

    /// <summary>
    /// Called off the UI thread, so the image is frozen before it is handed over. Null when the
    /// target cannot be found or has no icon.
    /// </summary>
    public static ImageSource? TryGetIcon(StartupAppEntry entry)
    {
        try
        {
            var path = ExecutablePath(entry.Command);
            if (path is null) return null;

            // For a Startup folder shortcut the .lnk itself is passed: the shell answers with its
            // target's icon (no arrow overlay without SHGFI_LINKOVERLAY).
            var info = new SHFILEINFO();
            if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_ICON | SHGFI_LARGEICON) == IntPtr.Zero
                || info.hIcon == IntPtr.Zero)
                return null;

            try
            {
                var image = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                image.Freeze();
                return image;
            }
            finally
            {
                // The bitmap holds its own copy of the pixels; the icon handle is ours to release.
                DestroyIcon(info.hIcon);
            }
        }
        catch (Exception)
        {
            // A missing icon only means the row shows its initial instead.
            return null;
        }
    }

    /// <summary>
    /// The program a command line starts: the quoted part when it opens with a quote, else the
    /// shortest space-separated prefix that names an existing file, so unquoted paths such as
    /// C:\Program Files\App\app.exe --tray still resolve.
    /// </summary>
    private static string? ExecutablePath(string command)
    {
        var text = Environment.ExpandEnvironmentVariables(command).Trim();
        if (text.Length == 0) return null;

        if (text[0] == '"')
        {
            var close = text.IndexOf('"', 1);
            var quoted = close > 0 ? text[1..close] : text[1..];
            return File.Exists(quoted) ? quoted : null;
        }

        for (int space = text.IndexOf(' '); space > 0; space = text.IndexOf(' ', space + 1))
        {
            var candidate = text[..space];
            if (File.Exists(candidate)) return candidate;
        }
        return File.Exists(text) ? text : null;
    }
}
