/*
 * Shows themed modal message boxes built entirely in code instead of the system dialogs. Aviso
 * shows a single confirm button, and Confirmar adds a second button whose label defaults to the
 * localized cancel text. Both go through Mostrar, which builds a borderless, transparent window
 * and blocks in ShowDialog. It returns true only when the primary button was clicked. Closing it
 * any other way, including through the second button or Esc, returns false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using SybeTor.Localizacao;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;

namespace QuavoRo.Views;

/// <summary>
/// Caixinha fiel ao visual do app, no lugar dos dialogos brancos do Windows.
/// Botao Sim destacado e padrao; Esc para o Nao.
/// </summary>
public static class Caixa
{
    /// <summary>Aviso de um botao so.</summary>
    public static void Aviso(Window dono, string titulo, string texto)
        => Mostrar(dono, titulo, texto, Loc.T("comum.ok"), null);

    /// <summary>Pergunta com Sim/Nao local no idioma do app. true = Sim.</summary>
    public static bool Confirmar(Window dono, string titulo, string texto,
        string sim, string? nao = null)
        => Mostrar(dono, titulo, texto, sim, nao ?? Loc.T("comum.cancelar"));

    static bool Mostrar(Window dono, string titulo, string texto, string sim, string? nao)
    {
        Application app = Application.Current;
        var caixa = new Window
        {
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = dono is not null
                ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Background = Brushes.Transparent, AllowsTransparency = true,
            ShowInTaskbar = false,
            FontFamily = (FontFamily)app.FindResource("FonteTexto"),
            Foreground = (Brush)app.FindResource("AppTextPrimary"),
        };
        // WPF throws if Owner is set to a window that has not been shown yet, so the owner is
        // attached only once it has loaded.
        if (dono is not null && dono.IsLoaded) caixa.Owner = dono;

        // Captured by the primary button's handler, which is the only place that sets it to true.
        bool resultado = false;
        var miolo = new StackPanel { Margin = new Thickness(24, 22, 24, 20), MaxWidth = 520 };
        miolo.Children.Add(new TextBlock
        {
            Text = titulo.ToUpperInvariant(),
            Style = (Style)app.FindResource("TextoTitulo"), FontSize = 18,
            TextWrapping = TextWrapping.Wrap,
        });
        miolo.Children.Add(new TextBlock
        {
            Text = texto, Style = (Style)app.FindResource("TextoApoio"),
            FontSize = 13, Margin = new Thickness(0, 10, 0, 18),
        });
        var barra = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };
        // The second button exists only for confirmations. Its IsCancel maps Esc to it, and it
        // closes without touching the result.
        if (nao is not null)
        {
            var b = new Button
            {
                Content = nao, Style = (Style)app.FindResource("BtnSecondary"),
                Height = 36, Margin = new Thickness(0, 0, 10, 0), IsCancel = true,
            };
            b.Click += (_, _) => caixa.Close();
            barra.Children.Add(b);
        }
        // IsDefault lets Enter trigger the primary button.
        var botaoSim = new Button
        {
            Content = sim, Style = (Style)app.FindResource("BtnPrimary"),
            Height = 36, IsDefault = true, MinWidth = 90,
        };
        botaoSim.Click += (_, _) => { resultado = true; caixa.Close(); };
        barra.Children.Add(botaoSim);
        miolo.Children.Add(barra);

        caixa.Content = new Border
        {
            Background = (Brush)app.FindResource("AppSurface"),
            BorderBrush = (Brush)app.FindResource("AppAccent"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Child = miolo,
            Margin = new Thickness(12),   // folga para a sombra nao cortar na janela
            Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 0, Opacity = 0.7 },
        };
        // The box can be dragged from any point. The pressed check and the empty catch keep a
        // failed drag from throwing out of the handler.
        caixa.MouseLeftButtonDown += (_, e) =>
        { if (e.ButtonState == MouseButtonState.Pressed) try { caixa.DragMove(); } catch { } };
        // Blocks until the box closes, after which resultado holds the answer.
        caixa.ShowDialog();
        return resultado;
    }
}
