using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace GarmeLin.App;

/// <summary>
/// Applies the active theme through DWM: title bar colour and corner rounding.
/// Windows 10 1809+ / Windows 11. On older versions it is silently skipped.
/// </summary>
internal static class Chrome
{
    private const int DarkMode = 20;        // DWMWA_USE_IMMERSIVE_DARK_MODE
    private const int DarkModeOld = 19;     // 1809-2004
    private const int CornerPreference = 33; // DWMWA_WINDOW_CORNER_PREFERENCE (Win11)
    private const int Round = 2;             // DWMWCP_ROUND

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    public static bool Dark { get; set; }

    /// <summary>Listens to the Loaded event of every newly opened window.</summary>
    public static void Hook()
    {
        // Every window gets the theme on Loaded, without corner rounding.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => Apply((Window)s)));
    }

    public static void Apply(Window w, bool roundCorners = false)
    {
        var hwnd = new WindowInteropHelper(w).Handle;
        // The handle stays zero until the native window exists, so nothing can be styled yet.
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        var on = Dark ? 1 : 0;
        try
        {
            // A nonzero HRESULT means this ID was rejected; the older ID 19 is tried with the same
            // value.
            if (DwmSetWindowAttribute(hwnd, DarkMode, ref on, 4) != 0)
            {
                DwmSetWindowAttribute(hwnd, DarkModeOld, ref on, 4); // older version
            }

            if (roundCorners)
            {
                var val = Round;
                // The result is ignored; systems lacking this attribute keep their default
                // corners.
                DwmSetWindowAttribute(hwnd, CornerPreference, ref val, 4);
            }
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }
    }

    /// <summary>Applies it again to all open windows.</summary>
    public static void ApplyAll()
    {
        foreach (Window w in Application.Current.Windows)
        {
            Apply(w);
        }
    }
}
