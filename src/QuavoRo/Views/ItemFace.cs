/*
 * Wraps an installed face with display strings for the library screen's bindings. Every text
 * property is computed from the face on each read. Only Imagem raises PropertyChanged, so the
 * picture can be assigned after the item is already bound.
 */
using System.ComponentModel;
using QuavoRo.Servicos;
using SybeTor.Localizacao;
using System.Windows.Media.Imaging;

namespace QuavoRo.Views;

/// <summary>Adaptador de uma face instalada para a tela da biblioteca.</summary>
public sealed class ItemFace : INotifyPropertyChanged
{
    public FaceInstalada Face { get; }
    public ItemFace(FaceInstalada f) => Face = f;

    /// <summary>
    /// Falls back from the face's own name to a name looked up by Id, then to the localized no-name
    /// text.
    /// </summary>
    public string Nome => Face.Nome.Length > 0 ? Face.Nome
        : Jogadores.Nome(Face.Id) ?? Loc.T("bib.semNome");
    public string IdTexto => $"ID {Face.Id}";
    /// <summary>
    /// Converts bytes to mebibytes with one decimal, so 3,670,016 bytes shows as "3.5 MB" using the
    /// current culture's separator.
    /// </summary>
    public string Tamanho => $"{Face.Bytes / 1048576.0:0.0} MB";
    public bool TemTatuagem => Face.Tinta;
    public string RotuloTatuagem => Loc.T("bib.seloTatuagem");

    private BitmapSource? _imagem;
    public BitmapSource? Imagem
    {
        get => _imagem;
        set { _imagem = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Imagem))); }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}
