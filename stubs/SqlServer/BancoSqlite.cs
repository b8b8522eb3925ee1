// Stand-in for SQL Server's client (System.Data.SqlClient) on machines without SQL Server: the SQL
// is handed to SQLite through Mono.Data.Sqlite. This file opens the SQLite database file, creates
// it from Schema.sql when it does not exist yet, and registers the text collation.
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
    internal static class BancoSqlite
    {
        /// <summary>How long a statement waits for another connection's write lock (ms).</summary>
        private const int EsperaBloqueio = 30000;

        private static readonly object travaCriacao = new object();

        static BancoSqlite()
        {
            SqliteFunction.RegisterFunction(typeof(ComparacaoTexto));
        }

        internal static SqliteConnection Abrir(string caminho, string nomeBanco)
        {
            GarantirArquivo(caminho, nomeBanco);
            // WAL: readers never block the job threads that write. Mono.Data.Sqlite sets the
            // journal mode on every open, so it goes in the connection string.
            var conexao = new SqliteConnection("Data Source=" + caminho + ";Journal Mode=Wal;");
            conexao.Open();
            Executar(conexao, "PRAGMA busy_timeout = " + EsperaBloqueio);
            return conexao;
        }

        internal static void Executar(SqliteConnection conexao, string sql)
        {
            using (var comando = conexao.CreateCommand())
            {
                comando.CommandText = sql;
                comando.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A missing database file is built beside itself from Schema.sql (in the program's
        /// folder, translated like any other SQL) and then moved into place, so that no other
        /// thread or process ever sees a half-made file.
        /// </summary>
        private static void GarantirArquivo(string caminho, string nomeBanco)
        {
            if (File.Exists(caminho))
                return;

            lock (travaCriacao)
            {
                if (File.Exists(caminho))
                    return;

                string arquivoSchema = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql");
                if (!File.Exists(arquivoSchema))
                    throw new FileNotFoundException("Banco de dados " + caminho + " não existe, e não há Schema.sql para criá-lo.", arquivoSchema);

                string provisorio = caminho + "." + Process.GetCurrentProcess().Id + ".novo";
                File.Delete(provisorio);
                try
                {
                    using (var conexao = new SqliteConnection("Data Source=" + provisorio + ";"))
                    {
                        conexao.Open();
                        Executar(conexao, "BEGIN");
                        foreach (var instrucao in TraducaoSql.Separar(File.ReadAllText(arquivoSchema)))
                            Executar(conexao, TraducaoSql.Traduzir(instrucao, nomeBanco, out _));
                        Executar(conexao, "COMMIT");
                    }
                    try
                    {
                        // A WAL left by a deleted database would be replayed into the new one.
                        File.Delete(caminho + "-wal");
                        File.Delete(caminho + "-shm");
                        File.Move(provisorio, caminho);
                    }
                    catch (IOException) when (File.Exists(caminho))
                    {
                        // Another process created it first.
                    }
                }
                finally
                {
                    File.Delete(provisorio);
                }
            }
        }

        /// <summary>
        /// ALTER TABLE t ADD c INT IDENTITY. SQLite cannot add an autoincrement column, so the
        /// table is rebuilt with c as its last column (INTEGER PRIMARY KEY AUTOINCREMENT); existing
        /// rows are numbered in their current order, and new rows get the next number.
        /// </summary>
        internal static void AcrescentarIdentidade(SqliteConnection conexao, string tabela, string coluna)
        {
            tabela = SemAspas(tabela);
            coluna = SemAspas(coluna);

            string criacao;
            using (var comando = conexao.CreateCommand())
            {
                comando.CommandText = "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = @tabela COLLATE NOCASE";
                comando.Parameters.Add(new SqliteParameter("@tabela", tabela));
                criacao = comando.ExecuteScalar() as string;
            }
            if (criacao == null)
                throw new InvalidOperationException("Cannot find the object \"" + tabela + "\" because it does not exist or you do not have permissions.");

            var colunas = new List<string>();
            using (var comando = conexao.CreateCommand())
            {
                comando.CommandText = "PRAGMA table_info(\"" + tabela + "\")";
                using (var leitor = comando.ExecuteReader())
                    while (leitor.Read())
                        colunas.Add(leitor.GetString(1));
            }
            if (colunas.Contains(coluna, StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException("Column names in each table must be unique. Column name '" + coluna + "' in table '" + tabela + "' is specified more than once.");

            string nova = "\"" + tabela + "_identidade\"";
            string lista = string.Join(", ", colunas.Select(c => "\"" + c + "\""));
            int fim = criacao.LastIndexOf(')');
            string criacaoNova = Regex.Replace(criacao.Substring(0, fim), @"^\s*CREATE\s+TABLE\s+(""[^""]+""|\[[^\]]+\]|\S+?)\s*\(", "CREATE TABLE " + nova + " (", RegexOptions.IgnoreCase)
                               + ", \"" + coluna + "\" INTEGER PRIMARY KEY AUTOINCREMENT)";

            Executar(conexao, "SAVEPOINT identidade");
            try
            {
                Executar(conexao, criacaoNova);
                Executar(conexao, "INSERT INTO " + nova + " (" + lista + ") SELECT " + lista + " FROM \"" + tabela + "\" ORDER BY rowid");
                Executar(conexao, "DROP TABLE \"" + tabela + "\"");
                Executar(conexao, "ALTER TABLE " + nova + " RENAME TO \"" + tabela + "\"");
                Executar(conexao, "RELEASE identidade");
            }
            catch
            {
                Executar(conexao, "ROLLBACK TO identidade");
                Executar(conexao, "RELEASE identidade");
                throw;
            }
        }

        private static string SemAspas(string nome)
        {
            return nome.Trim('[', ']', '"');
        }
    }

    /// <summary>
    /// Text comparison as SQL Server's default collation does it: case ignored, trailing spaces
    /// ignored. Given to every character column of the schema and to ISNULL results.
    /// </summary>
    [SqliteFunction(Name = TraducaoSql.Collation, FuncType = FunctionType.Collation)]
    internal sealed class ComparacaoTexto : SqliteFunction
    {
        public override int Compare(string x, string y)
        {
            return string.Compare(x.TrimEnd(' '), y.TrimEnd(' '), CultureInfo.InvariantCulture, CompareOptions.IgnoreCase);
        }
    }
}
