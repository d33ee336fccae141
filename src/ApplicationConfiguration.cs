/*
 * Sets Windows Forms visual styles, GDI+ text rendering and system-aware DPI before windows exist.
 */
using RallaLix.Browser;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
