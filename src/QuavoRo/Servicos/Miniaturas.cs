using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QuavoRo.Views;

namespace QuavoRo.Servicos;

/// Miniaturas do que está instalado num PNG só (360 px, peça cheia — a mesma
/// imagem do icone 2D, então o Explorer e o app concordam). Sai do BIN e do
/// rbxm; de uma vez na primeira vez, depois é arquivo em disco. A lista
/// aparece imediata e cada quadrado ganha seu PNG quando fica pronto.
public static class Miniaturas
{
    private static readonly string Pasta = Path.Combine(LogApp.Pasta, "retratos");
    private static int _gerando;

    private static string Arquivo(long id) => Path.Combine(Pasta, $"{id}.png");

    /// Some com o PNG (a face foi removida). Desfazer reinstala o mesmo pacote
    /// e a miniatura volta de graça na próxima montagem.
    public static void Esquecer(long id)
    {
        try { File.Delete(Arquivo(id)); } catch { }
    }

    public static void Mover(long de, long para)
    {
        // An existing PNG at the target id is overwritten. A missing source is a silent no-op.
        try { if (File.Exists(Arquivo(de))) File.Move(Arquivo(de), Arquivo(para), true); } catch { }
    }

    /// Miniatura sumiu (apagada, novo do catálogo) ou a peça mudou desde ela —
    /// a pasta da rede guarda a hora da mudança, e o PNG perdeu.
    public static bool Falta(long id, string pasta)
    {
        try
        {
            string a = Arquivo(id);
            if (!File.Exists(a)) return true;
            string b = Path.Combine(pasta, "face.tface");
            // The PNG counts as stale only when face.tface exists and was written after it. A
            // missing face.tface means nothing is missing. Any IO error also answers "not
            // missing", so a failure can't trigger endless regeneration.
            return File.Exists(b) && File.GetLastWriteTimeUtc(b) > File.GetLastWriteTimeUtc(a);
        }
        catch { return false; }
    }

    /// As faces vão ao motor em lotes de 12; cada lote devolve um arquivo de
    /// prévia por face, que vira o PNG da miniatura. Só uma geração por vez.
    public static async Task GerarAsync(IReadOnlyList<FaceInstalada> faces, Action<long> pronto)
    {
        // The Exchange sets the flag and returns its old value, so a second call made while a run
        // is going returns at once without waiting or queuing its faces. An empty list returns
        // before the flag is touched, so the flag cannot stay set.
        if (faces.Count == 0 || Interlocked.Exchange(ref _gerando, 1) == 1) return;
        string cada = Path.Combine(LogApp.Pasta, "previa_galeria");
        try
        {
            foreach (var uma in faces.Chunk(12))
            {
                JsonNode? info;
                try
                {
                    info = await Motor.RodarAsync("previa-tface",
                        new { pastas = uma.Select(f => f.Pasta).ToArray(), dir = cada });
                }
                catch (Exception ex) { LogApp.Registrar($"portraits: {ex.Message}"); break; }
                foreach (var f in uma)
                {
                    // Results are matched to faces by folder path. A face missing from "feitos",
                    // or a null result, just gets no PNG.
                    var n = info?["feitos"]?.AsArray().FirstOrDefault(x => (string?)x?["pasta"] == f.Pasta);
                    string? arq = (string?)n?["arquivo"];
                    if (arq is null) continue;
                    try
                    {
                        var (pacote, pele) = await Task.Run(() =>
                        {
                            var p = Pacote.Ler(arq, 512);
                            return (p, Pacote.PeleDo(p, 8));
                        });
                        SalvarDaPrevia(f.Id, pacote, pele);
                        pronto(f.Id);
                    }
                    catch (Exception ex) { LogApp.Registrar($"portrait {f.Id}: {ex.Message}"); }
                    finally { try { File.Delete(arq); } catch { } }
                    // Mesma conversa do resto: o render do visor é longo, e o
                    // WPF trabalha entre um quadrado e outro, nunca no meio.
                    await Dispatcher.Yield(DispatcherPriority.Background);
                }
            }
        }
        finally
        {
            // Every preview file is deleted after its own face. This also clears whatever a broken
            // batch left behind.
            try { if (Directory.Exists(cada)) Directory.Delete(cada, true); } catch { }
            // This reset sits in finally, so an engine failure or a bad batch never blocks later
            // generations.
            Interlocked.Exchange(ref _gerando, 0);
        }
    }

    public static BitmapSource? Do(long id)
    {
        try
        {
            if (!File.Exists(Arquivo(id))) return null;
            var b = new BitmapImage();
            b.BeginInit();
            // OnLoad reads the whole file and lets go of it, so a later Esquecer or Mover on the
            // same PNG is not blocked. Freeze lets the bitmap be used from other threads.
            b.CacheOption = BitmapCacheOption.OnLoad;
            b.UriSource = new Uri(Arquivo(id));
            b.EndInit(); b.Freeze();
            return b;
        }
        catch { return null; }
    }

    // Projeção do Windows sobre o pacote já aberto — mesmo código da tela.
    public static void SalvarDaPrevia(long id, FacePacote pacote,
        BitmapSource? pele, int lado = 360)
    {
        try
        {
            // Tattoo-only packs render the arms view and every other pack renders the face view,
            // both as a square of side lado.
            BitmapSource img = pacote.SoTatuagem     // por cima da Pele vivida
                ? Visualizador3D.Retrato(pacote, pele,
                      Visualizador3D.Vista.Bracos, 0, lado, lado, false)
                : Visualizador3D.Retrato(pacote, pele,
                      Visualizador3D.Vista.Rosto, -24, lado, lado, true);
            // The folder may not exist on the first save or after it was cleared, so it is created
            // before writing.
            Directory.CreateDirectory(Pasta);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(img));
            using var s = File.Create(Arquivo(id));
            png.Save(s);
        }
        catch (Exception ex) { LogApp.Registrar($"portrait {id}: {ex.Message}"); }
    }
}
