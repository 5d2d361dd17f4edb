/*
 * Tests Auxiliares against the in-process TDS stub, which is started once on a free port over a
 * new temporary SQLite file, so all SQL tests share one connection string and thus one database.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Beltaro.Erp.Auxiliares.Stubs;
using Xunit;

namespace Beltaro.Erp.Auxiliares.Tests;

public class AuxiliaresTestes
{
    static readonly string Conexao = $"Server=127.0.0.1,{SqlServer.Iniciar(0, Path.GetTempFileName())};User Id=sa;Password=x";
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
    public async Task ExecutarScriptAsyncCsvEscreveOResultado()
    {
        // The random subfolder does not exist yet, so the call must create it.
        var csv = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "pessoas.csv");
        Assert.True(await auxiliares.ExecutarScriptAsync(Conexao,
            "CREATE TABLE pessoas (id INTEGER, nome TEXT); INSERT INTO pessoas VALUES (1, 'a;\"b'), (2, NULL);"));
        Assert.True(await auxiliares.ExecutarScriptAsyncCsv(Conexao, "SELECT id, nome FROM pessoas ORDER BY id", csv));
        // Fields are split on ';', a value holding ';' or a quote is wrapped in quotes with the
        // quote doubled, and NULL gives an empty field.
        Assert.Equal(new[] { "id;nome", "1;\"a;\"\"b\"", "2;" }, File.ReadAllLines(csv));
    }

    [Fact]
    public void ExecutarScriptDevolveFalsoParaScriptInvalido()
    {
        Assert.False(auxiliares.ExecutarScript(Conexao, "SELEC nada"));
    }

    [Fact]
    public void ExecutarScriptCsvTerminaAntesDeDevolver()
    {
        var csv = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
        Assert.True(auxiliares.ExecutarScriptCsv(Conexao, "SELECT 1 AS a, 'é' AS b", csv));
        // The file is read right after the call, so it must already be complete.
        Assert.Equal(new[] { "a;b", "1;é" }, File.ReadAllLines(csv));
    }
}
