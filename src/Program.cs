using Privirex;

namespace Companion;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        Startup.Initialize();
        // Установка Npcap без окна: код возврата — стоит ли он теперь.
        if (args.Contains(AppSetup.InstallNpcapArgument))
            return AppSetup.DownloadNpcap();

        AppSetup.SyncDisplayVersion();
        Config.MigrateFromLegacyLocation(Config.DefaultPath);
        var controller = new ClientController(Config.DefaultPath);
        using var form = new MainForm(controller, args.Contains(AppSetup.TrayArgument));
        controller.Start();
        Application.Run(form);
        return 0;
    }

    /// <summary>Дописывает время и исключение в журнал ошибок; сам никогда не бросает.</summary>
    public static void LogException(Exception exception)
    {
        try
        {
            Directory.CreateDirectory(Config.Dir);
            File.AppendAllText(Config.ErrorLogPath, $"{DateTimeOffset.Now:O} {exception}{Environment.NewLine}");
        }
        catch (Exception) { }
    }
}
