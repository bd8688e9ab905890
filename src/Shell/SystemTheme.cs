/*
 * Reads dark mode, accent colour and high contrast anew on every property access, from the current
 * user's registry and from SystemParametersInfo.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using static TaskNest.Shell.Native;

namespace TaskNest.Shell;

/// <summary>
/// System theme reader for taskbar appearance. Sources:
/// - Apps dark mode: HKCU\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize\AppsUseLightTheme
/// - Taskbar dark mode: HKCU\...\Themes\Personalize\SystemUsesLightTheme
/// - Accent: DWM\AccentColor (ABGR DWORD).
/// </summary>
internal static class SystemTheme
{
    const string Personalize = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    public static bool Dark
    {
        get
        {
            using var k = Registry.CurrentUser.OpenSubKey(Personalize);
            // A missing key or value counts as light apps.
            return (k?.GetValue("AppsUseLightTheme") is int v) && v == 0;
        }
    }

    /// <summary>The taskbar's own setting, independent of apps.</summary>
    public static bool TaskbarDark
    {
        get
        {
            using var k = Registry.CurrentUser.OpenSubKey(Personalize);
            // A missing value counts as a dark taskbar, the opposite default to Dark.
            return (k?.GetValue("SystemUsesLightTheme") is int v) ? v == 0 : true;
        }
    }

    /// <summary>Accent as 0x00RRGGBB.</summary>
    public static int Accent
    {
        get
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\DWM");
            if (k?.GetValue("AccentColor") is not int abgr) return 0x0078D4; // default blue
            // Swaps the red and blue bytes and drops alpha: 0xFF112233 gives 0x330000 | 0x2200 |
            // 0x11 = 0x332211.
            return ((abgr & 0xFF) << 16) | (((abgr >> 8) & 0xFF) << 8) | ((abgr >> 16) & 0xFF);
        }
    }

    /// <summary>True when Windows High Contrast accessibility mode is active. Classic menu only; custom colors ignore it.</summary>
    public static bool HighContrast
    {
        get
        {
            var hc = new HIGHCONTRAST { cbSize = Marshal.SizeOf<HIGHCONTRAST>() };
            // A failed call reports high contrast as off, so menus keep the custom style.
            return SystemParametersInfo(0x0042 /* SPI_GETHIGHCONTRAST */, hc.cbSize, ref hc, 0)
                && (hc.dwFlags & 0x1) != 0 /* HCF_HIGHCONTRASTON */;
        }
    }
}
