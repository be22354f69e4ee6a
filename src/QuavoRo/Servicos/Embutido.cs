using System.IO;
using System.IO.Compression;

namespace QuavoRo.Servicos;

/// <summary>O motor que viaja dentro do programa (motor.zip), extraído na primeira execução de cada versão.</summary>
public static class Embutido
{
    /// <summary>The folder of the extracted engine, null until it is ready.</summary>
    public static string? PastaPronta { get; private set; }

    /// <summary>
    /// Extracts motor.zip to the version's folder unless ponte.py is already there, reporting 0..1
    /// by entries; without the resource it only reports 1.
    /// </summary>
    public static async Task PrepararAsync(IProgress<double> progresso)
    {
        using var recurso = typeof(Embutido).Assembly.GetManifestResourceStream("motor.zip");
        if (recurso is null) { progresso.Report(1); return; }
        string pasta = Path.Combine(LogApp.Pasta, "motor", LogApp.Versao);
        if (File.Exists(Path.Combine(pasta, "ponte.py"))) progresso.Report(1);
        else await Task.Run(() =>
        {
            using var zip = new ZipArchive(recurso);
            for (int i = 0; i < zip.Entries.Count; i++)
            {
                var e = zip.Entries[i];
                string destino = Path.Combine(pasta, e.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
                // entradas de pasta terminam em '/' e não têm conteúdo
                if (e.Name.Length > 0) e.ExtractToFile(destino, true);
                progresso.Report((i + 1.0) / zip.Entries.Count);
            }
        });
        PastaPronta = pasta;
        Motor.Esquecer();
    }
}
