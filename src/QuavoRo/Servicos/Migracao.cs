using System.IO;
using System.Text.Json;

namespace QuavoRo.Servicos;

/// <summary>Brings the previous app's data over on first launch, once.
///
/// Overwrite policy: the current config wins when it already exists. Anything missing gets
/// copied over.</summary>
public static class Migracao
{
    public static void Executar()
    {
        try
        {
            // LocalAppData folder of the app under its previous name.
            string antiga = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FM Face Converter");
            // Copies only when the new LocalAppData folder does not exist yet, so this runs on
            // first launch only; Executar should run before LogApp.Iniciar creates that folder.
            if (Directory.Exists(antiga) && !Directory.Exists(LogApp.Pasta))
                Copiar(antiga, LogApp.Pasta);

            // config.json: only if the new one hasn't been written yet.
            string cfgAntigo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SybeTor Hub", "FM Face Converter", "config.json");
            string cfgNovo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SybeTor Hub", "FM Obretix Faces Converter", "config.json");
            // An existing new config is never overwritten.
            if (File.Exists(cfgAntigo) && !File.Exists(cfgNovo))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cfgNovo)!);
                File.Copy(cfgAntigo, cfgNovo);
            }
        }
        catch (Exception ex) { LogApp.Registrar("migrating old settings: " + ex.Message); }
    }

    // Left out of the copy.
    private static readonly string[] Fora = { "faces", "previa", "retratos", "log.txt", "log.txt.old" };

    private static void Copiar(string de, string para)
    {
        Directory.CreateDirectory(para);
        // Copies overwrite, so within a fresh target the old files win.
        foreach (var f in Directory.GetFiles(de).Where(a => !Fora.Contains(Path.GetFileName(a), StringComparer.OrdinalIgnoreCase)))
            File.Copy(f, Path.Combine(para, Path.GetFileName(f)), true);
        foreach (var d in Directory.GetDirectories(de).Where(a => !Fora.Contains(Path.GetFileName(a), StringComparer.OrdinalIgnoreCase)))
            Copiar(d, Path.Combine(para, Path.GetFileName(d)));
    }
}
