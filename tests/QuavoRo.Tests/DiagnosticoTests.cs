/*
 * Checks the diagnostics helper in two ways. The log it reads for a report starts with the
 * program's header and keeps only the tails of the current and .old logs. Sending a report to the
 * repository's Python log server returns an id under which the server stored both the note and the
 * log.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using QuavoRo.Servicos;
using SybeTor.Diagnostico;
using Xunit;

namespace QuavoRo.Tests;

public class DiagnosticoTests
{
    /// <summary>Diagnostico configured as App does, over a log in its own folder.</summary>
    private static string Configurar()
    {
        // Each call gets a fresh folder, so no .old file from another test lies beside the log.
        string log = Path.Combine(Ambiente.Pasta("log"), "log.txt");
        Diagnostico.Configurar("FM Obretix Faces Converter", LogApp.Versao, log);
        return log;
    }

    [Fact]
    public void LerLogJuntaCabecalhoOldEFimDoAtual()
    {
        string log = Configurar();
        string texto = Diagnostico.LerLog();
        Assert.StartsWith($"FM Obretix Faces Converter {LogApp.Versao}", texto);
        Assert.EndsWith("(empty log)", texto);

        // The old log is over 800,000 characters, so only its end survives: the start marker is
        // dropped, and the end marker still comes before the current log.
        File.WriteAllText(log + ".old", "ANTIGO" + new string('o', 800_000) + "FIM-OLD");
        File.WriteAllText(log, "atual curto");
        texto = Diagnostico.LerLog();
        Assert.DoesNotContain("ANTIGO", texto);
        Assert.True(texto.IndexOf("FIM-OLD") < texto.IndexOf("atual curto"));
        Assert.EndsWith("atual curto", texto);

        // A current log of 1,600,009 characters crowds out the old log entirely; its last
        // 1,500,000 characters (1,499,997 'a' plus FIM) are kept, and INICIO is cut off.
        File.WriteAllText(log, "INICIO" + new string('a', 1_600_000) + "FIM");
        texto = Diagnostico.LerLog();
        Assert.DoesNotContain("FIM-OLD", texto);
        Assert.DoesNotContain("INICIO", texto);
        Assert.EndsWith(new string('a', 1_499_997) + "FIM", texto);
    }

    [Fact]
    public async Task EnviarAoServidorDeLogsDevolveOId()
    {
        Configurar();
        string pasta = Ambiente.Pasta("servidor");
        int porta = Ambiente.PortaLivre();
        var psi = new ProcessStartInfo(Ambiente.Python) { WorkingDirectory = pasta };
        psi.ArgumentList.Add(Path.Combine(Ambiente.Repositorio(), "stubs", "servidor-log", "servidor.py"));
        psi.ArgumentList.Add(porta.ToString());
        using var servidor = Process.Start(psi)!;
        try
        {
            // espera o servidor aceitar conexões
            for (int i = 0; i < 100; i++)
            {
                // Up to 100 tries, 100 ms apart (about ten seconds), for the new server to accept
                // a connection.
                try { using var c = new TcpClient("127.0.0.1", porta); break; }
                catch (SocketException) { await Task.Delay(100); }
            }
            // The server writes each report to logs/<id>.json in its working folder.
            Environment.SetEnvironmentVariable("SYBETOR_LOG_URL", $"http://127.0.0.1:{porta}/logs");
            string id = await Diagnostico.EnviarAsync("linha do log", "minha nota");
            Assert.NotEmpty(id);
            using var guardado = JsonDocument.Parse(File.ReadAllText(Path.Combine(pasta, "logs", id + ".json")));
            Assert.Equal("minha nota", guardado.RootElement.GetProperty("nota").GetString());
            Assert.Equal("linha do log", guardado.RootElement.GetProperty("log").GetString());

            // Nothing listens on a second free port, so the upload fails with
            // HttpRequestException.
            Environment.SetEnvironmentVariable("SYBETOR_LOG_URL", $"http://127.0.0.1:{Ambiente.PortaLivre()}/logs");
            await Assert.ThrowsAsync<HttpRequestException>(() => Diagnostico.EnviarAsync("x", ""));
        }
        finally
        {
            // Kill(true) ends the whole process tree.
            Environment.SetEnvironmentVariable("SYBETOR_LOG_URL", null);
            servidor.Kill(true);
        }
    }
}
