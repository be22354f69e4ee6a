using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using QuavoRo;
using QuavoRo.Servicos;

// Os testes dividem pastas e estado estático (Config, LogApp, o motor): um de cada vez.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace QuavoRo.Tests;

/// <summary>Folders, the engine and face packs that the tests share.</summary>
internal static class Ambiente
{
    public static readonly string Raiz = Path.Combine(Path.GetTempPath(), "quavoro-testes-" + Environment.ProcessId);

    /// <summary>Points the program's data and settings folders into a temporary folder before anything reads them.</summary>
    [ModuleInitializer]
    internal static void Iniciar()
    {
        foreach (var (variavel, pasta) in new[] { ("XDG_DATA_HOME", "dados"), ("XDG_CONFIG_HOME", "config") })
        {
            string p = Path.Combine(Raiz, pasta);
            Directory.CreateDirectory(p);
            Environment.SetEnvironmentVariable(variavel, p);
        }
    }

    /// <summary>The machine's python3, found on PATH.</summary>
    public static readonly string Python = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':')
        .Select(d => Path.Combine(d, "python3")).First(File.Exists);

    /// <summary>The repository's root, above the test's output folder.</summary>
    public static string Repositorio()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "QuavoRo.slnx"))) d = d.Parent!;
        return d.FullName;
    }

    /// <summary>A new empty folder under the tests' temporary folder.</summary>
    public static string Pasta(string nome)
    {
        string p = Path.Combine(Raiz, nome + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(p);
        return p;
    }

    /// <summary>The bundled engine extracted and python3 set, as the program does at start.</summary>
    public static async Task MotorPronto()
    {
        LogApp.Iniciar();
        Config.Atual.Python = Python;
        await Embutido.PrepararAsync(new Coletor<double>());
    }

    /// <summary>A game folder with BepInEx, set as the FM folder.</summary>
    public static string Jogo()
    {
        string fm = Pasta("fm");
        Directory.CreateDirectory(Path.Combine(fm, "BepInEx"));
        Config.Atual.PastaFm = fm;
        return fm;
    }

    /// <summary>Writes a face pack: info.txt with its lines and an entry for each file named.</summary>
    public static string Pacote(string arquivo, IEnumerable<string> linhas, params string[] arquivos)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(arquivo)!);
        using var z = ZipFile.Open(arquivo, ZipArchiveMode.Create);
        using (var s = new StreamWriter(z.CreateEntry("info.txt").Open(), new UTF8Encoding(false)))
            s.Write(string.Join("\n", linhas));
        foreach (var a in arquivos)
            using (var s = z.CreateEntry(a).Open()) s.Write([1, 2, 3, 4]);
        return arquivo;
    }

    /// <summary>A whole pack: a hair part, body and ink.</summary>
    public static string PacoteCompleto(string arquivo, string nome, long id) => Pacote(arquivo,
        [$"name={nome}", $"id={id}", "part=hair|hair|hair.bin|hair.png", "body=body.png", "ink=ink.png"],
        "hair.bin", "hair.png", "body.png", "ink.png");

    /// <summary>The lines of a pack's info.txt.</summary>
    public static string[] Info(string arquivo)
    {
        using var z = ZipFile.OpenRead(arquivo);
        using var r = new StreamReader(z.GetEntry("info.txt")!.Open());
        return r.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>A loopback port that nothing listens on.</summary>
    public static int PortaLivre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return porta;
    }

    /// <summary>The program's log, as written so far.</summary>
    public static string Log() => File.Exists(LogApp.CaminhoArquivo) ? File.ReadAllText(LogApp.CaminhoArquivo) : "";
}

/// <summary>Keeps each reported value, at once and in order.</summary>
internal sealed class Coletor<T> : IProgress<T>
{
    public readonly List<T> Valores = [];
    public void Report(T valor) { lock (Valores) Valores.Add(valor); }
}
