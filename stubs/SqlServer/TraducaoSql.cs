// Stand-in for SQL Server's client (System.Data.SqlClient) on machines without SQL Server: the SQL
// is handed to SQLite through Mono.Data.Sqlite. This file rewrites the SQL Server dialect the
// program uses into SQLite's, just before each statement runs (regex based, deliberately small).
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Data.SqlClient
{
    internal static class TraducaoSql
    {
        /// <summary>Collation registered by BancoSqlite: case ignored, trailing spaces ignored.</summary>
        internal const string Collation = "TEXTO_CI";

        private const RegexOptions Opcoes = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        private static readonly Regex Literal = new Regex("'(?:[^']|'')*'");
        private static readonly Regex Marcador = new Regex("\u0001(\\d+)\u0002");
        private static readonly Regex ComentarioLinha = new Regex("--[^\\n]*");
        private static readonly Regex LinhaGo = new Regex(@"^\s*GO\s*$", Opcoes | RegexOptions.Multiline);

        private static readonly Regex DicaNoLock = new Regex(@"(?:\bWITH\s*)?\(\s*NOLOCK\s*\)", Opcoes);
        private static readonly Regex NomeBanco = new Regex(@"\bDB_NAME\s*\(\s*\)", Opcoes);
        private static readonly Regex IsNull = new Regex(@"\bISNULL\s*\(", Opcoes);
        private static readonly Regex Left = new Regex(@"\bLEFT\s*\(", Opcoes);
        private static readonly Regex Top = new Regex(@"\bSELECT(\s+DISTINCT)?\s+TOP\s*(?:\(\s*(\d+|@\w+)\s*\)|(\d+))", Opcoes);
        private static readonly Regex DeleteSemFrom = new Regex(@"\bDELETE\s+(?!FROM\b)(?=[\w\[""#])", Opcoes);
        private static readonly Regex Truncate = new Regex(@"\bTRUNCATE\s+TABLE\b", Opcoes);
        private static readonly Regex SelectInto = new Regex(@"^(\s*)SELECT\s+(.+?)\s+INTO\s+([\w\.\[\]""#]+)\s+FROM\b", Opcoes | RegexOptions.Singleline);
        private static readonly Regex CreateTable = new Regex(@"^\s*CREATE\s+TABLE\s+[\w\.\[\]""#]+\s*\(", Opcoes);
        private static readonly Regex Identidade = new Regex(@"\bINT(?:EGER)?\s+IDENTITY\b(?:\s*\(\s*\d+\s*,\s*\d+\s*\))?", Opcoes);
        private static readonly Regex TipoTexto = new Regex(@"\b(N?VARCHAR|N?CHAR|N?TEXT)\b(\s*\(\s*(?:\d+|MAX)\s*\))?", Opcoes);
        private static readonly Regex TamanhoMax = new Regex(@"\(\s*MAX\s*\)", Opcoes);
        private static readonly Regex Parametro = new Regex(@"@(\w+)");

        /// <summary>
        /// ALTER TABLE t ADD c INT IDENTITY: SQLite cannot add an autoincrement column, so
        /// SqlCommand rebuilds the table instead (BancoSqlite.AcrescentarIdentidade).
        /// </summary>
        internal static readonly Regex AlterIdentidade = new Regex(
            @"^\s*ALTER\s+TABLE\s+([\w\.\[\]""]+)\s+ADD\s+([\w\[\]""]+)\s+INT(?:EGER)?\s+IDENTITY\b(?:\s*\(\s*\d+\s*,\s*\d+\s*\))?(?:\s+(?:NOT\s+)?NULL)?\s*;?\s*$",
            Opcoes);

        /// <summary>
        /// Translates one command text. The @names it refers to are returned (case-insensitive
        /// keys, mapped to the spelling used in the SQL) so that the parameters can be matched.
        /// </summary>
        internal static string Traduzir(string sql, string nomeBanco, out Dictionary<string, string> parametros)
        {
            // String literals are set aside first, so that nothing inside quotes is rewritten.
            var literais = new List<string>();
            string texto = Literal.Replace(sql, m => Guardar(literais, m.Value));

            texto = DicaNoLock.Replace(texto, " ");
            texto = NomeBanco.Replace(texto, m => Guardar(literais, "'" + nomeBanco.Replace("'", "''") + "'"));
            texto = TrocarIsNull(texto);
            texto = TrocarLeft(texto);
            texto = TrocarTop(texto);
            texto = DeleteSemFrom.Replace(texto, "DELETE FROM ");
            texto = Truncate.Replace(texto, "DELETE FROM");
            texto = SelectInto.Replace(texto, "$1CREATE TABLE $3 AS SELECT $2 FROM");

            if (CreateTable.IsMatch(texto))
            {
                texto = Identidade.Replace(texto, "INTEGER PRIMARY KEY AUTOINCREMENT");
                texto = TipoTexto.Replace(texto, m => m.Value + " COLLATE " + Collation);
            }
            texto = TamanhoMax.Replace(texto, "");

            parametros = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in Parametro.Matches(texto))
                parametros[m.Groups[1].Value] = m.Groups[1].Value;

            return Marcador.Replace(texto, m => literais[int.Parse(m.Groups[1].Value)]);
        }

        /// <summary>Splits a script into statements on ";" and on GO lines; comments are dropped.</summary>
        internal static IEnumerable<string> Separar(string script)
        {
            var literais = new List<string>();
            string texto = Literal.Replace(script, m => Guardar(literais, m.Value));
            texto = ComentarioLinha.Replace(texto, "");
            texto = LinhaGo.Replace(texto, ";");
            foreach (var parte in texto.Split(';'))
            {
                if (parte.Trim().Length > 0)
                    yield return Marcador.Replace(parte, m => literais[int.Parse(m.Groups[1].Value)]).Trim();
            }
        }

        private static string Guardar(List<string> literais, string valor)
        {
            literais.Add(valor);
            return "\u0001" + (literais.Count - 1) + "\u0002";
        }

        /// <summary>
        /// ISNULL(a, b) becomes IFNULL(a, b). The result gets the text collation, because a
        /// function result loses the column's collation in SQLite (numbers are unaffected).
        /// </summary>
        private static string TrocarIsNull(string texto)
        {
            Match m;
            while ((m = IsNull.Match(texto)).Success)
            {
                int abre = m.Index + m.Length - 1;
                int fecha = FecharParentese(texto, abre);
                texto = texto.Substring(0, m.Index) + "IFNULL" + texto.Substring(abre, fecha - abre + 1)
                      + " COLLATE " + Collation + texto.Substring(fecha + 1);
            }
            return texto;
        }

        /// <summary>LEFT(s, n) becomes SUBSTR(s, 1, n).</summary>
        private static string TrocarLeft(string texto)
        {
            Match m;
            while ((m = Left.Match(texto)).Success)
            {
                int abre = m.Index + m.Length - 1;
                int fecha = FecharParentese(texto, abre);
                int virgula = abre + 1, nivel = 0;
                for (; virgula < fecha; virgula++)
                {
                    char c = texto[virgula];
                    if (c == '(') nivel++;
                    else if (c == ')') nivel--;
                    else if (c == ',' && nivel == 0) break;
                }
                if (virgula >= fecha)
                    throw new ArgumentException("LEFT sem o segundo argumento: " + texto);
                texto = texto.Substring(0, m.Index) + "SUBSTR(" + texto.Substring(abre + 1, virgula - abre - 1)
                      + ", 1," + texto.Substring(virgula + 1);
            }
            return texto;
        }

        /// <summary>
        /// SELECT TOP n / TOP (n) becomes LIMIT n at the end of that SELECT: the end of the
        /// statement, or the parenthesis closing the subquery it is in.
        /// </summary>
        private static string TrocarTop(string texto)
        {
            Match m;
            while ((m = Top.Match(texto)).Success)
            {
                string limite = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
                var sb = new StringBuilder(texto);
                sb.Remove(m.Index, m.Length).Insert(m.Index, "SELECT" + m.Groups[1].Value);
                int fim = m.Index + 6 + m.Groups[1].Length, nivel = 0;
                for (; fim < sb.Length; fim++)
                {
                    char c = sb[fim];
                    if (c == '(') nivel++;
                    else if (c == ')' && --nivel < 0) break;
                    else if (c == ';' && nivel == 0) break;
                }
                sb.Insert(fim, " LIMIT " + limite + " ");
                texto = sb.ToString();
            }
            return texto;
        }

        private static int FecharParentese(string texto, int abre)
        {
            int nivel = 0;
            for (int i = abre; i < texto.Length; i++)
            {
                if (texto[i] == '(') nivel++;
                else if (texto[i] == ')' && --nivel == 0) return i;
            }
            throw new ArgumentException("Parêntese sem fechamento: " + texto);
        }
    }
}
