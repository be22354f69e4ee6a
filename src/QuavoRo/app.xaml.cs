/*
 * Sets up the WPF application. Startup runs cleanup, migration, logging, config, localization and
 * diagnostics in order before base startup. Unhandled dispatcher exceptions are logged and shown
 * in a warning box, and exit calls Jogo.LimparTemporarios.
 */
using System.Windows;
using QuavoRo.Servicos;
using QuavoRo.Views;

namespace QuavoRo;

public partial class App : Application
{
    public App()
    {
        DispatcherUnhandledException += (_, e) =>
        {
            // Marking the exception handled keeps the app running instead of letting WPF terminate
            // it.
            e.Handled = true;
            LogApp.Registrar($"Unhandled error: {e.Exception}");
            Caixa.Aviso(MainWindow, SybeTor.Localizacao.Loc.T("app.erro"), e.Exception.Message);
        };
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Jogo.LimparTemporarios();
        base.OnExit(e);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // antes de qualquer Loc.T: o idioma persistido precisa estar aplicado
        AppUpdate.CleanUp();
        Migracao.Executar();
        LogApp.Iniciar();
        Config.Carregar();
        SybeTor.Localizacao.Loc.Iniciar();
        SybeTor.Diagnostico.Diagnostico.Configurar(
            "FM Obretix Faces Converter", LogApp.Versao, LogApp.CaminhoArquivo);
        // Runs after Loc.Iniciar, so Loc.Atual reports the loaded language.
        LogApp.Registrar($"===== FM Obretix Faces Converter {LogApp.Versao} started " +
            $"({Environment.OSVersion.VersionString}, language {SybeTor.Localizacao.Loc.Atual.Codigo}) =====");
        base.OnStartup(e);
    }
}
