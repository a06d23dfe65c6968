namespace JalleDex.Host;

// What the SDK generates for .NET 6+ WinForms apps; on net48 the host writes it.
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
