// Test harness: starts the ERP web API stand-in (stubs/ErpApi) on the loopback port of this
// project's App.config, on a data file that each test writes, and points the program at a fresh
// database file of the SQL Server stand-in (stubs/SqlServer).
using Dapper;
using GalraRo.MonitorIntegracaoWMS.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace GalraRo.MonitorIntegracaoWMS.Tests
{
    [CollectionDefinition("Ambiente")]
    public class AmbienteColecao : ICollectionFixture<Ambiente> { }

    public class Ambiente : IDisposable
    {
        public static readonly string Pasta = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string ArquivoDados = Path.Combine(Pasta, "erp.json");
        public static readonly string ArquivoPosts = ArquivoDados + ".posts.jsonl";
        public static readonly int Porta = new Uri(Main.EndPoint).Port;
        public const string Senha = "monitor123";

        private readonly Process erp;

        public Ambiente()
        {
            File.Delete(Path.Combine(Pasta, "teste.db"));
            if (Directory.Exists(Path.Combine(Pasta, "xml-teste")))
                Directory.Delete(Path.Combine(Pasta, "xml-teste"), true);
            Dados(new { });
            var exe = Path.GetFullPath(Path.Combine(Pasta, "../../../../../stubs/ErpApi/bin/Debug/net48/ErpApi.exe"));
            erp = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {Porta} \"{ArquivoDados}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            erp.BeginOutputReadLine();
            erp.BeginErrorReadLine();
            for (var tentativa = 0; ; tentativa++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Porta)) break;
                }
                catch (SocketException) when (tentativa < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Writes the stand-in's data (the program's user is added when absent) and clears the
        /// stored POSTs.
        /// </summary>
        public void Dados(object dados)
        {
            var json = JObject.FromObject(dados);
            if (json["usuarios"] == null)
                json["usuarios"] = JArray.FromObject(new[] { new { usuario = "monitor", senha = Senha } });
            File.WriteAllText(ArquivoDados, json.ToString());
            File.Delete(ArquivoPosts);
        }

        /// <summary>
        /// The bodies of the POSTs stored by the stand-in for a path.
        /// </summary>
        public List<JObject> Posts(string caminho)
        {
            if (!File.Exists(ArquivoPosts))
                return new List<JObject>();
            return File.ReadAllLines(ArquivoPosts).Where(linha => linha.Trim() != "").Select(JObject.Parse)
                .Where(post => string.Equals((string)post["caminho"], caminho, StringComparison.OrdinalIgnoreCase))
                .Select(post => (JObject)post["corpo"]).ToList();
        }

        /// <summary>
        /// A connection of the program's own SqlConnection type (the stand-in compiled into it).
        /// </summary>
        public static DbConnection Banco()
        {
            return (DbConnection)Activator.CreateInstance(typeof(Main).Assembly.GetType("System.Data.SqlClient.SqlConnection"), Main.ConnectionString);
        }

        /// <summary>
        /// Runs Main.StartUp with no job selected, so the database check, the sign-in, the shared
        /// objects, the schedule file and the parameter read are done as the program does them, and
        /// gives this thread the culture of the job threads. The parameter cache is emptied first,
        /// because each test serves its own parameters.
        /// </summary>
        public void Iniciar()
        {
            ((Dictionary<string, string>)typeof(Main).GetField("CacheParametroIntegracao", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            new Main(false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false).StartUp();
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo("pt-BR");
        }

        /// <summary>
        /// Empties the interface tables, so that each test sees only its own rows.
        /// </summary>
        public static void LimparTabelas(params string[] tabelas)
        {
            using (var conexao = Banco())
            {
                foreach (var tabela in tabelas)
                    conexao.Execute("DELETE FROM " + tabela);
            }
        }

        public void Dispose()
        {
            try { erp.Kill(); } catch (InvalidOperationException) { }
        }
    }
}
