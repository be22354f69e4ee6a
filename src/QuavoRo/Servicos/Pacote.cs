/*
 * Opens a zip package, reads its info.txt recipe line by line, and builds a FacePacote from it.
 * Meshes are decoded from a binary layout into frozen WPF geometry, and textures from PNG or WebP
 * into RGBA Imagem buffers. Those buffers become frozen Bgra32 bitmaps, shrunk when needed. PeleDo
 * then picks the skin: the package's own body texture, or a base tone blended with the ink and
 * per-channel multipliers, or null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace QuavoRo.Servicos;

/// Um pacote como o motor o entrega: as peças da cabeça, a pele e a tintura.
public sealed class FacePacote
{
    public long Id;
    /// <summary>
    /// Set only from a body= line, and always opaque; PeleDo returns it ahead of any composed skin.
    /// </summary>
    public BitmapSource? Corpo;
    /// <summary>
    /// Raw RGBA pixels, not a bitmap, because Compor reads them directly as the ink layer.
    /// </summary>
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
    public Point3D[]? Centros;
    public int[]? Indices;
    /// Textura própria da peça; nula quando não há.
    public BitmapSource? Cor;
    public bool Cabelo;
}

/// <summary>
/// Width L, height A, and Px holding RGBA in row-major order, 4 bytes per pixel, top row first.
/// </summary>
public sealed class Imagem
{
    public int L, A;
    public byte[] Px = [];
}

public static class Pacote
{
    public static FacePacote Ler(string arquivo, int ladoMax = 2048)
    {
        using var z = System.IO.Compression.ZipFile.OpenRead(arquivo);

        // Throws InvalidDataException carrying the entry name when a referenced file is absent
        // from the zip, so one missing entry aborts the whole read.
        byte[] Bytes(string nome)
        {
            using var s = (z.GetEntry(nome) ?? throw new InvalidDataException(nome)).Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }

        var b = new FacePacote { Arquivo = arquivo };

        // Lines are trimmed, so CRLF endings parse too. A repeated key overwrites the earlier
        // value, except part= which appends another piece.
        foreach (var l in Encoding.UTF8.GetString(Bytes("info.txt")).Split('\n').Select(l => l.Trim()).ToList())
        {
            if (l.StartsWith("name="))
                b.Nome = l.Substring(5);
            else if (l.StartsWith("id=") && long.TryParse(l.Substring(3), out long id))
                b.Id = id;
            else if (l.StartsWith("part="))
            {
                // Fields are name|kind|mesh entry|texture entry; lines with fewer than four fields
                // are skipped, and an empty texture field leaves Cor null.
                var p = l.Substring(5).Split('|');
                if (p.Length >= 4)
                {
                    bool c = p[1] == "hair";
                    var mh = Malha(Bytes(p[2]));
                    // Hair textures keep their alpha (opaca is !c) while other pieces are forced
                    // opaque, all capped at ladoMax.
                    b.Pecas.Add(new Peca3D { Nome = p[0], Cabelo = c, Malha = mh.Item1, Centros = mh.Item2, Indices = mh.Item3, Cor = p[3].Length > 0 ? Textura(Bytes(p[3]), !c, ladoMax) : null });
                }
            }
            else if (l.StartsWith("body="))
                b.Corpo = Textura(Bytes(l.Substring(5)), true, 2048);
            else if (l.StartsWith("ink="))
                b.Tinta = Decodificar(Bytes(l.Substring(4)));
            else if (l.StartsWith("bodytone="))
            {
                var p = l.Substring(9).Split('|');
                // The tone field may stand alone, in which case the three channel multipliers
                // default to 1.
                var m = p.Length > 1 ? p[1].Split(',') : new[] { "1", "1", "1" };
                b.Receita = new[] { F(p[0]), F(m[0]), F(m[1]), F(m[2]) };
            }
        }
        return b;

        // Parsed with the invariant culture so a decimal point reads the same everywhere; a
        // malformed number throws.
        float F(string x) => float.Parse(x, CultureInfo.InvariantCulture);
    }

    // malha .bin (FFCM ou FMKM) → MeshGeometry3D
    public static (MeshGeometry3D, Point3D[], int[]) Malha(byte[] d)
    {
        using var r = new BinaryReader(new MemoryStream(d));
        string magic = Encoding.ASCII.GetString(r.ReadBytes(4));
        // FMKM carries one extra int32 before the counts, which is skipped.
        if (magic == "FMKM") r.ReadInt32(); // skeleton ptr
        else if (magic != "FFCM") throw new InvalidDataException("malha");
        int v = r.ReadInt32(), i = r.ReadInt32();
        // FFCM stores 8 floats per vertex (32 bytes); FMKM adds 20 bytes of weights and bone ids.
        // For v=100, i=300 in FFCM the check needs 3200+1200=4400 bytes after the header.
        long porVertice = magic == "FMKM" ? 52 : 32; // posição + normal + uv (+ pesos + ossos)
        // Computed in long arithmetic, so a huge count fails the size check instead of
        // overflowing.
        if (v < 0 || i < 0 || i % 3 != 0 || v * porVertice + i * 4L > d.Length - r.BaseStream.Position)
            throw new InvalidDataException("malha");
        var p = new Point3DCollection(v); var n = new Vector3DCollection(v); var uv = new PointCollection(v);
        // X is negated for positions and normals, mirroring the mesh; that is why each triangle's
        // b and c are swapped below, keeping faces pointing outward.
        for (int k = 0; k < v; k++) { p.Add(new(-r.ReadSingle(), r.ReadSingle(), r.ReadSingle())); }
        for (int k = 0; k < v; k++) n.Add(new(-r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
        // V is flipped to 1-b to match WPF's top-left texture origin.
        for (int k = 0; k < v; k++) { float a = r.ReadSingle(), b = r.ReadSingle(); uv.Add(new(a, 1 - b)); }
        if (magic == "FMKM") r.ReadBytes(v * 4 + v * 16); // weights + boneIds

        var idx = new int[i];
        for (int k = 0; k < i; k += 3)
        {
            int a = r.ReadInt32(), b = r.ReadInt32(), c = r.ReadInt32();
            // The uint cast also rejects negative indices.
            if ((uint)a >= (uint)v || (uint)b >= (uint)v || (uint)c >= (uint)v) throw new InvalidDataException("malha");
            idx[k] = a; idx[k + 1] = c; idx[k + 2] = b; // winding invertido
        }

        // One centroid per triangle, in the final index order.
        var cen = new Point3D[i / 3];
        for (int k = 0; k < cen.Length; k++) // centros dos triângulos
        {
            var a = p[idx[3 * k]]; var b = p[idx[3 * k + 1]]; var c = p[idx[3 * k + 2]];
            cen[k] = new((a.X + b.X + c.X) / 3, (a.Y + b.Y + c.Y) / 3, (a.Z + b.Z + c.Z) / 3);
        }

        var mg = new MeshGeometry3D { Positions = p, Normals = n, TextureCoordinates = uv, TriangleIndices = new Int32Collection(idx) };
        mg.Freeze(); return (mg, cen, idx);
    }

    // malha empacotada como recurso do app
    public static MeshGeometry3D MalhaRecurso(string nome) => Malha(Recurso("3d/" + nome)).Item1;

    public static byte[] Recurso(string nome)
    {
        // The name is the full manifest resource name; an absent one throws FileNotFoundException.
        using var s = typeof(Pacote).Assembly.GetManifestResourceStream(nome) ?? throw new FileNotFoundException(nome);
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    public static BitmapSource ImagemRecurso(string nome, bool opaca = true) => Textura(Recurso("3d/" + nome), opaca, 2048);

    // PNG/WebP
    public static BitmapSource Textura(byte[] dados, bool opaca, int ladoMax) => ParaBitmap(Decodificar(dados), opaca, ladoMax);

    public static Imagem Decodificar(byte[] dados)
    {
        if (FMFaces.Webp.Eh(dados))
        {
            var w = FMFaces.Webp.Decodificar(dados, false, false) ?? throw new InvalidDataException("webp"); // inverte a ordem das linhas
            var im = new Imagem { L = w.Largura, A = w.Altura, Px = new byte[w.Largura * w.Altura * 4] };
            int sb = w.Largura * 4;
            // Copies source row A-1-y into row y, reversing the row order of the decoded pixels.
            for (int y = 0; y < w.Altura; y++) Buffer.BlockCopy(w.Dados, (w.Altura - 1 - y) * sb, im.Px, y * sb, sb);
            return im;
        }
        var f = new FormatConvertedBitmap(BitmapDecoder.Create(new MemoryStream(dados), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0], PixelFormats.Bgra32, null, 0);
        var x = new Imagem { L = f.PixelWidth, A = f.PixelHeight, Px = new byte[f.PixelWidth * f.PixelHeight * 4] };
        f.CopyPixels(x.Px, f.PixelWidth * 4, 0);
        // Swaps bytes 0 and 2 of each pixel so both decoding paths yield the same RGBA layout.
        for (int k = 0; k < x.Px.Length; k += 4) (x.Px[k], x.Px[k + 2]) = (x.Px[k + 2], x.Px[k]); // Bgra32 → RGBA
        return x;
    }

    public static BitmapSource ParaBitmap(Imagem im, bool opaca, int ladoMax = 4096)
    {
        var px = new byte[im.Px.Length];
        for (int k = 0; k < px.Length; k += 4)
        {
            px[k] = im.Px[k + 2]; px[k + 1] = im.Px[k + 1]; px[k + 2] = im.Px[k];   // RGBA → Bgra
            // When opaca is true the source alpha is discarded and every pixel gets 255.
            px[k + 3] = opaca ? (byte)255 : im.Px[k + 3];
        }
        BitmapSource b = BitmapSource.Create(im.L, im.A, 96, 96, PixelFormats.Bgra32, null, px, im.L * 4);
        // Downscales to fit the longest side: 4096x2048 with ladoMax 2048 gives s=0.5, so
        // 2048x1024.
        if (Math.Max(im.L, im.A) > ladoMax)
        {
            double s = ladoMax / (double)Math.Max(im.L, im.A);
            b = new TransformedBitmap(b, new ScaleTransform(s, s));
        }
        b.Freeze();
        return b;
    }

    // tom de pele da face vestindo um pacote (corpo real, ou pele-base com tinta, ou null)
    public static BitmapSource PeleDo(FacePacote p, int tomPadrao) => p.Corpo
        ?? (p.Receita is { } r ? Compor(Estado.Tom((int)r[0]), p.Tinta, [r[1], r[2], r[3]])
        : p.Tinta != null ? Compor(Estado.Tom(tomPadrao), p.Tinta) : null);

    // pele-base ⊕ tinta: pele redimensionada (bilinear) para o tamanho da tinta
    public static BitmapSource Compor(Imagem pele, Imagem tinta, float[]? mult = null)
    {
        int bw = pele.L, bh = pele.A;
        // The output takes the ink's size; without ink it keeps the skin's own size.
        int W = tinta?.L ?? bw, H = tinta?.A ?? bh;
        var o = new byte[W * H * 4];
        // Rows run in parallel; each writes only its own bytes of o.
        Parallel.For(0, H, y =>
        {
            // Samples at pixel centers. With skin 256 and ink 512 wide, x=1 gives
            // fx=1.5*0.5-0.5=0.25, blending source pixels 0 and 1 with weight 0.25.
            double fy = Math.Max(0, (y + .5) * bh / H - .5);
            int y0 = Math.Min((int)fy, bh - 1), y1 = Math.Min(y0 + 1, bh - 1);
            double wy = fy - y0;
            for (int x = 0; x < W; x++)
            {
                double fx = Math.Max(0, (x + .5) * bw / W - .5);
                int x0 = Math.Min((int)fx, bw - 1), x1 = Math.Min(x0 + 1, bw - 1);
                double wx = fx - x0;
                int i = (y * W + x) * 4;
                byte a = tinta?.Px[i + 3] ?? 0; // pintura só cobre onde há alfa; sem tinta, a pele passa intacta
                for (int c = 0; c < 3; c++)
                {
                    double v = (pele.Px[(y0 * bw + x0) * 4 + c] * (1 - wx) + pele.Px[(y0 * bw + x1) * 4 + c] * wx) * (1 - wy)
                             + (pele.Px[(y1 * bw + x0) * 4 + c] * (1 - wx) + pele.Px[(y1 * bw + x1) * 4 + c] * wx) * wy;
                    if (mult != null) v = Math.Min(255, v * mult[c]); // multiplicador de tom por canal
                    // With alpha 255 and ink 128 the factor is 128/255, roughly halving the
                    // channel; alpha 0 leaves it untouched.
                    if (a > 0) v *= (255 - a + a * tinta!.Px[i + c] / 255.0) / 255; // multiplica pela tinta conforme o alfa
                    // i+2-c writes the RGB result back as BGR for Bgra32.
                    o[i + 2 - c] = (byte)Math.Clamp(v + .5, 0, 255);
                }
                o[i + 3] = 255;
            }
        });
        var bmp = BitmapSource.Create(W, H, 96, 96, PixelFormats.Bgra32, null, o, W * 4);
        bmp.Freeze();
        return bmp;
    }
}
