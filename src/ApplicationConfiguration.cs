using System.Windows.Forms;

static class ApplicationConfiguration
{
    /// <summary>
    /// Must run before any form is created.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}
