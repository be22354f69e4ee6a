/*
 * Holds the user's settings as a single JSON-backed object that lives in the static Atual.
 * Carregar replaces Atual from disk, and Salvar writes an instance back to the same file. Neither
 * call throws: a read or write failure is only logged, so the app keeps running with whatever
 * settings it already had.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuavoRo.Servicos;

namespace QuavoRo;

/// <summary>User settings saved to config.json. Stored in %AppData%\SybeTor Hub\FM Obretix Faces Converter\config.json.</summary>
public sealed class Config
{
    public string? PastaFm { get; set; }
    public string? PastaPes { get; set; }
    public string? Python { get; set; }
    public string? Uniforme { get; set; }
    /// <summary>Last folder browsed.</summary>
    public string? UltimaPasta { get; set; }
    /// <summary>The HH2 modal was shown and declined.</summary>
    public bool Hh2AntigoRecusado { get; set; }

    /// <summary>Also generate .webp (default on).</summary>
    public bool Webp { get; set; } = true;

    /// <summary>
    /// The source last used for each face, keyed by a string; the default empty dictionary means an
    /// absent key or a missing file yields no entries.
    /// </summary>
    public Dictionary<string, OrigemRosto> Origens { get; set; } = new();

    /// <summary>
    /// Atual is static, so JsonIgnore keeps it out of the serialized output.
    /// </summary>
    [JsonIgnore]
    public static Config Atual { get; private set; } = new();

    private static string Arquivo => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SybeTor Hub", "FM Obretix Faces Converter", "config.json");

    private static readonly JsonSerializerOptions Opcoes = new() { WriteIndented = true };

    public static void Carregar()
    {
        // If the file exists but fails to parse, the catch leaves Atual unchanged rather than
        // resetting it. A file containing JSON null deserializes to null, and the ?? then falls
        // back to defaults.
        try { if (File.Exists(Arquivo)) Atual = JsonSerializer.Deserialize<Config>(File.ReadAllText(Arquivo)) ?? new(); }
        catch (Exception ex) { LogApp.Registrar("config.json unreadable: " + ex.Message); }
    }

    public void Salvar()
    {
        try
        {
            // Creates the settings folder on first save, so the write does not fail on a fresh
            // machine.
            Directory.CreateDirectory(Path.GetDirectoryName(Arquivo)!);
            File.WriteAllText(Arquivo, JsonSerializer.Serialize(this, Opcoes));
        }
        catch (Exception ex) { LogApp.Registrar("config.json not saved: " + ex.Message); }
    }
}

/// <summary>Last source used for a face.</summary>
public sealed class OrigemRosto
{
    public string Caminho { get; set; } = "";
    public string Rosto { get; set; } = "";
    public string Nome { get; set; } = "";
    public Opcoes Opcoes { get; set; } = new();
    public DateTime Data { get; set; } = DateTime.Now;
}
