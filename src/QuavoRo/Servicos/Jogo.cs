using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows;

namespace QuavoRo.Servicos;

/// <summary>A pasta do FM: o BepInEx, o plugin ObretixFaces e as faces instaladas nele.</summary>
public static class Jogo
{
    /// <summary>The FM folder from the settings, while it exists; else null.</summary>
    public static string? PastaFm =>
        Config.Atual.PastaFm is { } p && Directory.Exists(p) ? p : null;

    /// <summary>Asks for the FM folder; a chosen folder goes to the settings and is saved.</summary>
    public static void PerguntarPastaFm(Window dono)
    {
        var dialogo = new Microsoft.Win32.OpenFolderDialog();
        if (dialogo.ShowDialog(dono) != true) return;
        Config.Atual.PastaFm = dialogo.FolderName;
        Config.Atual.Salvar();
    }

    /// <summary>True when the FM folder holds BepInEx.</summary>
    public static bool BepInExInstalado => PastaFm is { } p && Directory.Exists(Path.Combine(p, "BepInEx"));

    /// <summary>The plugin's folder under BepInEx, null without the FM folder.</summary>
    internal static string? PastaPlugin =>
        PastaFm is { } p ? Path.Combine(p, "BepInEx", "plugins", "ObretixFaces") : null;

    /// <summary>FileVersion of the installed plugin, null without it.</summary>
    public static string? VersaoObretix => Versao(PastaPlugin is { } p ? Path.Combine(p, "ObretixFaces.dll") : null);

    /// <summary>FileVersion of the plugin that ships beside the program.</summary>
    public static string? VersaoObretixDoApp() => Versao(ObretixDoApp);

    private static string ObretixDoApp => Path.Combine(AppContext.BaseDirectory, "obretix", "ObretixFaces.dll");

    private static string? Versao(string? dll) =>
        dll is not null && File.Exists(dll) ? FileVersionInfo.GetVersionInfo(dll).FileVersion : null;

    /// <summary>Copies the bundled plugin into the plugin folder, overwriting.</summary>
    public static void InstalarObretix()
    {
        string pasta = PastaPlugin ?? throw new DirectoryNotFoundException("FM");
        Directory.CreateDirectory(pasta);
        File.Copy(ObretixDoApp, Path.Combine(pasta, "ObretixFaces.dll"), true);
    }

    /// <summary>The old HH2 plugin's folder, when it is there.</summary>
    public static string? PastaHh2Antiga =>
        PastaFm is { } p && Path.Combine(p, "BepInEx", "plugins", "HH2") is var h && Directory.Exists(h) ? h : null;

    /// <summary>Deletes the old HH2 plugin with its contents.</summary>
    public static void RemoverHh2Antigo()
    {
        if (PastaHh2Antiga is { } h) Directory.Delete(h, true);
    }

    /// <summary>The folder of the installed faces, null without the FM folder.</summary>
    public static string? PastaFaces => PastaPlugin is { } p ? Path.Combine(p, "faces") : null;

    /// <summary>One entry for each face folder, named by its positive id.</summary>
    public static List<FaceInstalada> Faces()
    {
        if (PastaFaces is not { } pasta || !Directory.Exists(pasta)) return [];
        return new DirectoryInfo(pasta).GetDirectories()
            .Where(d => long.TryParse(d.Name, out long id) && id > 0)
            .Select(d => new FaceInstalada(long.Parse(d.Name), d))
            .OrderBy(f => f.Id).ToList();
    }

    /// <summary>True while the game runs.</summary>
    public static bool FmAberto() => Process.GetProcessesByName("fm").Length > 0;

    /// <summary>Deletes an installed face and its thumbnail.</summary>
    public static void Remover(FaceInstalada face)
    {
        if (Directory.Exists(face.Pasta)) Directory.Delete(face.Pasta, true);
        Miniaturas.Esquecer(face.Id);
    }

    /// <summary>Deletes leftover engine parameter files and the converter's previews.</summary>
    public static void LimparTemporarios()
    {
        foreach (var f in Directory.GetFiles(Path.GetTempPath(), "ffc_*.json"))
            try { File.Delete(f); } catch { }
        try { Directory.Delete(Path.Combine(LogApp.Pasta, "previa"), true); } catch { }
    }
}

/// <summary>Uma face instalada: a pasta &lt;id&gt; com o face.tface.</summary>
public sealed class FaceInstalada
{
    public long Id { get; }
    public string Pasta { get; }
    public string Nome { get; } = "";
    public bool Face { get; }
    public bool Cabelo { get; }
    public bool Tinta { get; }
    public long Bytes { get; }
    public DateTime Data { get; }
    /// <summary>Null, or what is wrong with the face.</summary>
    public string? Erro { get; }

    /// <summary>Reads the folder and the info.txt of its face.tface.</summary>
    public FaceInstalada(long id, DirectoryInfo pasta)
    {
        Id = id;
        Pasta = pasta.FullName;
        var arquivos = pasta.GetFiles();
        Bytes = arquivos.Sum(f => f.Length);
        Data = arquivos.Select(f => f.LastWriteTime).DefaultIfEmpty(pasta.LastWriteTime).Max();
        string tface = Path.Combine(Pasta, "face.tface");
        Face = File.Exists(tface);
        if (!Face) { Erro = "face.tface"; return; }
        try
        {
            using var z = ZipFile.OpenRead(tface);
            using var info = (z.GetEntry("info.txt") ?? throw new InvalidDataException("info.txt")).Open();
            foreach (var l in new StreamReader(info, Encoding.UTF8).ReadToEnd().Split('\n').Select(l => l.Trim()))
            {
                // os arquivos que a linha nomeia: malha e textura de uma peça, ou a textura;
                // a textura vazia de uma peça é opcional
                string[] nomes = [];
                if (l.StartsWith("name=")) Nome = l[5..];
                else if (l.StartsWith("part=") && l[5..].Split('|') is { Length: >= 4 } p)
                {
                    Cabelo |= p[1] == "hair";
                    nomes = [p[2], p[3]];
                }
                else if (l.StartsWith("body=")) nomes = [l[5..]];
                else if (l.StartsWith("ink=")) { Tinta = true; nomes = [l[4..]]; }
                Erro ??= nomes.FirstOrDefault(n => n.Length > 0 && z.GetEntry(n) is null);
            }
        }
        catch (InvalidDataException ex) { Erro = ex.Message; }
        catch (IOException ex) { Erro = ex.Message; }
    }
}
