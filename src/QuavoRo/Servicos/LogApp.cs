/*
 * Appends timestamped lines to a log file under local application data. Iniciar creates the folder
 * and rotates a log larger than 2,000,000 bytes to log.txt.old, replacing any earlier one.
 * Registrar serializes writes through a lock and drops any write that fails.
 */
using System.IO;

namespace QuavoRo.Servicos;

/// <summary>Debug log at %LocalAppData%\FM Obretix Faces Converter\log.txt.</summary>
public static class LogApp
{
    public static string Pasta { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FM Obretix Faces Converter");
    public static string CaminhoArquivo { get; } = Path.Combine(Pasta, "log.txt");

    private static readonly object Trava = new();

    public static void Iniciar()
    {
        Directory.CreateDirectory(Pasta);
        // Rotation happens only here, so the log can grow past the limit until the next call to
        // Iniciar.
        try { if (File.Exists(CaminhoArquivo) && new FileInfo(CaminhoArquivo).Length > 2_000_000) File.Move(CaminhoArquivo, CaminhoArquivo + ".old", true); }
        catch { }
    }

    public static void Registrar(string texto)
    {
        lock (Trava)
        {
            try { File.AppendAllText(CaminhoArquivo, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {texto}{Environment.NewLine}"); }
            catch { }
        }
    }

    public static string Versao
    {
        // When the assembly version is null, the text falls back to 1.0.0.
        get { var v = typeof(LogApp).Assembly.GetName().Version; return v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}"; }
    }
}
