/// <summary>
/// Newer SDKs generate this class; for net48 it is written here in its plainest form.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
