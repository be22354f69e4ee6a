using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuavoRo.Servicos;

/// Ponte até o Python -- o MESMO motor do conversor em Python, em vez de uma
/// versão reescrita em C#: dois motores seriam dois lugares para divergir.
/// Cada operação é um processo destacado (`ponte.py <comando> <parametros.json>`),
/// com uma linha de JSON marcada por "t" na saída para cada etapa:
///   {"t":"etapa","id":"montar","texto":"montando a cabeça"}
///   {"t":"fim","dados":{...}}  |  {"t":"erro","texto":"...","detalhe":"..."}
///
/// Quem decide o que vale gravar é o motor inteiro — nunca reimplementado aqui.
public static class Motor
{
    private static string? _ponte;
    public static string? Ponte
    {
        get
        {
            // The cached path is reused only while the file still exists; otherwise the whole
            // search runs again.
            if (_ponte is not null && File.Exists(_ponte)) return _ponte;
            // Embutido: as duas peças extraem juntas, no mesmo passo — sem
            // isso, a primeira conversão tentava uma versão NOVA do motor com
            // um visor antigo, ao lado do .exe.
            if (Embutido.PastaPronta is { } pasta
                && File.Exists(Path.Combine(pasta, "ponte.py")))
                return _ponte = Path.Combine(pasta, "ponte.py");
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // At most 8 levels up from the exe are searched. At each level "conversor" is tried
            // before "engine".
            for (int i = 0; dir != null && i < 8; i++, dir = dir.Parent)
                foreach (var cand in new[] { Path.Combine(dir.FullName, "conversor", "ponte.py"),
                                             Path.Combine(dir.FullName, "engine", "ponte.py") })
                    if (File.Exists(cand)) return _ponte = cand;
            return null;
        }
    }

    private static string? _python;
    public static string? Python
    {
        get
        {
            // Config explícita primeiro: um .exe na pasta dela veria um python.exe ali.
            string cfg = Config.Atual.Python;
            // The config is read on every call, ahead of the cache, so changing it takes effect
            // without calling Esquecer.
            if (cfg is not null && File.Exists(cfg)) return cfg;
            if (_python is not null) return _python;
            var cands = new List<string>();
            // Embutido: o Python que o instalador trouxe, ao lado do motor —
            // antes de qualquer Python do próprio computador.
            if (Ponte is { } p) cands.Add(Path.Combine(Path.GetDirectoryName(p)!, "python", "python.exe"));
            // Os 'python.exe' da pasta WindowsApps nem estão na lista: abrem a
            // Microsoft Store ao serem chamados.
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
                if (!dir.Contains("WindowsApps", StringComparison.OrdinalIgnoreCase))
                    try { cands.Add(Path.Combine(dir.Trim('"'), "python.exe")); } catch { }
            string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                        "Programs", "Python");
            if (Directory.Exists(local))
                cands.AddRange(Directory.GetDirectories(local, "Python3*")
                                        .OrderByDescending(x => x).Select(x => Path.Combine(x, "python.exe")));
            // The candidates are tried in order: the bundled Python, then PATH entries, then local
            // installs sorted descending by name. If none exists, null is cached, which means the
            // search runs again next time.
            return _python = cands.FirstOrDefault(File.Exists);
        }
    }

    /// <summary>
    /// This clears both caches so the next access searches again, for example after the bundled
    /// engine is extracted.
    /// </summary>
    public static void Esquecer() { _python = null; _ponte = null; }

    public sealed record Evento(string Tipo, string Id, string Texto);

    public sealed class ErroMotor(string codigo, string detalhe) : Exception(codigo)
    {
        public string Codigo { get; } = codigo;
        public string Detalhe { get; } = detalhe;
    }

    public static async Task<JsonNode?> RodarAsync(
        string comando, object? parametros = null,
        IProgress<Evento>? progresso = null, CancellationToken cancelar = default)
    {
        string python = Python ?? throw new ErroMotor("SEM_PYTHON", "");
        string ponte = Ponte ?? throw new ErroMotor("SEM_MOTOR", "");
        // Each call gets its own temp file, so runs going at the same time never share parameters.
        string arqParams = Path.Combine(Path.GetTempPath(), $"ffc_{Guid.NewGuid():N}.json");
        // The parameters file goes in every case, also when the run is cancelled or fails.
        try
        {
            await File.WriteAllTextAsync(arqParams, JsonSerializer.Serialize(parametros ?? new { }), Encoding.UTF8, cancelar);

            var psi = new ProcessStartInfo(python)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = Path.GetDirectoryName(ponte)!,
            };
            psi.ArgumentList.Add("-I");
            psi.ArgumentList.Add(ponte);
            psi.ArgumentList.Add(comando);
            psi.ArgumentList.Add(arqParams);
            psi.Environment["PYTHONIOENCODING"] = "utf-8";
            LogApp.Registrar($"engine: {comando}");

            // A null from Start is reported as SEM_PYTHON, with the executable path as the detail.
            using var proc = Process.Start(psi) ?? throw new ErroMotor("SEM_PYTHON", python);
            var stderr = new StringBuilder();
            // Stderr is drained in the background so a full pipe can't stall the child while stdout is
            // being read. The handler runs on another thread, hence the lock.
            proc.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (stderr) stderr.AppendLine(e.Data); };
            proc.BeginErrorReadLine();
            // Cancelling kills the whole process tree. The pending ReadLineAsync or WaitForExitAsync
            // then throws OperationCanceledException.
            using var reg = cancelar.Register(() => { try { proc.Kill(entireProcessTree: true); } catch { } });

            JsonNode? resultado = null;
            ErroMotor? erro = null;
            string? linha;
            while ((linha = await proc.StandardOutput.ReadLineAsync(cancelar)) != null)
            {
                JsonNode? msg;
                // Lines that are not JSON, such as stray prints, are skipped.
                try { msg = JsonNode.Parse(linha); } catch { continue; }
                // Unknown "t" values are ignored. "etapa" and "log" are dropped when there is no
                // progresso. A later "fim" or "erro" replaces an earlier one.
                switch ((string?)msg?["t"])
                {
                    case "etapa" when progresso != null:
                        progresso.Report(new Evento("etapa", (string?)msg!["id"] ?? "", (string?)msg["texto"] ?? ""));
                        break;
                    case "log" when progresso != null:
                        progresso.Report(new Evento("log", "", (string?)msg!["texto"] ?? ""));
                        break;
                    case "fim":
                        resultado = msg!["dados"];
                        break;
                    case "erro":
                        erro = new ErroMotor((string?)msg!["texto"] ?? "?", (string?)msg["detalhe"] ?? "");
                        break;
                }
            }
            await proc.WaitForExitAsync(cancelar);

            // An "erro" wins even if a "fim" also came.
            if (erro != null)
            {
                LogApp.Registrar($"engine error ({comando}): {erro.Codigo}\n{erro.Detalhe}");
                throw erro;
            }
            // With no "fim" and no "erro", whatever stderr holds, such as a Python traceback, becomes
            // the error detail.
            if (resultado == null)
            {
                string err = stderr.ToString();
                LogApp.Registrar($"engine ended without result ({comando}), exit {proc.ExitCode}\n{err}");
                throw new ErroMotor("SEM_RESULTADO", err);
            }
            return resultado;
        }
        finally { try { File.Delete(arqParams); } catch { } }
    }
}
