/*
 * A user control that opens a package or a folder of packages through the engine, lists its faces,
 * previews the selected face in the 3D viewer and converts it into the game's faces folder.
 * AbrirAsync fills the list, and setting the selection runs Rostos_SelectionChanged, which fills
 * id, name and options and starts a preview. Option clicks update _opcoes and preview again.
 * Converter_Click validates and asks for confirmation, runs the engine, then records the source in
 * the settings so that reopening it restores the id, name and options. _registro is set by
 * AbrirAsync and used up by the next selection change.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using QuavoRo.Servicos;
using SybeTor.Localizacao;

namespace QuavoRo.Views;

/// <summary>Converte uma face de um pacote (ou de uma pasta de pacotes) e a instala no jogo.</summary>
public partial class TelaConverter : UserControl
{
    /// <summary>Um rosto da origem aberta, como o motor o lista.</summary>
    private sealed record Rosto(string Arquivo, string Nome, string Id)
    {
        /// <summary>
        /// Falls back to the file name when the engine gave no name; Nome "Ana" with Id "12" shows
        /// as "Ana  ·  12".
        /// </summary>
        public override string ToString() => Nome.Length > 0 ? $"{Nome}  ·  {Id}" : Arquivo;
    }

    /// <summary>
    /// Null until a source opens; preview and conversion return early while it is null.
    /// </summary>
    private string? _origem;
    /// <summary>
    /// Options of the selected face: replaced on every selection and changed by the checkboxes;
    /// conversion sends and stores its Copia.
    /// </summary>
    private Opcoes _opcoes = new();
    /// <summary>O registro de uma reconversão, aplicado quando o rosto dele é selecionado.</summary>
    private KeyValuePair<string, OrigemRosto>? _registro;

    /// <summary>Builds the screen and applies the kit saved in the settings.</summary>
    public TelaConverter()
    {
        InitializeComponent();
        // Keeps the rotate toggle in step when the viewer changes rotation by itself.
        Visor.GirarMudou += g => BotaoGirar.IsChecked = g;
        // A saved kit path that no longer exists is skipped, and a failed read or decode is only
        // logged, so the screen still opens.
        if (Config.Atual.Uniforme is { } kit && File.Exists(kit))
            try { Visualizador3D.DefinirUniformeUsuario(Pacote.Textura(File.ReadAllBytes(kit), true, 2048)); }
            catch (Exception ex) { LogApp.Registrar($"kit {kit}: {ex.Message}"); }
    }

    /// <summary>The text of motor.&lt;code&gt; with the detail as {0}, or the code itself.</summary>
    public static string Mensagem(Motor.ErroMotor ex)
    {
        string chave = "motor." + ex.Codigo;
        string texto = Loc.T(chave, ex.Detalhe);
        // Loc.T returning the key unchanged means there is no translation; a code "x" with no
        // "motor.x" entry yields "x".
        return texto == chave ? ex.Codigo : texto;
    }

    /// <summary>
    /// Opens a source and lists its faces; a source recorded in the settings brings back the id,
    /// name and options of its face.
    /// </summary>
    public async Task AbrirAsync(string origem)
    {
        _origem = origem;
        CaminhoOrigem.Text = origem;
        // Cleared before the await so the previous source's faces are not shown while the new one
        // is read.
        Rostos.ItemsSource = null;
        List<Rosto> lista;
        try
        {
            var r = await Motor.RodarAsync("ler", new { arquivo = origem });
            // Missing fields become empty strings; a reply without "rostos" gives an empty list.
            lista = r?["rostos"]?.AsArray().Select(x => new Rosto(
                (string?)x?["rosto"] ?? "", (string?)x?["nome"] ?? "", (string?)x?["id"] ?? "")).ToList() ?? [];
        }
        catch (Exception ex)
        {
            Caixa.Aviso(Window.GetWindow(this)!, Loc.T("main.abaConverter"), ex is Motor.ErroMotor m ? Mensagem(m) : ex.Message);
            // The list stays empty on failure, although _origem already points at the new source.
            return;
        }
        Rostos.ItemsSource = lista;
        // Matched by exact path; with no match the default pair has a null Value, so no face is
        // looked up.
        var registro = Config.Atual.Origens.FirstOrDefault(o => o.Value.Caminho == origem);
        var rosto = registro.Value is null ? null : lista.FirstOrDefault(f => f.Arquivo == registro.Value.Rosto);
        // The record is kept only if its face still exists in this source.
        if (rosto is not null) _registro = registro;
        // Setting the selection runs Rostos_SelectionChanged; it is null when the list is empty.
        Rostos.SelectedItem = rosto ?? lista.FirstOrDefault();
    }

    private async void Arquivo_Click(object sender, RoutedEventArgs e)
    {
        var dialogo = new Microsoft.Win32.OpenFileDialog
        {
            Filter = Loc.T("conv.filtroPacotes") + "|*.zip", InitialDirectory = Config.Atual.UltimaPasta ?? "",
        };
        if (dialogo.ShowDialog(Window.GetWindow(this)) != true) return;
        Config.Atual.UltimaPasta = Path.GetDirectoryName(dialogo.FileName);
        Config.Atual.Salvar();
        await AbrirAsync(dialogo.FileName);
    }

    private async void Pasta_Click(object sender, RoutedEventArgs e)
    {
        var dialogo = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = Config.Atual.UltimaPasta ?? "" };
        if (dialogo.ShowDialog(Window.GetWindow(this)) != true) return;
        Config.Atual.UltimaPasta = dialogo.FolderName;
        Config.Atual.Salvar();
        await AbrirAsync(dialogo.FolderName);
    }

    private async void Rostos_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // With nothing selected, for example after the list is cleared, the only effect is to
        // disable conversion.
        if (Rostos.SelectedItem is not Rosto r) { AtualizarBotao(); return; }
        // numa reconversão, o id, o nome e as opções são os registrados
        var registro = _registro;
        // Cleared before use, so only the first selection after opening takes the record; picking
        // another face later uses the engine's id and name.
        _registro = null;
        _opcoes = registro?.Value.Opcoes.Copia() ?? new Opcoes();
        CampoId.Text = registro?.Key ?? r.Id;
        CampoNome.Text = registro?.Value.Nome ?? r.Nome;
        // Setting IsChecked in code does not raise Click, so Opcao_Click does not start an extra
        // preview here.
        OpcaoCorpo.IsChecked = _opcoes.Corpo;
        OpcaoTatuagem.IsChecked = _opcoes.Tatuagem;
        AtualizarBotao();
        await PreviaAsync();
    }

    private async void Opcao_Click(object sender, RoutedEventArgs e)
    {
        // Both boxes are read on every click because they share this handler.
        _opcoes.Corpo = OpcaoCorpo.IsChecked == true;
        _opcoes.Tatuagem = OpcaoTatuagem.IsChecked == true;
        await PreviaAsync();
    }

    /// <summary>Shows the selected face in the viewer with the options applied.</summary>
    private async Task PreviaAsync()
    {
        if (_origem is null || Rostos.SelectedItem is not Rosto r) return;
        try
        {
            // The engine writes the preview package under LogApp.Pasta/previa, the folder that
            // temporary cleanup deletes.
            var s = await Motor.RodarAsync("previa", new
            {
                arquivo = _origem, rosto = r.Arquivo, opcoes = _opcoes.ParaMotor(), dir = Path.Combine(LogApp.Pasta, "previa")
            });
            string arquivo = (string?)s?["arquivo"] ?? throw new InvalidDataException("previa");
            // Read off the UI thread; the viewer is updated after the await.
            var p = await Task.Run(() => Pacote.Ler(arquivo));
            Visor.DefinirRosto(p);
            // Skin tone 8 is used when the options set none.
            Visor.DefinirPele(Pacote.PeleDo(p, _opcoes.Tom ?? 8));
        }
        catch (Motor.ErroMotor ex) { MainWindow.Atual?.Definir(Mensagem(ex)); }
        catch (Exception ex)
        {
            LogApp.Registrar($"preview: {ex.Message}");
            MainWindow.Atual?.Definir(ex.Message);
        }
    }

    /// <summary>
    /// Runs on every keystroke: "0" or "12a" disables the button, while " 12 " enables it because
    /// of the Trim.
    /// </summary>
    private void Campo_TextChanged(object sender, TextChangedEventArgs e) => AtualizarBotao();

    /// <summary>Converting needs a face and a positive whole-number id.</summary>
    private void AtualizarBotao() => BotaoConverter.IsEnabled =
        Rostos.SelectedItem is Rosto && long.TryParse(CampoId.Text.Trim(), out long id) && id > 0;

    private async void Converter_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the rule from AtualizarBotao and returns silently when it fails.
        if (_origem is not { } origem || Rostos.SelectedItem is not Rosto r
            || !long.TryParse(CampoId.Text.Trim(), out long id) || id <= 0) return;
        var janela = Window.GetWindow(this)!;
        // Without a faces folder the game was not found and nothing is installed.
        if (Jogo.PastaFaces is not { } pasta)
        { Caixa.Aviso(janela, Loc.T("main.abaConverter"), Loc.T("main.semFm")); return; }
        // If the game is running, the user may still choose to install.
        if (Jogo.FmAberto()
            && !Caixa.Confirmar(janela, Loc.T("chip.fmAberto"), Loc.T("conv.fmAbertoTexto"), Loc.T("conv.instalarMesmo"))) return;
        // An id already used by an installed face needs confirmation before it is replaced;
        // cancelling stops here.
        if (Jogo.Faces().FirstOrDefault(f => f.Id == id) is { } ocupante
            && !Caixa.Confirmar(janela, Loc.T("conv.substituirTitulo"),
                Loc.T("conv.substituirTexto", new ItemFace(ocupante).Nome), Loc.T("conv.substituir"))) return;

        string nome = CampoNome.Text.Trim();
        var opcoes = _opcoes.Copia();
        // Blocks a second run while this one is awaited; the finally restores the state through
        // AtualizarBotao.
        BotaoConverter.IsEnabled = false;
        try
        {
            // Only progress events of type "etapa" reach the status bar; other events are ignored.
            var s = await Motor.RodarAsync("converter", new
            {
                pasta, fm = Jogo.PastaFm, id, nome, arquivo = origem, rosto = r.Arquivo,
                opcoes = opcoes.ParaMotor(), webp = Config.Atual.Webp, pasta_pes = Config.Atual.PastaPes
            }, new Progress<Motor.Evento>(ev => { if (ev.Tipo == "etapa") MainWindow.Atual?.Definir(ev.Texto); }));
            // a origem fica registrada para a reconversão na biblioteca
            Config.Atual.Origens[id.ToString()] = new OrigemRosto { Caminho = origem, Rosto = r.Arquivo, Nome = nome, Opcoes = opcoes };
            // Written only on success and keyed by the id text, so converting to the same id again
            // overwrites the record.
            Config.Atual.Salvar();
            MainWindow.Atual?.AtualizarPlugin();
            MainWindow.Atual?.Definir(Loc.T("conv.convertido", (string?)s?["pasta"] ?? ""));
        }
        catch (Motor.ErroMotor ex) { Caixa.Aviso(janela, Loc.T("main.abaConverter"), Mensagem(ex)); }
        catch (Exception ex) { Caixa.Aviso(janela, Loc.T("main.abaConverter"), ex.Message); }
        finally { AtualizarBotao(); }
    }

    /// <summary>
    /// Each button's Tag must name a Visualizador3D.Vista value, otherwise Enum.Parse throws.
    /// </summary>
    private void Vista_Click(object sender, RoutedEventArgs e)
        => Visor.IrPara(Enum.Parse<Visualizador3D.Vista>((string)((FrameworkElement)sender).Tag));

    private void Girar_Click(object sender, RoutedEventArgs e) => Visor.Girar = BotaoGirar.IsChecked == true;

    private void Uniforme_Click(object sender, RoutedEventArgs e) => Visor.MostrarUniforme = BotaoUniforme.IsChecked == true;

    /// <summary>Picks a kit image, saves it in the settings and puts it on every viewer.</summary>
    private void EscolherUniforme_Click(object sender, RoutedEventArgs e)
    {
        var dialogo = new Microsoft.Win32.OpenFileDialog { Filter = Loc.T("conv.filtroImagens") + "|*.png;*.jpg;*.jpeg;*.webp" };
        if (dialogo.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            // Decoded at 2048 like the saved kit in the constructor; the path is saved only after
            // decoding succeeds, and exception types not caught below propagate.
            Visualizador3D.DefinirUniformeUsuario(Pacote.Textura(File.ReadAllBytes(dialogo.FileName), true, 2048));
            Config.Atual.Uniforme = dialogo.FileName;
            Config.Atual.Salvar();
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or InvalidDataException)
        { Caixa.Aviso(Window.GetWindow(this)!, Loc.T("conv.escolherUniforme"), ex.Message); }
    }
}
