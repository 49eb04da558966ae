/*
 * Gives a window a dark-mode title bar through the Desktop Window Manager, with caption and border
 * set to #000066 and caption text white.
 */
using System.Runtime.InteropServices;

namespace BrasaRia.App;

// A solid blue caption with white type.
internal static class TitleBar
{
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_BORDER_COLOR = 34;
    private const int DWMWA_CAPTION_COLOR = 35;
    private const int DWMWA_TEXT_COLOR = 36;

    /// <summary>
    /// Needs a live window handle; MainForm calls it from OnHandleCreated.
    /// </summary>
    public static void Apply(nint hwnd)
    {
        try
        {
            var dark = 1;
            var caption = 0x660000;       // COLORREF is 0x00BBGGRR → #000066
            // White in COLORREF form.
            var text = 0x00FFFFFF;
            // The returned HRESULTs are discarded, so a rejected attribute just stays at its
            // default; the catch covers the call itself failing.
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
            DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref caption, sizeof(int));
            DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref caption, sizeof(int));
            DwmSetWindowAttribute(hwnd, DWMWA_TEXT_COLOR, ref text, sizeof(int));
        }
        catch { }
    }
}
