using System.Text;
using SkiaSharp;

namespace FMFaces;

/// <summary>WebP textures, decoded through SkiaSharp.</summary>
public static class Webp
{
    /// <summary>A decoded image: 4 bytes a pixel, RGBA.</summary>
    public sealed record Pixels(int Largura, int Altura, byte[] Dados);

    /// <summary>True for WebP data, told by its RIFF/WEBP header.</summary>
    public static bool Eh(byte[] dados) => dados.Length >= 12
        && Encoding.ASCII.GetString(dados, 0, 4) == "RIFF" && Encoding.ASCII.GetString(dados, 8, 4) == "WEBP";

    /// <summary>
    /// Decodes to RGBA, rows top-down or bottom-up and alpha premultiplied or straight as asked;
    /// null for data that does not decode.
    /// </summary>
    public static Pixels? Decodificar(byte[] dados, bool deCimaParaBaixo, bool alfaPremultiplicado)
    {
        var limites = SKBitmap.DecodeBounds(dados);
        if (limites.Width <= 0 || limites.Height <= 0) return null;
        var info = new SKImageInfo(limites.Width, limites.Height, SKColorType.Rgba8888,
            alfaPremultiplicado ? SKAlphaType.Premul : SKAlphaType.Unpremul);
        using var bmp = SKBitmap.Decode(dados, info);
        if (bmp is null) return null;
        byte[] px = bmp.Bytes;
        if (deCimaParaBaixo) return new(info.Width, info.Height, px);
        // linhas de baixo para cima
        int linha = info.Width * 4;
        var inv = new byte[px.Length];
        for (int y = 0; y < info.Height; y++) Buffer.BlockCopy(px, y * linha, inv, (info.Height - 1 - y) * linha, linha);
        return new(info.Width, info.Height, inv);
    }
}
