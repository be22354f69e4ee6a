using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using SybeTor.Localizacao;

namespace SybeTor.Diagnostico;

/// <summary>Janela de log padronizada. O log enviado e o visualizado são o mesmo
/// texto — o do arquivo de log inteiro (mais o .old, se o atual tiver pouco
/// histórico).</summary>
public partial class JanelaLog : Window
{
    public JanelaLog()
    {
        InitializeComponent();
        TextoCaminho.Text = Diagnostico.CaminhoLog;
        // The text is read once when the window opens; the upload sends this same displayed text,
        // not a fresh read.
        TextoLog.Text = Diagnostico.LerLog();
        // Scrolling waits for Loaded because before layout the box has no extent to scroll.
        Loaded += (_, _) => TextoLog.ScrollToEnd();
    }

    private void Copiar_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(TextoLog.Text);
            BotaoCopiar.Content = Loc.T("log.copiado");
        }
        // clipboard ocupado por outro programa: o botão volta ao texto normal
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            // Resetting the label means a stale "copied" from an earlier click is not left showing
            // after a failed copy.
            BotaoCopiar.Content = Loc.T("log.copiar");
        }
    }

    private void AbrirPasta_Click(object sender, RoutedEventArgs e)
    {
        var pasta = Path.GetDirectoryName(Diagnostico.CaminhoLog);
        if (string.IsNullOrEmpty(pasta) || !Directory.Exists(pasta))
            return;
        try
        {
            // The folder is quoted so a path with spaces reaches Explorer as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{pasta}\"")
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // Explorer indisponível — o caminho segue visível na janela
        }
    }

    /// <summary>
    /// async void is the event-handler form; every failure the upload raises must be caught here,
    /// since nothing awaits this method.
    /// </summary>
    private async void Enviar_Click(object sender, RoutedEventArgs e)
    {
        // Disabled during the request so a second click cannot send the log twice; it stays
        // disabled after success.
        BotaoEnviar.IsEnabled = false;
        TextoExplicacao.Text = Loc.T("log.enviando");
        try
        {
            var id = await Diagnostico.EnviarAsync(TextoLog.Text, TextoNota.Text.Trim());
            // sucesso: mostra o id do envio, em destaque
            TextoExplicacao.Text = Loc.T("log.enviado", id);
            // FindResource throws if "AppAccent" is not found in the resource chain, and that
            // exception is not among those caught below.
            TextoExplicacao.Foreground = (System.Windows.Media.Brush)FindResource("AppAccent");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or InvalidOperationException or JsonException)
        {
            TextoExplicacao.Text = Loc.T("log.erroEnvio", ex.Message);
            BotaoEnviar.IsEnabled = true;   // falhou: pode tentar de novo
        }
    }
}
