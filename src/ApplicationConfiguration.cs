using System.Windows.Forms;

internal static class ApplicationConfiguration
{
    /// <summary>
    /// Aplica a configuração visual e de alta resolução usada ao iniciar o aplicativo.
    /// </summary>
    public static void Initialize()
    {
        // These calls must run before the first form or control is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
