/*
 * Code-behind for the main window. It fits the window to the screen and redraws the plugin
 * indicator whenever state or language changes. On load it runs the startup sequence: prepare
 * embedded files, load state, install or update the bundled obretix plugin, then either announce a
 * finished update or check for a new one. The update banner depends on _atualizacao, which the
 * check fills and Atualizar_Click reads, while _atualizando blocks a second download. The tab
 * toggles switch between the Converter and Biblioteca panels, and the remaining handlers open
 * folders, links and window commands.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using QuavoRo.Servicos;
using SybeTor.Localizacao;
using QuavoRo.Views;
using Brushes = System.Windows.Media.Brushes;

namespace QuavoRo;

/// <summary>Janela principal.</summary>
public partial class MainWindow : Window
{
    /// <summary>A janela atual — só para confirmações modais em pontos sem referência.</summary>
    public static MainWindow? Atual { get; private set; }

    /// <summary>Modo de captura silenciosa (testes).</summary>
    internal static string? Captura => null;

    /// <summary>
    /// Sizes the window to the work area so it fits on small screens: on a 900-pixel-high work area
    /// MinHeight becomes 880 and Height 900, then Height is trimmed to 880 below.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        double area = SystemParameters.WorkArea.Height;
        MinHeight = Math.Min(960, area - 20);
        Height = Math.Min(1080, area);
        Atual = this;
        JanelaMaximizada.Corrigir(this);
        Rect util = SystemParameters.WorkArea;
        Width = Math.Min(Width, util.Width - 20);
        Height = Math.Min(Height, util.Height - 20);
        TextoVersao.Text = "v" + LogApp.Versao;
        Idioma.SelectedItem = Loc.Atual;
        // Both subscriptions point at AtualizarPlugin, so the indicator's colour and localized
        // text follow state reloads and language switches.
        Estado.Mudou += AtualizarPlugin;
        Loc.IdiomaMudou += AtualizarPlugin;
        Loaded += async (_, _) =>
        {
            // The steps run in order on the UI thread. Embedded files are prepared before state is
            // loaded, and state is loaded before the plugin check, because each step uses the
            // previous one's result.
            AtualizarPlugin();
            Definir(Loc.T("main.preparando", 0.0));
            // A Progress created here raises its callback on the UI thread, so Definir can update
            // the status bar from the reported value.
            await Embutido.PrepararAsync(new Progress<double>(p => Definir(Loc.T("main.preparando", p))));
            Definir(Loc.T("main.verificando"));
            await Estado.CarregarAsync();
            Definir(Estado.MotorOk ? Loc.T("main.pronto") : Loc.T("main.motorFalta"));
            if (Captura is null)
            {
                GarantirObretix();
                // After a self-update restart the banner shows what changed. Otherwise the update
                // check starts without being awaited, so the window is not held up by the network
                // call.
                if (Environment.GetCommandLineArgs().Contains("--updated"))
                    MostrarAtualizado();
                else
                    _ = VerificarAtualizacaoAsync();
            }
        };

        // Captura silenciosa: a janela vai para uma posicao fora da tela.
        if (Captura is not null)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = -6000;
            Top = 0;
        }
    }

    /// <summary>
    /// The release found by the last check, or null when there is none. Atualizar_Click does
    /// nothing while it is null.
    /// </summary>
    AppUpdate.Release? _atualizacao;
    /// <summary>
    /// Set while a download or install is running, so repeated clicks cannot start a second one.
    /// </summary>
    bool _atualizando;

    /// <summary>Texto da barra de status inferior.</summary>
    public void Definir(string texto) => Status.Text = texto;

    /// <summary>
    /// Any value other than "biblioteca" selects the converter tab.
    /// </summary>
    public void IrPara(string aba) =>
        (aba == "biblioteca" ? AbaBiblioteca : AbaConverter).IsChecked = true;

    private void Aba_Checked(object sender, RoutedEventArgs e)
    {
        // Skips runs that happen before both panels are assigned, such as a toggle being checked
        // while the XAML loads.
        if (Converter is null || Biblioteca is null) return;
        Converter.Visibility = AbaConverter.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        Biblioteca.Visibility = AbaBiblioteca.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // The library reloads every time its tab is selected.
        if (AbaBiblioteca.IsChecked == true) Biblioteca.Recarregar();
    }

    /// <summary>Desenha a luz do obretix na cor certa.</summary>
    public void AtualizarPlugin()
    {
        string? versao = Jogo.VersaoObretix;
        string? embutida = Jogo.VersaoObretixDoApp();
        // Counts as outdated only when both versions parse and the installed one is lower. For
        // example, installed "1.2" with bundled "1.3" is outdated. A version that does not parse
        // counts as current here.
        bool desatualizado = versao is not null && embutida is not null
            && Version.TryParse(versao, out Version? v) && Version.TryParse(embutida, out Version? e) && v < e;
        // Gray means no FM folder, orange means the plugin is missing or older, and green shows
        // the number of installed faces.
        if (Jogo.PastaFm is null)
        {
            LuzPlugin.Fill = (Brush)FindResource("GrayDot");
            TextoPlugin.Text = Loc.T("main.semFm");
        }
        else if (versao is null || desatualizado)
        {
            LuzPlugin.Fill = (Brush)FindResource("Orange");
            TextoPlugin.Text = versao is null
                ? Loc.T("main.semObretix")
                : Loc.T("main.obretixAntigo", versao, embutida!);
        }
        else
        {
            LuzPlugin.Fill = (Brush)FindResource("GreenDot");
            TextoPlugin.Text = Loc.T("main.obretixOk", Jogo.Faces().Count);
        }
    }

    private void Plugin_Click(object sender, RoutedEventArgs e)
    {
        if (Jogo.PastaFm is null)
        {
            Jogo.PerguntarPastaFm(this);
        }
        else if (Jogo.PastaFaces is { } faces)
        {
            Directory.CreateDirectory(faces);
            Abrir.Pasta(faces);
        }
        // Redrawn afterwards because the user may have just picked the FM folder.
        AtualizarPlugin();
    }

    /// <summary>
    /// O obretix acompanha o app: instala/atualiza na inicializacao (com o FM
    /// fechado) e oferece remover o HH2 antigo se for encontrado.
    /// </summary>
    public void GarantirObretix()
    {
        // With the FM open or without BepInEx this returns before doing anything, including the
        // indicator redraw at the end.
        if (Jogo.FmAberto() || !Jogo.BepInExInstalado) return;
        string? embutida = Jogo.VersaoObretixDoApp();
        string? instalada = Jogo.VersaoObretix;
        // Installs when there is a bundled version and the installed one is missing, unparseable
        // or lower. Unlike AtualizarPlugin, an installed version like "abc" triggers a reinstall
        // here.
        if (embutida is not null && (instalada is null
            || !Version.TryParse(instalada, out Version? atual)
            || !Version.TryParse(embutida, out Version? nova) || atual < nova))
        {
            try
            {
                Jogo.InstalarObretix();
                Definir(Loc.T("main.obretixInstalado", embutida));
            }
            catch (Exception ex) { LogApp.Registrar($"ObretixFaces: {ex.Message}"); }
        }

        // The user is asked on each launch until they decline once. The refusal is saved in
        // Config, and it suppresses the question from then on.
        if (Jogo.PastaHh2Antiga is { } antigo && !Config.Atual.Hh2AntigoRecusado)
        {
            if (Caixa.Confirmar(this, Loc.T("main.hh2AntigoTitulo"),
                    Loc.T("main.hh2AntigoTexto", antigo),
                    Loc.T("main.hh2AntigoSim")))
            {
                try { Jogo.RemoverHh2Antigo(); }
                catch (Exception ex)
                { Caixa.Aviso(this, Loc.T("main.hh2AntigoTitulo"), ex.Message); }
            }
            else
            {
                Config.Atual.Hh2AntigoRecusado = true;
                Config.Atual.Salvar();
            }
        }
        AtualizarPlugin();
    }

    private async Task VerificarAtualizacaoAsync()
    {
        _atualizacao = await AppUpdate.CheckAsync();
        // With no release, the banner stays hidden.
        if (_atualizacao is not { } info) return;
        TituloAtualizacao.Text = Loc.T("upd.tituloVersao", info.Version);
        // Uses the release notes when present, otherwise a generic text with the current version.
        TextoAtualizacao.Text = info.Notes.Length > 0 ? info.Notes
            : Loc.T("upd.texto", AppUpdate.CurrentText);
        // The button either installs in place or just opens the download page, depending on
        // CanSelfUpdate.
        BotaoAtualizar.Content = AppUpdate.CanSelfUpdate
            ? Loc.T("upd.agora") : Loc.T("upd.baixar");
        BannerAtualizacao.Visibility = Visibility.Visible;
    }

    /// <summary>Apos se atualizar sozinho: mostra as novidades da versao nova.</summary>
    private void MostrarAtualizado()
    {
        // The news dialog is queued at ApplicationIdle, so it opens after the pending startup work
        // rather than in the middle of it.
        Dispatcher.BeginInvoke(() => Novidades.MostrarSePreciso(
            (titulo, texto) => Caixa.Aviso(this, titulo, texto)), DispatcherPriority.ApplicationIdle);
        BannerAtualizacao.Background = new SolidColorBrush(Color.FromRgb(12, 36, 22));
        BannerAtualizacao.BorderBrush = CirculoAtualizacao.Background =
            new SolidColorBrush(Color.FromRgb(74, 222, 128));
        GlifoAtualizacao.Text = "\uE73E";
        TituloAtualizacao.Text = Loc.T("upd.atualizado", AppUpdate.CurrentText);
        TextoAtualizacao.Text = Loc.T("upd.ultima");
        // Reuses the update banner as a confirmation, so only the close button stays visible.
        BotaoAtualizar.Visibility = Visibility.Collapsed;
        BotaoDepois.Content = Loc.T("upd.fechar");
        BannerAtualizacao.Visibility = Visibility.Visible;
    }

    private void Depois_Click(object sender, RoutedEventArgs e)
        => BannerAtualizacao.Visibility = Visibility.Collapsed;

    private async void Atualizar_Click(object sender, RoutedEventArgs e)
    {
        if (_atualizacao is not { } info || _atualizando) return;
        // Without self-update support the release page opens in the browser, and no state changes.
        if (!AppUpdate.CanSelfUpdate) { Abrir.Url(info.Url); return; }
        _atualizando = true;
        BotaoAtualizar.IsEnabled = false;
        BotaoDepois.Visibility = Visibility.Collapsed;
        ProgressoAtualizacao.Value = 0;
        ProgressoAtualizacao.Visibility = Visibility.Visible;
        TextoAtualizacao.Text = Loc.T("upd.baixando");
        try
        {
            await AppUpdate.DownloadAsync(info, new Progress<double>(p =>
            {
                ProgressoAtualizacao.Value = p;
                TextoAtualizacao.Text = Loc.T("upd.baixandoP", p);
            }));
            TextoAtualizacao.Text = Loc.T("upd.instalando");
            // Shutdown runs right after the installer is started, so the app does not keep running
            // alongside the restart.
            AppUpdate.InstallAndRestart();
            Application.Current.Shutdown();
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
            or UnauthorizedAccessException or InvalidDataException
            or TaskCanceledException or Win32Exception)
        {
            LogApp.Registrar($"Update failed: {ex}");
            // Restores the banner controls so the user can retry or dismiss.
            _atualizando = false;
            BotaoAtualizar.IsEnabled = true;
            BotaoDepois.Visibility = Visibility.Visible;
            ProgressoAtualizacao.Visibility = Visibility.Collapsed;
            TextoAtualizacao.Text = Loc.T("upd.naoTerminou");
            // InvalidDataException gets its own message and no browser link. Every other handled
            // failure also gets the release URL as a manual fallback.
            if (ex is InvalidDataException)
            { Caixa.Aviso(this, Loc.T("upd.falhou"), Loc.T("upd.seguranca")); return; }
            Caixa.Aviso(this, Loc.T("upd.falhou"),
                (ex is UnauthorizedAccessException ? Loc.T("upd.semPermissao") : Loc.T("upd.erro", ex.Message))
                + "\n\n" + Loc.T("upd.navegador", info.Url));
        }
    }

    /// <summary>
    /// Each link button opens a fixed web page.
    /// </summary>
    private void Site_Click(object sender, RoutedEventArgs e)
        => Abrir.Url("https://exemplo-autor.example");
    private void Apoio_Click(object sender, RoutedEventArgs e)
        => Abrir.Url("https://buymeacoffee.com/exemplo-autor");
    private void Patreon_Click(object sender, RoutedEventArgs e)
        => Abrir.Url("https://www.patreon.com/cw/exemplo-autor");
    private void Twitter_Click(object sender, RoutedEventArgs e)
        => Abrir.Url("https://x.com/exemplo-pessoa");
    private void XObretix_Click(object sender, RoutedEventArgs e)
        => Abrir.Url("https://x.com/exemplo-autor");

    private void Minimizar_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState.Minimized;
    /// <summary>
    /// Toggles between maximized and normal.
    /// </summary>
    private void Maximizar_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal : WindowState.Maximized;
    private void Fechar_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Switches the program to the language chosen in the title bar.</summary>
    private void Idioma_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The constructor's selection of the current language changes nothing.
        if (Idioma.SelectedItem is Loc.IdiomaInfo i && i != Loc.Atual) Loc.Definir(i.Codigo);
    }

}
