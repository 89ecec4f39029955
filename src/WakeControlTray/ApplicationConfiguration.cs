namespace WakeControlTray;

/// <summary>
/// Application start-up settings called by Program.Main: visual styles on, compatible text
/// rendering off.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
