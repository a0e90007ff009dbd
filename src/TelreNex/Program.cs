using Velopack;

namespace TelreNex;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Velopack handles its install and update hooks first, and may exit the process.
        VelopackApp.Build().Run();

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new AutoUpgraderForm());
    }
}
