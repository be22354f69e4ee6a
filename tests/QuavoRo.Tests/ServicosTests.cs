/*
 * Tests the services that touch files, settings and the network: moving data from the old folders,
 * saving settings, checking and downloading updates from a local HTTP server, and showing release
 * notes once. On Linux, LocalApplicationData and ApplicationData follow XDG_DATA_HOME and
 * XDG_CONFIG_HOME, which Ambiente points into the tests' temporary folder, so Dados and
 * Configuracao build paths there. Servidor serves latest.json and the program, and its address
 * reaches the updater through FFC_UPDATE_BASE.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuavoRo;
using QuavoRo.Servicos;
using SybeTor.Localizacao;
using Xunit;

namespace QuavoRo.Tests;

public class ServicosTests
{
    private static string Dados(params string[] partes) => Path.Combine(
        [Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), .. partes]);
    private static string Configuracao(params string[] partes) => Path.Combine(
        [Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SybeTor Hub", .. partes]);

    [Fact]
    public void MigracaoCopiaAPastaAntigaUmaVez()
    {
        // Files the migration must skip sit beside ones it copies: only a.txt and sub/b.txt are
        // expected in the new folder, not the logs, faces, previews or portraits.
        string antiga = Dados("FM Face Converter");
        foreach (var f in new[] { "a.txt", "log.txt", "log.txt.old", "sub/b.txt", "faces/1/face.tface", "previa/p.zip", "retratos/1.png" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(antiga, f))!);
            File.WriteAllText(Path.Combine(antiga, f), "antigo");
        }
        string cfgAntigo = Configuracao("FM Face Converter", "config.json");
        string cfgNovo = Configuracao("FM Obretix Faces Converter", "config.json");
        Directory.CreateDirectory(Path.GetDirectoryName(cfgAntigo)!);
        File.WriteAllText(cfgAntigo, "{\"PastaFm\":\"antiga\"}");
        // With neither the new folder nor the new config present, the migration has something to
        // fill.
        if (Directory.Exists(LogApp.Pasta)) Directory.Delete(LogApp.Pasta, true);
        if (File.Exists(cfgNovo)) File.Delete(cfgNovo);

        Migracao.Executar();
        Assert.Equal(["a.txt", "sub"], Directory.GetFileSystemEntries(LogApp.Pasta).Select(Path.GetFileName).Order());
        Assert.True(File.Exists(Path.Combine(LogApp.Pasta, "sub", "b.txt")));
        // The config text arrives unchanged.
        Assert.Equal(File.ReadAllText(cfgAntigo), File.ReadAllText(cfgNovo));

        // com a pasta e o config novos já lá, nada mais é copiado
        File.WriteAllText(Path.Combine(antiga, "c.txt"), "depois");
        // Changing the old config as well shows that the existing new one is not overwritten.
        File.WriteAllText(cfgAntigo, "{}");
        Migracao.Executar();
        Assert.False(File.Exists(Path.Combine(LogApp.Pasta, "c.txt")));
        Assert.Equal("{\"PastaFm\":\"antiga\"}", File.ReadAllText(cfgNovo));
        // Removed so that no migrated config with PastaFm "antiga" is left for tests that load
        // settings later.
        File.Delete(cfgNovo);
    }

    [Fact]
    public void ConfigGuardaAsOrigensEIgnoraArquivoIlegivel()
    {
        LogApp.Iniciar();
        // Origens are keyed by the face id as text; Salvar then Carregar must bring back the path,
        // pack entry, name and options.
        Config.Atual.Origens["77"] = new OrigemRosto
        {
            Caminho = "/faces/pacote.zip", Rosto = "b.zip", Nome = "Guardado", Opcoes = new Opcoes { Corpo = false, Tom = 3 },
        };
        Config.Atual.Salvar();
        Config.Carregar();
        var o = Config.Atual.Origens["77"];
        Assert.Equal(("/faces/pacote.zip", "b.zip", "Guardado", false, 3), (o.Caminho, o.Rosto, o.Nome, o.Opcoes.Corpo, o.Opcoes.Tom));

        var antes = Config.Atual;
        // For invalid JSON, Carregar keeps the same Config.Atual instance and logs the failure
        // instead of throwing.
        File.WriteAllText(Configuracao("FM Obretix Faces Converter", "config.json"), "{ quebrado");
        Config.Carregar();
        Assert.Same(antes, Config.Atual);
        Assert.Contains("config.json unreadable", Ambiente.Log());
    }

    /// <summary>Serves fixed bodies on a loopback port while the test runs.</summary>
    private sealed class Servidor : IDisposable
    {
        private readonly HttpListener _ouvinte = new();
        public readonly Dictionary<string, byte[]> Arquivos = [];
        public readonly string Base;

        public Servidor()
        {
            Base = $"http://127.0.0.1:{Ambiente.PortaLivre()}/";
            _ouvinte.Prefixes.Add(Base);
            _ouvinte.Start();
            _ = Task.Run(async () =>
            {
                while (_ouvinte.IsListening)
                {
                    HttpListenerContext c;
                    // Once Dispose stops the listener, GetContextAsync throws and the loop
                    // returns.
                    try { c = await _ouvinte.GetContextAsync(); } catch { return; }
                    // Bodies are looked up by absolute path, such as /latest/app.exe; any other
                    // path gets 404.
                    if (Arquivos.TryGetValue(c.Request.Url!.AbsolutePath, out var corpo))
                        await c.Response.OutputStream.WriteAsync(corpo);
                    else c.Response.StatusCode = 404;
                    c.Response.Close();
                }
            });
            // Dispose clears this variable and stops the listener.
            Environment.SetEnvironmentVariable("FFC_UPDATE_BASE", Base + "latest/");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("FFC_UPDATE_BASE", null);
            _ouvinte.Stop();
        }
    }

    /// <summary>
    /// Lower-case hex SHA-256, the form the sha256 field takes in these releases.
    /// </summary>
    private static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    [Fact]
    public async Task AtualizacaoSoComVersaoNovaEAssinaturaValida()
    {
        LogApp.Iniciar();
        using var s = new Servidor();
        byte[] exe = Encoding.UTF8.GetBytes("programa novo");
        s.Arquivos["/latest/app.exe"] = exe;
        // 64 random bytes, so no candidate passes the signature check; the test only sees which
        // check turns each one down.
        var assinatura = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
        // Each call rewrites latest.json before checking, so one server serves every candidate in
        // turn.
        async Task<AppUpdate.Release?> Checar(string versao, string sha, string url)
        {
            s.Arquivos["/latest/latest.json"] = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
            {
                ["versao"] = versao, ["sha256"] = sha, ["url"] = url, ["tamanho_bytes"] = exe.Length,
                ["notas"] = "", ["assinatura"] = assinatura,
            });
            return await AppUpdate.CheckAsync();
        }

        // a versão atual não é nova: nem chega às verificações
        Assert.Null(await Checar(AppUpdate.CurrentText, Sha(exe), s.Base + "latest/app.exe"));
        Assert.DoesNotContain($"Update {AppUpdate.CurrentText} ignored", Ambiente.Log());
        // Each later candidate is newer and fails one more check: first a malformed hash, then a
        // url outside the update base, then the signature.
        Assert.Null(await Checar("90.0.1", "nao-e-sha", s.Base + "latest/app.exe"));
        Assert.Null(await Checar("90.0.2", Sha(exe), "http://127.0.0.1:1/outro/app.exe"));
        Assert.Null(await Checar("90.0.3", Sha(exe), s.Base + "latest/app.exe"));
        string log = Ambiente.Log();
        Assert.Contains("Update 90.0.1 ignored: invalid sha256", log);
        Assert.Contains("Update 90.0.2 ignored: unexpected url", log);
        Assert.Contains("Update 90.0.3 ignored: signature does not match", log);
    }

    [Fact]
    public async Task DownloadRecusaCorpoDiferenteOuMaiorENaoDeixaArquivo()
    {
        using var s = new Servidor();
        byte[] exe = Encoding.UTF8.GetBytes("programa novo");
        s.Arquivos["/latest/app.exe"] = exe;
        // One release's hash belongs to other bytes; the other declares a size one byte short of
        // the body it will receive.
        var outro = new AppUpdate.Release { Url = s.Base + "latest/app.exe", Size = exe.Length, Sha256 = Sha([1, 2, 3]) };
        var menor = new AppUpdate.Release { Url = outro.Url, Size = exe.Length - 1, Sha256 = Sha(exe) };
        foreach (var r in new[] { outro, menor })
        {
            // Both are refused with InvalidDataException, and no partial <ProcessPath>.download is
            // left behind.
            await Assert.ThrowsAsync<InvalidDataException>(() => AppUpdate.DownloadAsync(r, new Coletor<double>()));
            Assert.False(File.Exists(Environment.ProcessPath + ".download"));
        }
    }

    [Fact]
    public void NovidadesMostradasUmaVez()
    {
        var vistas = new List<(string, string)>();
        // Notes are stored padded and come back trimmed, together with the localised title for the
        // version.
        Novidades.Guardar("2.0.0", "  Notas da versão  ");
        Novidades.MostrarSePreciso((t, n) => vistas.Add((t, n)));
        // The second call shows nothing, so the list holds a single entry.
        Novidades.MostrarSePreciso((t, n) => vistas.Add((t, n)));
        Assert.Equal([(Loc.T("novidades.titulo", "2.0.0"), "Notas da versão")], vistas);

        // After blank notes are stored, no .novidades file is left beside the program.
        Novidades.Guardar("2.0.1", " ");
        Assert.False(File.Exists(Environment.ProcessPath + ".novidades"));
    }
}
