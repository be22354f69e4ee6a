using System.Windows;

namespace QuavoRo.Views;

/// <summary>Janela sem borda maximizada dentro da área de trabalho.</summary>
public static class JanelaMaximizada
{
    /// <summary>
    /// Keeps a maximised borderless window inside the work area: its height stops at the
    /// maximised height of the screen, so the taskbar stays visible, and a border as wide as the
    /// frame that Windows pushes off the screen keeps the content on it.
    /// </summary>
    public static void Corrigir(Window janela)
    {
        janela.MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
        janela.StateChanged += (_, _) => janela.BorderThickness = janela.WindowState == WindowState.Maximized
            ? new Thickness(SystemParameters.WindowResizeBorderThickness.Left + SystemParameters.FixedFrameVerticalBorderWidth)
            : new Thickness(0);
    }
}
