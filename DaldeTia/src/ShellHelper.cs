using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DaldeTia;

/// <summary>Helpers the windows share: the title, the caption, the screen fit, Explorer.</summary>
internal static class ShellHelper
{
    public const string AppTitle = "DaldeTia";

    private const int DwmUseImmersiveDarkMode = 20;

    /// <summary>Keeps the title bar light even when Windows shows apps in dark mode.</summary>
    public static void UseLightCaption(Window window)
    {
        var dark = 0;
        // Passing 0 turns dark mode off for this window. The result is discarded, so a failed call
        // only leaves the default caption.
        _ = DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, DwmUseImmersiveDarkMode, ref dark, sizeof(int));
    }

    /// <summary>Shrinks a window that is larger than the screen's work area and keeps it inside.</summary>
    public static void FitToWorkArea(Window window)
    {
        var area = SystemParameters.WorkArea;
        if (window.ActualHeight > area.Height || window.ActualWidth > area.Width)
        {
            // Without switching to Manual, content sizing would override the Height and Width set
            // below.
            window.SizeToContent = SizeToContent.Manual;
            window.Height = Math.Min(window.ActualHeight, area.Height);
            window.Width = Math.Min(window.ActualWidth, area.Width);
        }

        // Clamps the top edge into the work area. For example, with the area running 0 to 1040 and
        // a height of 600, a Top of 700 becomes 440.
        window.Top = Math.Max(area.Top, Math.Min(window.Top, area.Bottom - window.Height));
        window.Left = Math.Max(area.Left, Math.Min(window.Left, area.Right - window.Width));
    }

    /// <summary>Opens Explorer with the file selected, or the folder when there is no file.</summary>
    public static void RevealInExplorer(string? file, string directory)
    {
        // Paths are quoted so that spaces in them don't split the argument.
        Process.Start("explorer.exe", file is not null && File.Exists(file)
            ? "/select,\"" + file + "\""
            : "\"" + directory + "\"");
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
}
