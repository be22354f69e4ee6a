/*
 * Runs the bundled engine end to end through python3: extracting and checking it, converting a
 * pack into an installed face, renaming, reconverting and previewing library faces, and surfacing
 * engine errors as Motor.ErroMotor codes. Ambiente.MotorPronto sets python3 again each time, so a
 * test that clears Config.Atual.Python does not affect the next one.
 */
using System.Text.Json.Nodes;
using QuavoRo;
using QuavoRo.Servicos;
using Xunit;

namespace QuavoRo.Tests;

public class MotorTests
{
    [Fact]
    public async Task InicioExtraiOMotorEVerificaOPython()
    {
        LogApp.Iniciar();
        string extraido = Path.Combine(LogApp.Pasta, "motor");
        // With every extracted version removed, PrepararAsync finds no ponte.py and really unzips
        // instead of only reporting 1.
        if (Directory.Exists(extraido)) Directory.Delete(extraido, true);
        var progresso = new Coletor<double>();
        await Embutido.PrepararAsync(progresso);
        // The last entry reports (i + 1) / Count with i = Count - 1, which is exactly 1.
        Assert.Equal(1, progresso.Valores[^1]);
        Assert.Equal(Path.Combine(Embutido.PastaPronta!, "ponte.py"), Motor.Ponte);
        Assert.True(File.Exists(Motor.Ponte));

        int mudou = 0;
        Action contar = () => mudou++;
        // Estado.Mudou is static, so the handler is removed in finally, keeping later checks out
        // of this count.
        Estado.Mudou += contar;
        try
        {
            Config.Atual.Python = Ambiente.Python;
            await Estado.CarregarAsync();
            Assert.True(Estado.MotorOk);
            // Without python3 the estado command throws; CarregarAsync catches it, sets MotorOk
            // false and still raises Mudou, which makes two raises in all.
            Config.Atual.Python = null;
            await Estado.CarregarAsync();
            Assert.False(Estado.MotorOk);
            Assert.Equal(2, mudou);
        }
        finally { Estado.Mudou -= contar; }
    }

    [Fact]
    public async Task ConverterInstalaAFaceComNomeIdEOpcoes()
    {
        await Ambiente.MotorPronto();
        string origem = Ambiente.Pasta("origem");
        Ambiente.PacoteCompleto(Path.Combine(origem, "a.zip"), "Primeiro", 1);
        Ambiente.PacoteCompleto(Path.Combine(origem, "b.zip"), "Segundo", 2);

        // ler lists the packs in the folder, each with its file, name and id, a.zip before b.zip.
        var lidos = await Motor.RodarAsync("ler", new { arquivo = origem });
        Assert.Equal(["a.zip|Primeiro|1", "b.zip|Segundo|2"], lidos!["rostos"]!.AsArray()
            .Select(r => $"{r!["rosto"]}|{r["nome"]}|{r["id"]}"));

        Ambiente.Jogo();
        // With Corpo off, tone 5 and hair excluded, the installed pack has no body= line and no
        // hair part (Cabelo false), keeps its ink and writes bodytone=5|1,1,1.
        var opcoes = new Opcoes { Corpo = false, Tom = 5 };
        opcoes.Excluir.Add("hair");
        var etapas = new Coletor<Motor.Evento>();
        var saida = await Motor.RodarAsync("converter", new
        {
            pasta = Jogo.PastaFaces, fm = Jogo.PastaFm, id = 55L, nome = "Convertido", arquivo = origem,
            rosto = "b.zip", opcoes = opcoes.ParaMotor(), webp = true, pasta_pes = (string?)null
        }, etapas);

        // Ambiente.Jogo made a fresh FM folder, so this face is the only one; Erro null means
        // every file named in info.txt is in the pack.
        var face = Assert.Single(Jogo.Faces());
        Assert.Equal((55L, "Convertido", null, false), (face.Id, face.Nome, face.Erro, face.Cabelo));
        Assert.Equal(face.Pasta, (string?)saida!["pasta"]);
        Assert.Equal(["face.tface"], Directory.GetFiles(face.Pasta).Select(Path.GetFileName));
        var info = Ambiente.Info(Path.Combine(face.Pasta, "face.tface"));
        Assert.DoesNotContain(info, l => l.StartsWith("body="));
        Assert.Contains("ink=ink.png", info);
        Assert.Contains("bodytone=5|1,1,1", info);
        Assert.NotEmpty(etapas.Valores);
    }

    [Fact]
    public async Task BibliotecaRenomeiaReconverteEGeraPrevias()
    {
        await Ambiente.MotorPronto();
        Ambiente.Jogo();
        string faces = Jogo.PastaFaces!;
        string fonte = Ambiente.PacoteCompleto(Path.Combine(Ambiente.Pasta("origem"), "a.zip"), "Fonte", 1);
        Ambiente.PacoteCompleto(Path.Combine(faces, "20", "face.tface"), "Antigo", 20);
        Ambiente.PacoteCompleto(Path.Combine(faces, "30", "face.tface"), "Outro", 30);

        // renomear-obretix moves folder 20 to 21 and writes id=21 into info.txt; Faces sorts by
        // id, so 21 comes before 30.
        var r = await Motor.RodarAsync("renomear-obretix", new { pasta = Path.Combine(faces, "20"), id = 21L, nome = "Novo" });
        Assert.Equal(Path.Combine(faces, "21"), (string?)r!["pasta"]);
        Assert.Equal([(21L, "Novo"), (30L, "Outro")], Jogo.Faces().Select(f => (f.Id, f.Nome)));
        Assert.Contains("id=21", Ambiente.Info(Path.Combine(faces, "21", "face.tface")));

        var etapas = new Coletor<Motor.Evento>();
        // Item 31 points at a file that does not exist.
        var itens = new object[]
        {
            new { id = 30L, nome = "Bom", arquivo = fonte, rosto = "", opcoes = new Opcoes().ParaMotor() },
            new { id = 31L, nome = "Sumiu", arquivo = fonte + ".apagado", rosto = "", opcoes = new Opcoes().ParaMotor() },
        };
        // A failing item does not stop the batch: 30 is reconverted under its new name, 31 returns
        // in falhas with ORIGEM_INVALIDA, and an item event is reported for both, in order.
        var s = await Motor.RodarAsync("reconverter", new { pasta = faces, fm = Jogo.PastaFm, itens, pasta_pes = (string?)null }, etapas);
        Assert.Equal(30, (long)s!["feitos"]!.AsArray().Single()!["id"]!);
        var falha = s["falhas"]!.AsArray().Single()!;
        Assert.Equal(("Sumiu", "ORIGEM_INVALIDA"), ((string?)falha["nome"], (string?)falha["erro"]));
        Assert.Equal(["Bom", "Sumiu"], etapas.Valores.Where(e => e.Id == "item").Select(e => e.Texto));
        Assert.Contains(Jogo.Faces(), f => f.Id == 30 && f.Nome == "Bom");

        string[] pastas = [Path.Combine(faces, "21"), Path.Combine(faces, "30")];
        // previa-tface answers one entry per folder, in the order given, each naming a pack whose
        // first info.txt line carries name=.
        var p = await Motor.RodarAsync("previa-tface", new { pastas, dir = Ambiente.Pasta("previas") });
        var feitos = p!["feitos"]!.AsArray();
        Assert.Equal(pastas, feitos.Select(f => (string?)f!["pasta"]));
        Assert.All(feitos, f => Assert.Contains("name=", Ambiente.Info((string)f!["arquivo"]!)[0]));
    }

    [Fact]
    public async Task ErrosDoMotorChegamComOCodigo()
    {
        await Ambiente.MotorPronto();
        var semOrigem = await Assert.ThrowsAsync<Motor.ErroMotor>(() =>
            Motor.RodarAsync("ler", new { arquivo = Path.Combine(Ambiente.Raiz, "nada.zip") }));
        Assert.Equal("ORIGEM_INVALIDA", semOrigem.Codigo);

        // With no python3 set, the error carries SEM_PYTHON.
        Config.Atual.Python = null;
        var semPython = await Assert.ThrowsAsync<Motor.ErroMotor>(() => Motor.RodarAsync("ler", new { arquivo = "x" }));
        Assert.Equal("SEM_PYTHON", semPython.Codigo);
    }
}
