using SybeTor.Localizacao;
using Xunit;

namespace QuavoRo.Tests;

// As tabelas só carregam sob o WPF: sem elas Loc.T usa a própria chave como texto.
public class LocTests
{
    [Fact]
    public void TNEscolheSingularOuPluralComONumeroPrimeiro()
    {
        Assert.Equal("1 de 9.one", Loc.TN("{0} de {1}", 1, 9));
        Assert.Equal("0 de 9.other", Loc.TN("{0} de {1}", 0, 9));
        Assert.Equal("5 de 9.other", Loc.TN("{0} de {1}", 5, 9));
    }

    [Fact]
    public void TFormataEMalFormadoVoltaSemFormatar()
    {
        Assert.Equal("3,5 x 1,234", Loc.T("{0},{1:0} x {2:N0}", 3, 5, 1234));
        Assert.Equal("{0 x", Loc.T("{0 x", 7));
        Assert.Equal("1,234,567", Loc.Numero(1_234_567));
    }
}
