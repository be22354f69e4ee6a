/*
 * Holds the conversion options for one source, plus a small helper that opens paths and links
 * through the shell. Opcoes carries the defaults, a deep copy, a lookup with fallback, and a
 * reduced projection that is passed to the conversion engine. The Hh2 table is a set of named
 * tuning values whose defaults come from one factory method.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QuavoRo;

/// <summary>Conversion options of one source.</summary>
public sealed class Opcoes
{
    public const double PadraoOlhoFrente = 2.0;
    public const double PadraoSombraOlho = 0.45;
    public const double PadraoBrilhoOlho = 0.45;

    public string? Olho { get; set; }                       // null = keep the source's own eye color
    public int? Tom { get; set; }                           // null = keep the source's own tone
    public bool Corpo { get; set; } = true;                 // -b
    public bool Tatuagem { get; set; } = true;              // -l
    public bool SoTatuagem { get; set; }
    public bool Biblioteca { get; set; } = true;            // -ca
    public int[]? Cabelo { get; set; }                      // -c
    public List<string> Excluir { get; set; } = new();      // -h
    /// <summary>
    /// Null leaves the value unset, unlike the other doubles that always carry a number.
    /// </summary>
    public double? OlhoFrente { get; set; }                 // default 2.0
    public double Palpebras { get; set; }                   // --eye-offset, default 0.0
    public double SombraOlho { get; set; } = PadraoSombraOlho; // --eye-shadow-scale, default 0.45
    public double BrilhoOlho { get; set; } = PadraoBrilhoOlho; // default 0.45
    public double Iris { get; set; } = 1.0;                 // --eye-iris-scale, default 1.0
    public int TexturaMax { get; set; } = 2048;             // --texture-size-max, default 2048
    /// <summary>
    /// Hh2Padrao builds a fresh dictionary on each call, so instances never share or mutate one
    /// table.
    /// </summary>
    public Dictionary<string, double> Hh2 { get; set; } = Hh2Padrao();

    public static Dictionary<string, double> Hh2Padrao() => new()
    {
        ["skin_brightness"] = 1, ["hair_brightness"] = 1, ["skin_saturation"] = 1,
        ["skin_warmth"] = 0,
        ["hair_saturation"] = 1, ["beard_brightness"] = 1, ["hair_cutoff"] = 0.5,
        ["hair_highlight"] = 0.012, ["hair_highlight2"] = 0.12,
        ["hair_normal"] = 1, ["hair_soft"] = 1, ["hair_cull"] = 0, ["hair_shadow"] = 0,
        ["hair_density"] = 1.4, ["hair_ao"] = 0.75, ["skin_smooth"] = 0.75, ["skin_normal"] = 1,
        ["skin_sss"] = 0.12, ["eye_shine"] = 0.75, ["beard_density"] = 1.2, ["lash_density"] = 1.15,
        ["hair_root"] = 1,
        ["skin_ao"] = 0.8, ["eye_ao"] = 0.5, ["iris_depth"] = 0.6, ["eye_catchlight"] = 1.0,
        ["eye_limbus"] = 0.25, ["eye_wet"] = 1.0, ["skin_pores"] = 0.25, ["body_match"] = 1.0,
        ["eye_shadow"] = 1.0, ["eye_tear"] = 1.0,
    };

    /// <summary>Missing → the default from Hh2Padrao.</summary>
    public double H(string k) => Hh2.TryGetValue(k, out var v) ? v : Hh2Padrao()[k];

    /// <summary>
    /// Copies the array, list and dictionary into new instances, so editing the copy's Cabelo,
    /// Excluir or Hh2 leaves the original untouched.
    /// </summary>
    public Opcoes Copia() => new()
    {
        Olho = Olho, Tom = Tom, Corpo = Corpo, Tatuagem = Tatuagem, Biblioteca = Biblioteca,
        Cabelo = Cabelo?.ToArray(), Excluir = Excluir.ToList(),
        SoTatuagem = SoTatuagem,
        OlhoFrente = OlhoFrente, Palpebras = Palpebras, SombraOlho = SombraOlho, BrilhoOlho = BrilhoOlho,
        Iris = Iris, TexturaMax = TexturaMax, Hh2 = new(Hh2),
    };

    /// <summary>
    /// The anonymous projection includes only the listed members, so SoTatuagem and Biblioteca are
    /// not part of it.
    /// </summary>
    public object ParaMotor() => new { Olho, Tom, Corpo, Tatuagem, Cabelo, Excluir, OlhoFrente, Palpebras, SombraOlho, BrilhoOlho, Iris, TexturaMax, Hh2 };
}

/// <summary>Opens folders and links with the system handler.</summary>
public static class Abrir
{
    /// <summary>
    /// UseShellExecute hands the string to the registered handler. Any failure is swallowed.
    /// </summary>
    public static void Url(string url) { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { } }
    public static void Pasta(string pasta)
    {
        try
        {
            // For a file, /select opens its folder with the file highlighted. For a folder, the
            // folder itself is opened. A path that matches neither does nothing.
            if (File.Exists(pasta)) System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + pasta + "\"");
            else if (Directory.Exists(pasta)) System.Diagnostics.Process.Start("explorer.exe", "\"" + pasta + "\"");
        }
        catch { }
    }
}
