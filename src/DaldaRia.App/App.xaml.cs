using System.IO;
using System.Windows;
using DaldaRia.Core;
using DaldaRia.Core.Config;
using DaldaRia.Core.Licensing;

namespace DaldaRia.App;

/// <summary>Avvio: lingua, cartella dati, configurazione iniziale al primo avvio, licenza, finestra principale.
/// La finestra si apre anche con la licenza non valida: le sue azioni la verificano di nuovo.</summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Lang.Set(ConfigStore.Load().Language ?? Lang.Italian);
        try
        {
            AppPaths.EnsureFolders();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            Dialogs.Error(null, ex.Message, "DaldaRia");
            Shutdown(1);
            return;
        }

        // primo avvio: senza certificati o PIN si passa dalle impostazioni; chiuse senza salvare, si esce
        if (!SettingsWindow.IsConfigured(ConfigStore.Load()) && new SettingsWindow(true).ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        LicenseResult license = await new LicenseService().CheckFromConfigAsync();
        var main = new MainWindow(license);
        MainWindow = main;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();
    }
}
