using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace SybeTor.Localizacao;

public sealed class Loc : INotifyPropertyChanged
{
    const string Padrao = "en";

    /// <summary>Idiomas embarcados — os textos vêm em Assets/Idiomas/*.json
    /// dentro do pacote.</summary>
    public static readonly IReadOnlyList<IdiomaInfo> Idiomas =
    [
        new("en",    "English",   "United Kingdom", "gb"),
        new("pt-BR", "Português", "Brasil",         "br"),
        new("es",    "Español",   "España",         "es"),
        new("fr",    "Français",  "France",         "fr"),
        new("it",    "Italiano",  "Italia",         "it"),
        new("tr",    "Türkçe",    "Türkiye",        "tr"),
    ];

    public static Loc Instancia { get; } = new();

    public static event Action? IdiomaMudou;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Idioma ativo (Idiomas[0] até Loc.Iniciar()/Definir ser chamado).</summary>
    public static IdiomaInfo Atual { get; private set; } = Idiomas[0];
    /// <summary>
    /// en-US rather than plain "en" so Numero and formatting get a specific culture with fixed
    /// thousands separators.
    /// </summary>
    public static CultureInfo Cultura { get; private set; } = CultureInfo.GetCultureInfo("en-US");

    static Dictionary<string, string> _textos = new();
    /// <summary>
    /// English table kept apart as the fallback for keys missing from the active language; loaded
    /// once in Iniciar.
    /// </summary>
    static Dictionary<string, string> _ingles = new();

    static string ArquivoPreferencia => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SybeTor Hub", "idioma.txt");

    /// <summary>Usa a preferência salva ou, na falta dela, o idioma do Windows;
    /// chamar no Application.Startup, antes da janela abrir.</summary>
    public static void Iniciar()
    {
        // English must load before Aplicar, which reuses this same dictionary when the chosen
        // language is English.
        _ingles = CarregarIdioma(Padrao);
        // Startup does not write the preference, so a language taken from Windows keeps following
        // Windows until the user picks one.
        Aplicar(LerPreferencia() ?? IdiomaDoWindows(), salvar: false);
    }

    /// <summary>Troca o idioma na hora, sem reiniciar; as janelas se redesenham.</summary>
    public static void Definir(string codigo) => Aplicar(codigo, salvar: true);

    /// <summary>
    /// Indexer used by TExtension bindings as "[key]"; it makes every XAML text a binding on this
    /// single instance.
    /// </summary>
    public string this[string chave] => T(chave);

    /// <summary>Texto do idioma ativo; na falta, o mesmo texto em inglês; na falta
    /// dos dois, a chave (aparece "solto" na tela, detectável — melhor que vazio).</summary>
    public static string T(string chave, params object[] args)
    {
        // Lookup order is active language, then English, then the raw key itself.
        var texto = _textos.TryGetValue(chave, out var t) ? t
            : _ingles.TryGetValue(chave, out var i) ? i : chave;
        if (args.Length == 0)
            return texto;
        try { return string.Format(Cultura, texto, args); }
        catch (FormatException) { return texto; } // nunca derruba a tela por conta de idioma mal escrito
    }

    /// <summary>Singular/plural: TN("key", 1) busca key.one, TN("key", 5, ...)
    /// busca key.other — o número entra como {0}, os demais argumentos depois.</summary>
    public static string TN(string chave, long n, params object[] outros)
    {
        var args = new object[outros.Length + 1];
        args[0] = n;
        outros.CopyTo(args, 1);
        // Only exactly 1 takes ".one"; 0 and negatives take ".other".
        return T(n == 1 ? chave + ".one" : chave + ".other", args);
    }

    /// <summary>Número com separador de milhar do idioma ativo (1,234 em inglês,
    /// 1.234 em português).</summary>
    public static string Numero(long n) => n.ToString("N0", Cultura);

    /// <summary>Nome do país no idioma ativo (chaves "pais.XX"); sem código ISO,
    /// a chave usa o nome em inglês; na falta da chave, devolve o nome em inglês.</summary>
    public static string Pais(string iso, string nomeIngles)
        => _textos.TryGetValue("pais." + (string.IsNullOrEmpty(iso) ? nomeIngles : iso), out var t) ? t : nomeIngles;

    static void Aplicar(string codigo, bool salvar)
    {
        // An unknown or saved-but-removed code falls back to English instead of failing.
        var info = Idiomas.FirstOrDefault(i => string.Equals(i.Codigo, codigo, StringComparison.OrdinalIgnoreCase)) ?? Idiomas[0];
        Atual = info;
        Cultura = CultureInfo.GetCultureInfo(info.Codigo == Padrao ? "en-US" : info.Codigo);
        // English reuses the fallback dictionary rather than loading the same files twice.
        _textos = info.Codigo == Padrao ? _ingles : CarregarIdioma(info.Codigo);
        if (salvar)
            SalvarPreferencia(info.Codigo);
        // os bindings indexados de TExtension observam "Item[]"
        Instancia.PropertyChanged?.Invoke(Instancia, new PropertyChangedEventArgs("Item[]"));
        // For code-built texts that do not go through bindings and must be rebuilt on a switch.
        IdiomaMudou?.Invoke();
    }

    /// <summary>Idioma do Windows — só usado enquanto não há preferência salva.</summary>
    static string IdiomaDoWindows() =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
        {
            "pt" => "pt-BR",
            "es" => "es",
            "fr" => "fr",
            "it" => "it",
            "tr" => "tr",
            _ => Padrao
        };

    /// <summary>Carrega os textos de um idioma: os comuns, os nomes de país
    /// (prefixo "pais.") e os do programa.</summary>
    static Dictionary<string, string> CarregarIdioma(string codigo)
    {
        // Ordinal comparison makes keys case-sensitive: "Menu.sobre" and "menu.sobre" are
        // different entries.
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        // em chave repetida, o arquivo carregado depois prevalece
        Mesclar(d, $"Assets/Idiomas/Comum/comum.{codigo}.json", prefixo: "");
        Mesclar(d, $"Assets/Idiomas/Comum/paises.{codigo}.json", prefixo: "pais.");
        Mesclar(d, $"Assets/Idiomas/{codigo}.json", prefixo: "");
        return d;
    }

    static void Mesclar(Dictionary<string, string> destino, string caminho, string prefixo)
    {
        try
        {
            // The files are compiled resources of the application, so they are read through the
            // pack URI, not from disk.
            var recurso = Application.GetResourceStream(new Uri("pack://application:,,,/" + caminho));
            if (recurso is null)
                return;
            using var s = recurso.Stream;
            var tabela = JsonSerializer.Deserialize<Dictionary<string, string>>(s);
            if (tabela is null)
                return;
            foreach (var (chave, valor) in tabela)
                destino[prefixo + chave] = valor;
        }
        // JSON ausente/mal formado ou recurso indisponível: fica a chave bruta
        // visível na tela — o mesmo comportamento detectável descrito em T().
        catch (Exception ex) when (ex is IOException or JsonException or NotSupportedException) { }
    }

    static string? LerPreferencia()
    {
        try
        {
            // Trim drops a trailing newline left by hand edits; Aplicar already ignores case in
            // the code.
            return File.Exists(ArquivoPreferencia) ? File.ReadAllText(ArquivoPreferencia).Trim() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    static void SalvarPreferencia(string codigo)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ArquivoPreferencia)!);
            File.WriteAllText(ArquivoPreferencia, codigo);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } // troca imediata já aconteceu na sessão atual
    }

    public record IdiomaInfo(string Codigo, string Nome, string Pais, string Bandeira);
}

/// <summary>Uso no XAML: {l:T menu.sobre} ou {l:T Chave=menu.sobre, Maiusculas=True}.</summary>
[MarkupExtensionReturnType(typeof(object))]
public class TExtension(string chave) : MarkupExtension
{
    [ConstructorArgument("chave")]
    public string Chave { get; set; } = chave;
    public TExtension() : this("") { }

    public bool Maiusculas { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
        => new Binding("[" + Chave + "]")
        {
            Source = Loc.Instancia,
            Mode = BindingMode.OneWay,
            Converter = Maiusculas ? MaiusculasConverter.Instancia : null
        }.ProvideValue(serviceProvider);
}

/// <summary>Texto em maiúsculas pela cultura do idioma ativo (ToUpper(Loc.Cultura))
/// — preserva acentos ("Início" -&gt; "INÍCIO").</summary>
public sealed class MaiusculasConverter : IValueConverter
{
    public static MaiusculasConverter Instancia { get; } = new();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is string s ? s.ToUpper(Loc.Cultura) : value;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
