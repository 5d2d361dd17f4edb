using Xunit;

namespace Beltaro.Erp.Auxiliares.Tests;

public class AuxiliaresTestes
{
    readonly Auxiliares auxiliares = new Auxiliares();

    [Fact]
    public void TestaDllSaudaQuemChama()
    {
        Assert.StartsWith("Olá, Maria!", auxiliares.TestaDll("Maria"));
    }

    [Fact]
    public void DescompactaDevolveOTextoDeEncodeToZIP()
    {
        Assert.Equal("ação\nfim", auxiliares.Descompacta(auxiliares.EncodeToZIP("ação\nfim")));
    }

    [Fact]
    public void DescompactaLeGzipDeOutroPrograma()
    {
        Assert.Equal("olá", auxiliares.Descompacta("H4sIAAAAAAAAA8vPObwQAP4dykIEAAAA"));
    }
}
