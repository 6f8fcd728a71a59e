namespace Companion;

internal static class Startup
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        // Visual styles and text rendering defaults take effect only if set before any window is
        // created, so this runs first.
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // System DPI awareness comes from app.manifest: .NET Framework has no SetHighDpiMode.
    }
}
