/*
 * Implements the installed-faces screen: it lists the faces found by Jogo.Faces(), filters them by
 * name or id, shows details of the selected face, and offers rename, remove, folder opening and
 * reconversion from recorded sources. Recarregar rebuilds the list, re-applies the filter,
 * restores the selection by id and starts thumbnail work; MiniaturaPronta receives each finished
 * thumbnail. Choosing a face fills the edit fields. Rename and batch reconversion call
 * Motor.RodarAsync, update Config.Atual.Origens (keyed by the id as a string) and then reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using SybeTor;
using Localizacao = SybeTor.Localizacao;
using QuavoRo.Servicos;

namespace QuavoRo.Views;

/// <summary>Faces instaladas no jogo, com renomear e remover.</summary>
public partial class TelaBiblioteca : UserControl
{
    /// <summary>Recria o conteúdo quando o idioma do app muda.</summary>
    public TelaBiblioteca()
    {
        InitializeComponent();
        // Hidden screens skip the reload here, so their texts change only when Recarregar next
        // runs.
        Localizacao.Loc.IdiomaMudou += () =>
        {
            if (IsVisible) Recarregar();
        };
    }

    /// <summary>
    /// Unfiltered list of every installed face; Filtrar derives the visible subset from it, and
    /// Salvar_Click searches it for id clashes.
    /// </summary>
    private List<ItemFace> _todos = [];
    private ItemFace? _atual;
    /// <summary>
    /// True while selection code writes the fields, so Campo_TextChanged ignores those programmatic
    /// edits.
    /// </summary>
    private bool _montando;

    /// <summary>Relê as faces instaladas e remonta a lista.</summary>
    public void Recarregar()
    {
        // guarda a seleção antes de trocar a lista, para restaurá-la depois
        var sel = _atual?.Face.Id;
        // New ItemFace objects replace the old ones, so the selection can only be restored by
        // matching the id saved above.
        _todos = Jogo.Faces().Select(f => new ItemFace(f)).ToList();
        CaminhoFaces.Text = Jogo.PastaFaces ?? Localizacao.Loc.T("main.semFm");
        Filtrar();
        Vazio.Visibility = _todos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Only items that pass the current filter are searched; if the id is gone or filtered out,
        // FirstOrDefault yields null and the selection clears.
        if (sel is not null)
            Lista.SelectedItem = Lista.Items.OfType<ItemFace>().FirstOrDefault(i => i.Face.Id == sel);
        // Thumbnails are handled for all faces, not just the filtered ones, so clearing the search
        // needs no extra work.
        Retratos(_todos);
    }

    private void Retratos(List<ItemFace> itens)
    {
        // Cached images are assigned first; MiniaturaPronta is called back for each thumbnail
        // finished in the background.
        foreach (var i in itens) i.Imagem = Miniaturas.Do(i.Face.Id);
        // as que faltam são geradas em segundo plano, só para as que têm face
        Miniaturas.GerarAsync(itens.Where(i => i.Face.Face && Miniaturas.Falta(i.Face.Id, i.Face.Pasta)).Select(i => i.Face).ToList(), MiniaturaPronta);
    }

    private void Filtro_Changed(object sender, RoutedEventArgs e) => Filtrar();

    /// <summary>Para o primeiro. Usado pelo seletor do cabeçalho quando não há ninguém.</summary>
    public void SelecionarPrimeiro()
    {
        if (Lista.Items.Count > 0) Lista.SelectedIndex = 0;
    }

    private void Filtrar()
    {
        // Named elements can still be null while the XAML is loading and text events fire early.
        if (Lista is null || Busca is null) return;
        var termo = Jogadores.SemAcento(Busca.Text.Trim());
        // An empty term keeps everything; otherwise the accent-stripped name must contain the term
        // or the id must start with it, e.g. "123" matches id 12345.
        var itens = _todos.Where(i => termo.Length == 0
            || Jogadores.SemAcento(i.Nome).Contains(termo)
            || i.Face.Id.ToString().StartsWith(termo)).ToList();
        Lista.ItemsSource = itens;
        // Shows the total installed count, not the number left after filtering.
        Contagem.Text = $"  {_todos.Count}";
    }

    private void Lista_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection leaves the detail panel as it was.
        if (Lista.SelectedItem is not ItemFace i) return;
        _atual = i;
        Escolha.Visibility = Visibility.Collapsed;
        Detalhe.Visibility = Visibility.Visible;
        _montando = true;
        CampoId.Text = i.Face.Id.ToString();
        CampoNome.Text = i.Face.Nome;
        _montando = false;
        // The fields now match the face exactly, so there is nothing to save yet.
        Salvar.IsEnabled = false;
        Retrato.Source = i.Imagem ?? Miniaturas.Do(i.Face.Id);

        // Sorted file names of the face folder, or none when the folder is missing.
        var arquivos = Directory.Exists(i.Face.Pasta)
            ? Directory.GetFiles(i.Face.Pasta).Select(Path.GetFileName).Order().ToList()
            : [];
        TextoArquivo.Text = i.Face.Pasta + Environment.NewLine + string.Join("  ", arquivos);
        TextoRemovidos.Text = Localizacao.Loc.T("bib.removerAviso");

        // Reconverter só se a origem ainda existir, ficheiro ou pasta.
        OrigemRosto? origem =
            Config.Atual.Origens.TryGetValue(i.Face.Id.ToString(), out var registro) ? registro : null;
        // The recorded source counts only if its path still exists on disk as a file or a
        // directory.
        var caminho = origem is not null && (File.Exists(origem.Caminho) || Directory.Exists(origem.Caminho))
            ? origem.Caminho : null;

        Reconverter.IsEnabled = caminho is not null;
        Reconverter.ToolTip = caminho ?? Localizacao.Loc.T("bib.semOrigem");
        ChipsDetalhe.Children.Clear();
        Chip(Localizacao.Loc.T("bib.fm27"), "ok");
        if (i.Face.Cabelo) Chip(Localizacao.Loc.T("bib.comCabelo"), "");
        if (i.TemTatuagem) Chip(Localizacao.Loc.T("bib.comTatuagem"), "acento");
        if (i.Face.Erro is not null) Chip(Localizacao.Loc.T("bib.incompleto", i.Face.Erro), "aviso");

        // Bytes are shown in MiB, e.g. 3145728 / 1048576 = 3.0; the recorded path is shown even
        // when it no longer exists.
        TextoInfo.Text = Localizacao.Loc.T("bib.info", i.Face.Bytes / 1048576.0, i.Face.Data.ToString("g", Localizacao.Loc.Cultura),
            origem?.Caminho ?? Localizacao.Loc.T("bib.semOrigem"));
    }

    private void Campo_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_montando || _atual is null) return;
        // Requires a positive integer id and a change in the id or in the trimmed name; "0", "abc"
        // or " Ana " against "Ana" leave Save disabled.
        Salvar.IsEnabled = long.TryParse(CampoId.Text.Trim(), out var id) && id > 0
            && (id != _atual.Face.Id || CampoNome.Text.Trim() != _atual.Face.Nome);
    }

    private async void Salvar_Click(object sender, RoutedEventArgs e)
    {
        // The id is parsed again because the field may have changed since the button was enabled.
        if (_atual is null || !long.TryParse(CampoId.Text.Trim(), out var id) || id <= 0) return;
        var janela = Window.GetWindow(this)!;
        // The user may still go ahead while the game is open.
        if (Jogo.FmAberto()
            && !Caixa.Confirmar(janela, Localizacao.Loc.T("chip.fmAberto"),
                Localizacao.Loc.T("conv.fmAbertoTexto"), Localizacao.Loc.T("conv.instalarMesmo"))) return;
        // Another installed face already using the target id; ReferenceEquals stops the current
        // face from counting as a clash with itself.
        var ocupante = _todos.FirstOrDefault(i => i.Face.Id == id && !ReferenceEquals(i, _atual));
        if (ocupante is not null
            && !Caixa.Confirmar(janela, Localizacao.Loc.T("conv.substituirTitulo"),
                Localizacao.Loc.T("conv.substituirTexto", ocupante.Nome), Localizacao.Loc.T("conv.substituir"))) return;

        try
        {
            // Old id and name are read before the await, so later steps use the values from the
            // click even if the selection changes meanwhile.
            var antigo = _atual.Face.Id;
            var nome = CampoNome.Text.Trim();
            Salvar.IsEnabled = false;
            var saida = await Motor.RodarAsync("renomear-obretix", new
            {
                pasta = _atual.Face.Pasta, id, nome
            });
            // a miniatura e a origem seguem o jogador para o id novo (a origem guarda o
            // nome para reconverter a partir dele)
            Miniaturas.Mover(antigo, id);
            // Moves the source record from the old id key to the new one and saves the config;
            // with no record the config is left untouched.
            if (Config.Atual.Origens.Remove(antigo.ToString(), out var reg))
            {
                reg.Nome = nome;
                Config.Atual.Origens[id.ToString()] = reg;
                Config.Atual.Salvar();
            }
            Jogadores.Recarregar();
            MainWindow.Atual?.Definir(Localizacao.Loc.T("bib.salvo", (string?)saida?["pasta"] ?? ""));
            // Cleared first so Recarregar does not restore the old id; the new id is selected
            // explicitly afterwards.
            _atual = null;
            Recarregar();
            Lista.SelectedItem = Lista.Items.OfType<ItemFace>().FirstOrDefault(i => i.Face.Id == id);
        }
        catch (Motor.ErroMotor ex) { Caixa.Aviso(janela, Localizacao.Loc.T("bib.salvar"), TelaConverter.Mensagem(ex)); }
        catch (Exception ex) { Caixa.Aviso(janela, Localizacao.Loc.T("bib.salvar"), ex.Message); }
    }

    private void Remover_Click(object sender, RoutedEventArgs e)
    {
        if (_atual is null) return;
        var janela = Window.GetWindow(this)!;
        if (!Caixa.Confirmar(janela, Localizacao.Loc.T("bib.removerTitulo"),
                Localizacao.Loc.T("bib.removerTexto", _atual.Nome, _atual.Face.Id, _atual.Face.Pasta),
                Localizacao.Loc.T("bib.remover")))
            return;
        try
        {
            // If removal throws, the message is shown and the detail panel stays on the face.
            Jogo.Remover(_atual.Face);
            _atual = null;
            Detalhe.Visibility = Visibility.Collapsed;
            Escolha.Visibility = Visibility.Visible;
            Retrato.Source = null;
            Recarregar();
            MainWindow.Atual?.AtualizarPlugin();
        }
        catch (Exception x) { Caixa.Aviso(janela, Localizacao.Loc.T("bib.remover"), x.Message); }
    }

    private void Mostrar_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when the face folder no longer exists.
        if (_atual is not null && Directory.Exists(_atual.Face.Pasta)) Abrir.Pasta(_atual.Face.Pasta);
    }

    private void AbrirPasta_Click(object sender, RoutedEventArgs e)
    {
        // cria se faltar
        if (Jogo.PastaFaces is { } pasta)
        {
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(pasta);
            Abrir.Pasta(pasta);
        }
    }

    private async void Reconverter_Click(object sender, RoutedEventArgs e)
    {
        if (_atual is null) return;
        // a origem de quando foi convertida, arquivo ou pasta
        string? origem =
            Config.Atual.Origens.TryGetValue(_atual.Face.Id.ToString(), out var registro)
            && (File.Exists(registro.Caminho) || Directory.Exists(registro.Caminho))
                ? registro.Caminho : null;
        // Existence is checked again because the source may have vanished since the face was
        // selected.
        if (origem is null) return;
        MainWindow.Atual?.IrPara("converter");
        // The converter screen is shown first, then given the source to open.
        if (MainWindow.Atual?.Converter is { } tela) await tela.AbrirAsync(origem);
    }

    private async void ReconverterTodos_Click(object sender, RoutedEventArgs e)
    {
        var janela = Window.GetWindow(this)!;
        var pasta = Jogo.PastaFaces;
        if (pasta is null) { Caixa.Aviso(janela, Localizacao.Loc.T("bib.reconverterTodos"), Localizacao.Loc.T("main.semFm")); return; }

        // A origem de quando foi convertida, guardada por id.
        var itens = new List<object>();
        var semOrigem = new List<string>();
        // Faces with an Erro are skipped entirely and are not counted as lacking a source either.
        foreach (var f in Jogo.Faces().Where(f => f.Erro is null))
        {
            // Name falls back to Jogadores.Nome for the id, then to an empty string; the id is
            // listed instead when no name is found.
            var nome = f.Nome.Length > 0 ? f.Nome : (Jogadores.Nome(f.Id) ?? "");
            Config.Atual.Origens.TryGetValue(f.Id.ToString(), out var origem);
            // ficheiro ou pasta
            bool temOrigem = origem is not null
                && (File.Exists(origem.Caminho) || Directory.Exists(origem.Caminho));
            // Each face with an existing source becomes one batch item with its id, name, path,
            // Rosto and engine options.
            if (!temOrigem)
                semOrigem.Add(nome.Length > 0 ? nome : f.Id.ToString());
            else
                itens.Add(new
                {
                    id = f.Id, nome,
                    arquivo = origem!.Caminho, rosto = origem.Rosto, opcoes = origem.Opcoes.ParaMotor()
                });
        }
        if (itens.Count == 0)
        {
            Caixa.Aviso(janela, Localizacao.Loc.T("bib.reconverterTodos"), Localizacao.Loc.T("bib.reconverterNenhum"));
            return;
        }
        var texto = Localizacao.Loc.T("bib.reconverterTexto", itens.Count)
                  + (semOrigem.Count > 0
                    ? "\n\n" + Localizacao.Loc.T("bib.reconverterSem", semOrigem.Count, string.Join(", ", semOrigem.Take(12))) : "")
                  + (Jogo.FmAberto() ? "\n\n" + Localizacao.Loc.T("conv.fmAbertoTexto") : "");
        if (!Caixa.Confirmar(janela, Localizacao.Loc.T("bib.reconverterTodos"), texto,
                Localizacao.Loc.T("bib.reconverterSim"))) return;

        ReconverterTodos.IsEnabled = false;
        // Progress built here reports back on the UI thread; only non-log events with Id "item"
        // update the status text.
        var progresso = new Progress<Motor.Evento>(ev =>
        {
            if (ev.Tipo != "log" && ev.Id == "item")
                MainWindow.Atual?.Definir(Localizacao.Loc.T("bib.reconvertendo", ev.Texto));
        });
        try
        {
            var saida = await Motor.RodarAsync("reconverter", new
            {
                pasta, fm = Jogo.PastaFm, itens, pasta_pes = Config.Atual.PastaPes
            }, progresso);
            // Missing "feitos" or "falhas" arrays count as zero; each failure reads "name (error)"
            // and at most 15 are listed.
            var feitos = saida?["feitos"]?.AsArray().Count ?? 0;
            var falhas = saida?["falhas"]?.AsArray().Select(x => $"{(string?)x["nome"]} ({(string?)x["erro"]})").ToList() ?? [];
            MainWindow.Atual?.Definir(Localizacao.Loc.T("bib.reconvertido", feitos));
            if (falhas.Count > 0)
                Caixa.Aviso(janela, Localizacao.Loc.T("bib.reconverterTodos"),
                    Localizacao.Loc.T("bib.reconverterFalhas", falhas.Count, string.Join("\n", falhas.Take(15))));
        }
        catch (Motor.ErroMotor ex) { Caixa.Aviso(janela, Localizacao.Loc.T("bib.reconverterTodos"), TelaConverter.Mensagem(ex)); }
        catch (Exception ex) { Caixa.Aviso(janela, Localizacao.Loc.T("bib.reconverterTodos"), ex.Message); }
        finally { ReconverterTodos.IsEnabled = true; }
        // This runs after a success and also after any error, so the list shows whatever the
        // batch left on disk.
        Recarregar();
        // Runs after both success and error, like the reload above.
        MainWindow.Atual?.AtualizarPlugin();
    }

    private void Converter_Click(object sender, RoutedEventArgs e) => MainWindow.Atual?.IrPara("converter");

    private void Chip(string texto, string tipo)
    {
        // The Chip style comes from resources; Tag holds the kind string the callers pass ("ok",
        // "acento", "aviso" or empty).
        ChipsDetalhe.Children.Add(new Border
        {
            Style = (Style)FindResource("Chip"), Tag = tipo,
            Child = new TextBlock { Text = texto, FontSize = 11.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap }
        });
    }

    private void MiniaturaPronta(long id)
    {
        // Updates every loaded item with that id, and the large portrait too when that face is the
        // current one.
        foreach (var x in _todos.Where(x => x.Face.Id == id)) x.Imagem = Miniaturas.Do(id);
        if (_atual?.Face.Id == id) Retrato.Source = _atual.Imagem;
    }
}
