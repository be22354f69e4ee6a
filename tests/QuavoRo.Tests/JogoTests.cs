/*
 * xUnit tests for Jogo and Jogadores against a game folder built by Ambiente. They cover plugin
 * install and removal of the old HH2 folder, the behaviour without a game folder, how installed
 * faces are listed and removed, temporary file cleanup, reloading player names from CSV, and
 * accent stripping. The tests change the shared Config.Atual.
 */
using QuavoRo;
using QuavoRo.Servicos;
using Xunit;

namespace QuavoRo.Tests;

public class JogoTests
{
    [Fact]
    public void PluginInstaladoTemAVersaoDoAppEHh2AntigoSai()
    {
        string fm = Ambiente.Jogo();
        // A freshly built game folder has no plugin version.
        Assert.Null(Jogo.VersaoObretix);
        Jogo.InstalarObretix();
        Assert.NotNull(Jogo.VersaoObretixDoApp());
        // After installing, the reported version equals the one shipped with the app.
        Assert.Equal(Jogo.VersaoObretixDoApp(), Jogo.VersaoObretix);

        string hh2 = Path.Combine(fm, "BepInEx", "plugins", "HH2");
        Directory.CreateDirectory(hh2);
        File.WriteAllText(Path.Combine(hh2, "HH2.dll"), "x");
        // A plugins/HH2 folder holding HH2.dll is reported as the old install.
        Assert.Equal(hh2, Jogo.PastaHh2Antiga);
        Jogo.RemoverHh2Antigo();
        Assert.False(Directory.Exists(hh2));
        Assert.Null(Jogo.PastaHh2Antiga);
    }

    [Fact]
    public void SemPastaDoFmNadaEstaInstalado()
    {
        // A configured folder that does not exist gives a null PastaFm and empty results rather
        // than an exception.
        Config.Atual.PastaFm = Path.Combine(Ambiente.Raiz, "nao-existe");
        Assert.Null(Jogo.PastaFm);
        Assert.False(Jogo.BepInExInstalado);
        Assert.Null(Jogo.PastaFaces);
        Assert.Empty(Jogo.Faces());
    }

    [Fact]
    public void FacesInstaladasLidasDasPastas()
    {
        Ambiente.Jogo();
        string faces = Jogo.PastaFaces!;
        string inteira = Ambiente.PacoteCompleto(Path.Combine(faces, "12", "face.tface"), "Ana Lima", 12);
        Directory.CreateDirectory(Path.Combine(faces, "13"));
        // Face 14 has an eyes part whose texture falta.png is not inside the package.
        Ambiente.Pacote(Path.Combine(faces, "14", "face.tface"), ["name=Sem Olhos", "part=head|head|eyes.bin|", "part=eyes|eyes|eyes.bin|falta.png"], "eyes.bin");
        Directory.CreateDirectory(Path.Combine(faces, "15"));
        File.WriteAllText(Path.Combine(faces, "15", "face.tface"), "não é zip");
        Directory.CreateDirectory(Path.Combine(faces, "0"));
        Directory.CreateDirectory(Path.Combine(faces, "abc"));

        var lista = Jogo.Faces();
        // Only folders with positive numeric names count, so "0" and "abc" are skipped, while the
        // empty 13 and the broken 15 are still listed in id order.
        Assert.Equal([12L, 13, 14, 15], lista.Select(f => f.Id));
        var ana = lista[0];
        Assert.Equal(("Ana Lima", true, true, true, null), (ana.Nome, ana.Face, ana.Cabelo, ana.Tinta, ana.Erro));
        Assert.Equal(new FileInfo(inteira).Length, ana.Bytes);
        Assert.Equal(File.GetLastWriteTime(inteira), ana.Data);
        // A folder without face.tface lists with an empty name and the missing file name as Erro.
        Assert.Equal(("", false, "face.tface"), (lista[1].Nome, lista[1].Face, lista[1].Erro));
        // The missing texture becomes Erro, and Cabelo and Tinta are false.
        Assert.Equal(("Sem Olhos", false, false, "falta.png"), (lista[2].Nome, lista[2].Cabelo, lista[2].Tinta, lista[2].Erro));
        // A face.tface that is not a zip still lists, with some error.
        Assert.NotNull(lista[3].Erro);

        // Removal deletes the face's whole folder.
        Jogo.Remover(ana);
        Assert.False(Directory.Exists(ana.Pasta));
        Assert.DoesNotContain(Jogo.Faces(), f => f.Id == 12);
    }

    [Fact]
    public void TemporariosApagados()
    {
        // Parameter files named ffc_*.json in the temp folder are also deleted by cleanup.
        string param = Path.Combine(Path.GetTempPath(), $"ffc_{Guid.NewGuid():N}.json");
        File.WriteAllText(param, "{}");
        string previa = Path.Combine(LogApp.Pasta, "previa");
        Directory.CreateDirectory(previa);
        File.WriteAllText(Path.Combine(previa, "p.zip"), "x");
        Jogo.LimparTemporarios();
        Assert.False(File.Exists(param));
        Assert.False(Directory.Exists(previa));
    }

    [Fact]
    public void NomesDosJogadoresDoCsv()
    {
        Ambiente.Jogo();
        Jogadores.Recarregar();
        Assert.Null(Jogadores.Nome(7));
        string csv = Path.Combine(Path.GetDirectoryName(Jogo.PastaFaces)!, "jogadores.csv");
        Directory.CreateDirectory(Path.GetDirectoryName(csv)!);
        // The malformed line "lixo" is skipped without failing the read.
        File.WriteAllText(csv, "7;José Müller\nlixo\n9;Outro\n");
        Assert.Null(Jogadores.Nome(7));   // a lista lida fica guardada
        Jogadores.Recarregar();
        Assert.Equal("José Müller", Jogadores.Nome(7));
        // An id with no line gives null.
        Assert.Null(Jogadores.Nome(8));
        File.WriteAllText(csv, "7;Novo Nome\n");
        Jogadores.Recarregar();
        Assert.Equal("Novo Nome", Jogadores.Nome(7));
    }

    [Fact]
    public void SemAcentoTiraAcentosEMaiusculas() =>
        Assert.Equal("jose muller acao", Jogadores.SemAcento("José MÜLLER Ação"));
}
