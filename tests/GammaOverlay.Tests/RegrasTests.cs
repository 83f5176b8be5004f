using System.Reflection;
using GammaOverlayNative;

namespace GammaOverlay.Tests;

// Regras pequenas em que o aviso de versao e os textos do painel se apoiam.
public class RegrasTests
{
    static bool EhMaisNova(string nova, string atual) => (bool)typeof(OverlayForm)
        .GetMethod("EhMaisNova", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { nova, atual });

    [Theory]
    [InlineData("1.2.10", "1.2.9", true)]     // numero, nao texto
    [InlineData("1.2", "1.2.0", false)]       // parte ausente = 0
    [InlineData("v2.0.0", "1.9.9", true)]
    [InlineData("1.0.0", "1.0.1", false)]
    [InlineData("", "1.0.0", false)]
    public void EhMaisNova_compara_parte_a_parte(string nova, string atual, bool esperado)
    {
        Assert.Equal(esperado, EhMaisNova(nova, atual));
    }

    [Fact]
    public void Tf_troca_cada_nome_pela_propriedade_e_deixa_o_resto()
    {
        // chave ausente no i18n.json: T devolve a propria chave, e Tf troca nela
        Assert.Equal("5 dias, faltam {x}", I18n.Tf("{n} dias, faltam {x}", new { n = 5 }));
    }
}
