using System;
using System.IO;

namespace SybeTor.Localizacao;

/// <summary>
/// "O que há de novo": o atualizador grava as notas da versão baixada num arquivo
/// ao lado do executável; o programa novo lê, apaga e mostra essas notas na
/// primeira inicialização. Toda falha silenciosa aqui (arquivo ausente, texto
/// vazio, erro de disco) cai em nada — "O que há de novo" nunca pode bloquear
/// a atualização.
///
/// Uso no OnStartup:
///     Novidades.MostrarSePreciso((titulo, notas) =>
///         fmMsg.Show(titulo, notas, fmMsg.Tipo.Info, false));
/// </summary>
public static class Novidades
{
    /// <summary>
    /// Tied to the executable's path, so the next run of the same binary finds the file the updater
    /// left.
    /// </summary>
    static string Arquivo => Environment.ProcessPath + ".novidades";

    /// <summary>Guarda o texto em arquivo ao lado do binário (o processo seguinte lê
    /// e apaga) — texto vazio apaga o arquivo em vez de deixar resíduo.</summary>
    public static void Guardar(string versao, string notas)
    {
        try
        {
            if (Environment.ProcessPath is null) return;   // sem caminho do processo, não há onde gravar
            if (string.IsNullOrWhiteSpace(notas))
            {
                if (File.Exists(Arquivo))
                    File.Delete(Arquivo);
                return;
            }
            // Format is the version, one newline, then the notes; MostrarSePreciso splits on that
            // first newline.
            File.WriteAllText(Arquivo, versao.Trim() + "\n" + notas.Trim());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Sem efeito — o texto simplesmente deixa de aparecer no próximo início:
            // perder um aviso de novidade é preferível a errar um passo da
            // própria atualização.
        }
    }

    /// <summary>Lê e apaga (leitura única) — o programa chama isto no início do
    /// próprio OnStartup; <paramref name="mostrar"/> recebe (título, notas).</summary>
    public static void MostrarSePreciso(Action<string, string> mostrar)
    {
        string versao, notas;
        try
        {
            // No process path means no file name, the same guard Guardar applies before writing.
            if (Environment.ProcessPath is null || !File.Exists(Arquivo)) return;
            var conteudo = File.ReadAllText(Arquivo);
            File.Delete(Arquivo);   // apagar antes de exibir: o aviso não pode voltar a
                                    // aparecer em toda inicialização futura
            var i = conteudo.IndexOf('\n');
            // A file without a newline has no version/notes split and is dropped, already deleted
            // above.
            if (i < 0) return;
            versao = conteudo[..i].Trim();
            notas = conteudo[(i + 1)..].Trim();
        }
        // arquivo em uso ou sem permissão: sem efeito algum, como Guardar()
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }

        // The callback is invoked only when there are notes; the title takes the version as {0} of
        // "novidades.titulo".
        if (notas.Length == 0) return;
        mostrar(Loc.T("novidades.titulo", versao), notas);
    }
}
