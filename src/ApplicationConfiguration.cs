/// <summary>
/// Enables WinForms visual styles and GDI text rendering, which must be set before any window is
/// created.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
