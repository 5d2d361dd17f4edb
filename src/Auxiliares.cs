/*
 * Exposes to COM callers a test greeting, GZip-plus-Base64 packing and unpacking of strings, and
 * execution of SQL Server scripts. Each script method opens its own connection from the given
 * connection string. The synchronous variants block on the async ones so COM clients get a plain
 * bool. The CSV variant streams the first result set to a semicolon-separated file, escaping each
 * field through CampoCsv. Errors in the script methods are written to the console and reported as
 * false, not thrown.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Threading.Tasks;

namespace Beltaro.Erp.Auxiliares;

/// <summary>
/// AutoDual gives COM clients a dual interface for both early and late binding, and the ProgId is
/// the name they use to create the object.
/// </summary>
[ClassInterface(ClassInterfaceType.AutoDual)]
[ProgId("Beltaro.Erp.Auxiliares")]
[ComVisible(true)]
public class Auxiliares
{
    public string TestaDll(string nome)
    {
        return $"Olá, {nome}! Esta é uma mensagem de teste indicando sucesso no registro da dll";
    }

    /// <summary>
    /// Turns the string into UTF-8 bytes, gzips them and returns the result as Base64; Descompacta
    /// reverses these steps.
    /// </summary>
    public string EncodeToZIP(string toEncode)
    {
        var buffer = System.Text.Encoding.UTF8.GetBytes(toEncode);

        using var ms = new MemoryStream();
        // The inner block disposes the GZipStream before ToArray so the gzip trailer gets written,
        // and leaveOpen true keeps ms usable afterwards.
        using (var zip = new GZipStream(ms, CompressionMode.Compress, true))
        {
            zip.Write(buffer, 0, buffer.Length);
        }

        return Convert.ToBase64String(ms.ToArray());
    }

    public string Descompacta(string binario)
    {
        // StreamReader decodes as UTF-8 by default, matching EncodeToZIP; invalid Base64 or gzip
        // data throws to the caller, since nothing here catches it.
        using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(binario)))
        using (GZipStream zip = new GZipStream(ms, CompressionMode.Decompress))
        using (StreamReader sr = new StreamReader(zip))
        {
            return sr.ReadToEnd();
        }
    }

    public bool ExecutarScript(string connectionString, string script)
    {
        using var connection = new SqlConnection(connectionString);
        using var command = new SqlCommand(script, connection);
        try
        {
            // Result blocks until the async call finishes, and that call already turns its own
            // errors into false.
            return ExecutarScriptAsync(connectionString, script).Result;
        }
        catch (Exception e)
        {
            Console.WriteLine("Erro ao executar script: " + e.Message);
            return false;
        }
    }
    public bool ExecutarScriptCsv(string connectionString, string script, string csvFilePath)
    {
        using var connection = new SqlConnection(connectionString);
        using var command = new SqlCommand(script, connection);
        try
        {
            return ExecutarScriptAsyncCsv(connectionString, script, csvFilePath).Result;
        }
        catch (Exception e)
        {
            Console.WriteLine("Erro ao executar script: " + e.Message);
            return false;
        }
    }

    public async Task<bool> ExecutarScriptAsync(string connectionString, string script)
    {
        using var connection = new SqlConnection(connectionString);
        using var command = new SqlCommand(script, connection);
        try
        {
            await connection.OpenAsync();
            await command.ExecuteNonQueryAsync();
            return true;
        }
        catch (Exception e)
        {
            Console.WriteLine("Erro ao executar script: " + e.Message);
            return false;
        }
    }

    public async Task<bool> ExecutarScriptAsyncCsv(string connectionString, string script, string csvFilePath)
    {
        using var connection = new SqlConnection(connectionString);
        using var command = new SqlCommand(script, connection);
        try
        {
            await connection.OpenAsync();

            // For a bare file name GetDirectoryName returns an empty string, so no directory is
            // created and the file lands in the current directory.
            var csvDirectory = Path.GetDirectoryName(csvFilePath);
            if (!string.IsNullOrEmpty(csvDirectory) && !Directory.Exists(csvDirectory))
            {
                Directory.CreateDirectory(csvDirectory);
            }

            using var reader = await command.ExecuteReaderAsync();
            // An existing file at this path is overwritten.
            using var writer = new StreamWriter(csvFilePath);

            // Escreve o cabeçalho do CSV
            for (int i = 0; i < reader.FieldCount; i++)
            {
                writer.Write(CampoCsv(reader.GetName(i)));
                if (i < reader.FieldCount - 1)
                {
                    writer.Write(";");
                }
            }
            writer.WriteLine();

            // Escreve os dados do CSV separados por ponto e vírgula
            while (await reader.ReadAsync())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // A NULL column arrives as DBNull, whose ToString is empty, so it becomes an
                    // empty field.
                    var value = reader[i].ToString();
                    writer.Write(CampoCsv(value));
                    if (i < reader.FieldCount - 1)
                    {
                        writer.Write(";");
                    }
                }
                writer.WriteLine();
            }

            return true;
        }
        catch (Exception e)
        {
            Console.WriteLine("Erro ao executar script ou exportar para CSV: " + e.Message);
            return false;
        }
    }

    // Entre aspas (dobradas por dentro) quando o campo tem ';', aspas ou quebra de linha
    static string CampoCsv(string valor)
    {
        // For example, a;b"c becomes "a;b""c", while abc is returned unchanged.
        return valor.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0 ? valor : '"' + valor.Replace("\"", "\"\"") + '"';
    }
}
