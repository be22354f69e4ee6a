using System.Windows;
using System.Windows.Controls;

namespace SybeTor.Diagnostico;

/// <summary>Botão que abre a janela de log do programa em execução.</summary>
public partial class BotaoLog : UserControl
{
    public BotaoLog() => InitializeComponent();

    private void Botao_Click(object sender, RoutedEventArgs e)
    {
        // Owner makes the dialog modal to the window hosting this button and lets CenterOwner
        // place it over that window.
        var janela = new JanelaLog { Owner = Window.GetWindow(this) };
        janela.ShowDialog();
    }
}
