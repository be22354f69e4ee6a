using System.Globalization;
using System.IO;
using System.Text;

namespace QuavoRo.Servicos;

/// <summary>A lista de jogadores do jogo, que o plugin grava em jogadores.csv (id;nome).</summary>
public static class Jogadores
{
    private static Dictionary<long, string>? _nomes;

    /// <summary>The player's name for an id, or null.</summary>
    public static string? Nome(long id)
    {
        _nomes ??= Ler();
        return _nomes.TryGetValue(id, out var n) ? n : null;
    }

    /// <summary>Drops the cached list, so the next lookup reads the file again.</summary>
    public static void Recarregar() => _nomes = null;

    private static Dictionary<long, string> Ler()
    {
        var d = new Dictionary<long, string>();
        string? csv = Jogo.PastaPlugin is { } p ? Path.Combine(p, "jogadores.csv") : null;
        if (csv is null || !File.Exists(csv)) return d;
        foreach (var l in File.ReadLines(csv, Encoding.UTF8))
        {
            int i = l.IndexOf(';');
            if (i > 0 && long.TryParse(l[..i], out long id)) d[id] = l[(i + 1)..].Trim();
        }
        return d;
    }

    /// <summary>The text without diacritics, in lower case, for the library search.</summary>
    public static string SemAcento(string s) => new string(s.Normalize(NormalizationForm.FormD)
        .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray())
        .Normalize(NormalizationForm.FormC).ToLowerInvariant();
}
