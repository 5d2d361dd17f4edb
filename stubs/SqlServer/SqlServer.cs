// Stand-in do SQL Server, para rodar e testar aqui: fala TDS o bastante para o
// System.Data.SqlClient e entrega cada script ao SQLite. Aceita qualquer login.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Beltaro.Erp.Auxiliares.Stubs;

public static class SqlServer
{
    public static Task Main(string[] args)
    {
        Console.WriteLine("Escutando em 127.0.0.1:" + Iniciar(int.Parse(args[0]), args[1]));
        return Task.Delay(-1);
    }

    // Escuta em 127.0.0.1 (porta 0 = uma livre) e devolve a porta.
    public static int Iniciar(int porta, string arquivo)
    {
        var ouvinte = new TcpListener(IPAddress.Loopback, porta);
        ouvinte.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var cliente = await ouvinte.AcceptTcpClientAsync();
                _ = Task.Run(() => Atender(cliente, arquivo));
            }
        });
        return ((IPEndPoint)ouvinte.LocalEndpoint).Port;
    }

    static void Atender(TcpClient cliente, string arquivo)
    {
        using var rede = cliente.GetStream();
        using var banco = new SqliteConnection("Data Source=" + arquivo);
        banco.Open();
        while (true)
        {
            var (tipo, dados) = Ler(rede);
            using var w = new BinaryWriter(new MemoryStream());
            if (tipo == 0x12)
            {
                // PRELOGIN: versão, sem criptografia
                w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
            }
            else if (tipo == 0x10)
            {
                // LOGINACK: TDS 7.4
                w.Write(new byte[] { 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 16, 0, 0, 0 });
                Done(w, 0, 0);
            }
            else if (tipo == 0x01)
            {
                var inicio = BitConverter.ToInt32(dados);
                Executar(banco, Encoding.Unicode.GetString(dados, inicio, dados.Length - inicio), w);
            }
            Enviar(rede, ((MemoryStream)w.BaseStream).ToArray());
        }
    }

    static void Executar(SqliteConnection banco, string script, BinaryWriter w)
    {
        try
        {
            using var leitor = new SqliteCommand(script, banco).ExecuteReader();
            for (var mais = leitor.FieldCount > 0; mais; mais = leitor.NextResult())
            {
                w.Write((byte)0x81);
                w.Write((ushort)leitor.FieldCount);
                for (int i = 0; i < leitor.FieldCount; i++)
                {
                    // NVARCHAR nulável, com collation
                    w.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 });
                    w.Write((byte)leitor.GetName(i).Length);
                    w.Write(Encoding.Unicode.GetBytes(leitor.GetName(i)));
                }
                while (leitor.Read())
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < leitor.FieldCount; i++)
                    {
                        var valor = leitor.IsDBNull(i) ? null : Encoding.Unicode.GetBytes(leitor.GetString(i));
                        w.Write((ushort)(valor?.Length ?? 0xFFFF));
                        w.Write(valor ?? new byte[0]);
                    }
                }
                Done(w, 1, 0);
            }
            Done(w, 0x10, leitor.RecordsAffected);
        }
        catch (SqliteException e)
        {
            var mensagem = Encoding.Unicode.GetBytes(e.Message);
            w.Write((byte)0xAA);
            w.Write((ushort)(14 + mensagem.Length));
            // Every SQLite failure becomes error number 50000 with the same state and class,
            // unlike SQL Server, which sends the number and severity of each specific error.
            w.Write(50000);
            w.Write((ushort)0x1001);
            w.Write((ushort)(mensagem.Length / 2));
            w.Write(mensagem);
            w.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
            Done(w, 2, 0);
        }
    }

    static void Done(BinaryWriter w, ushort estado, long linhas)
    {
        w.Write((byte)0xFD);
        w.Write(estado);
        w.Write((ushort)0);
        w.Write(linhas);
    }

    // Junta os pacotes de uma mensagem, até o último (status 0x01).
    static (byte, byte[]) Ler(Stream rede)
    {
        var dados = new MemoryStream();
        var cabecalho = new byte[8];
        do
        {
            rede.ReadExactly(cabecalho);
            var corpo = new byte[(cabecalho[2] << 8 | cabecalho[3]) - 8];
            rede.ReadExactly(corpo);
            dados.Write(corpo);
        } while ((cabecalho[1] & 1) == 0);
        return (cabecalho[0], dados.ToArray());
    }

    // Responde em pacotes 0x04 de até 4096 bytes.
    static void Enviar(Stream rede, byte[] dados)
    {
        int i = 0;
        do
        {
            int n = Math.Min(4088, dados.Length - i);
            i += n;
            rede.Write(new byte[] { 4, (byte)(i == dados.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0 });
            rede.Write(dados, i - n, n);
        } while (i < dados.Length);
    }
}
