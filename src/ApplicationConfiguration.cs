static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        // Must run before any window is created, or it throws.
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

#if NETCOREAPP
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
#endif
    }
}
