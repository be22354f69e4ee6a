using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace SybeTor.Diagnostico;

/// <summary>Núcleo do log único: leitura do log do programa e envio remoto,
/// usados pela janela de log.</summary>
public static class Diagnostico
{
    private const string UrlEnvio = "https://log-upload.example/logs";
    /// <summary>SYBETOR_LOG_URL lets a local log server take the upload, at
    /// http://127.0.0.1:PORT/...; only accepted on loopback.</summary>
    private static string Url
    {
        get
        {
            var o = Environment.GetEnvironmentVariable("SYBETOR_LOG_URL");
            return !string.IsNullOrWhiteSpace(o) && o.StartsWith("http://127.0.0.1:", StringComparison.Ordinal)
                ? o : UrlEnvio;
        }
    }
    /// <summary>
    /// Cap on the current log kept in the text, from its end: a 2,000,000-character log keeps only
    /// its last 1,500,000.
    /// </summary>
    private const int MaxCaracteres = 1_500_000;
    /// <summary>
    /// Below this length the current log counts as short and the .old tail is prepended; the .old
    /// tail is also cut to this many characters.
    /// </summary>
    private const int AttachMax = 750_000;
    /// <summary>
    /// One shared client for all uploads; the 30-second timeout surfaces as TaskCanceledException,
    /// which the log window catches.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// All three stay empty until Configurar runs; with an empty CaminhoLog, Ler returns empty and
    /// the log shows "(empty log)".
    /// </summary>
    public static string NomePrograma { get; private set; } = "";
    public static string Versao { get; private set; } = "";
    public static string CaminhoLog { get; private set; } = "";

    /// <summary>Configura o nome do programa, a versão e o caminho do arquivo de log.</summary>
    public static void Configurar(string nomePrograma, string versao, string caminhoLog)
    {
        NomePrograma = nomePrograma;
        Versao = versao;
        CaminhoLog = caminhoLog;
    }

    /// <summary>Junta um cabeçalho (programa, versão, sistema) com o log atual
    /// (até <see cref="MaxCaracteres"/>); se o atual tiver pouco histórico, o fim
    /// do .old vem antes dele.</summary>
    public static string LerLog()
    {
        var sb = new StringBuilder();

        // Cabeçalho: programa e info do sistema, para dar contexto ao log.
        sb.AppendLine($"{NomePrograma} {Versao}");
        sb.AppendLine($"Windows: {Environment.OSVersion.VersionString} ({(Environment.Is64BitOperatingSystem ? "64" : "32")}-bit)");
        sb.AppendLine($".NET: {Environment.Version}");
        sb.AppendLine();

        var atual = Ler(CaminhoLog);
        // A current log with 750,000 characters or more skips the .old entirely; a shorter one
        // gets the last 750,000 characters of the .old before it.
        if (atual.Length < AttachMax)
        {
            var anterior = Ler(CaminhoLog + ".old");
            if (anterior.Length > 0)
            {
                sb.AppendLine("----- log.txt.old (end) -----");
                sb.AppendLine(anterior.Length > AttachMax ? anterior[^AttachMax..] : anterior);
                sb.AppendLine("----- log.txt -----");
            }
        }
        // The current log always comes last, so the newest lines end the text and ScrollToEnd in
        // the window lands on them.
        sb.Append(atual.Length == 0
            ? "(empty log)"
            : atual.Length > MaxCaracteres ? atual[^MaxCaracteres..] : atual);

        return sb.ToString();
    }

    /// <summary>Lê o arquivo de log sem trancá-lo (outro escritor pode estar com
    /// ele aberto). Se faltar, devolve vazio; se der erro de leitura, devolve um
    /// texto curto em vez de jogar exceção.</summary>
    private static string Ler(string caminho)
    {
        try
        {
            // A missing file is normal (no log yet, or no rotation), so it yields empty rather
            // than an error text.
            if (string.IsNullOrEmpty(caminho) || !File.Exists(caminho))
                return "";
            // FileShare.ReadWrite | FileShare.Delete lets the process that is writing or rotating
            // the log keep its handle while this reads.
            using var fs = new FileStream(caminho, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var leitor = new StreamReader(fs, Encoding.UTF8);
            return leitor.ReadToEnd();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The error text becomes part of the log, so the window and the upload still carry a
            // reason instead of failing.
            return $"(could not read {Path.GetFileName(caminho)}: {ex.Message})";
        }
    }

    /// <summary>Envia o log ao servidor de logs, com a <paramref name="nota"/>
    /// opcional da janela de log; devolve o id recebido (ou vazio).</summary>
    public static async Task<string> EnviarAsync(string texto, string nota)
    {
        // Field names here are the JSON keys the server receives; renaming them changes the
        // request body.
        using var resp = await _http.PostAsJsonAsync(Url, new
        {
            kit = NomePrograma, versao = Versao, nota,
            log = texto
        });
        // A non-success status becomes InvalidOperationException, one of the types the log window
        // catches and shows.
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"HTTP {(int)resp.StatusCode}");
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        // A success body without "id", or with a null id, yields an empty string; a non-JSON body
        // throws JsonException.
        return doc.RootElement.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "";
    }
}
