using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace QuavoRo.Servicos;

/// Um pacote como o motor o entrega: as peças da cabeça, a pele e a tintura.
public sealed class FacePacote
{
    public long Id;
    public BitmapSource? Corpo;
    public Imagem? Tinta;
    /// Os valores da linha "tintura=" da receita (os mesmos que o jogo passa ao
    /// shader Tint).
    public float[]? Receita;
    /// Só a tatuagem, por cima da pele.
    public bool SoTatuagem => Pecas.Count == 0 && Tinta != null && Receita == null;
    public string Arquivo = "", Nome = "";
    public List<Peca3D> Pecas = [];
}

/// Uma peça da cabeça: a malha e a textura própria, quando a receita traz uma.
public sealed class Peca3D
{
    public string Nome = "";
    public MeshGeometry3D Malha = new();
    /// <summary>
    /// Centros and Indices stay null unless whoever builds the piece fills them in.
    /// </summary>
    public Point3D[]? Centros;
    public int[]? Indices;
    /// Textura própria da peça; nula quando não há.
    public BitmapSource? Cor;
    public bool Cabelo;
}

public sealed class Imagem
{
    public int L, A;
    public byte[] Px = [];
}
