/*
 * Runs a Windows service that checks the SQL Server database, authenticates against a REST
 * endpoint, and then starts one background thread per enabled integration job. Each thread
 * repeatedly invokes a job class's parameterless Execute method, which it finds by name through
 * reflection. Each worker loops in DoWork: it refreshes the shared static token when needed, runs
 * the job, records the cycle's start time in the XML schedule file, then waits in SyncMonitor for
 * the interval that file gives for the job. Every job has its own lock object, stop flag and
 * thread field; ShutDown sets all stop flags and pulses each lock so sleeping workers wake early,
 * then joins the threads that were started. Integration parameters come from the endpoint through
 * a dictionary cache that is cleared on a schedule, and StartUp must obtain the token before the
 * first lookup because the request URL carries it.
 */
namespace GalraRo.MonitorIntegracaoWMS
{
    using System;
    using System.Configuration;
    using System.Data.SqlClient;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.ServiceProcess;
    using System.Threading;
    using System.Collections.Generic;
    using Dapper;
    using GalraRo.MonitorIntegracaoWMS.Comum;
    using GalraRo.MonitorIntegracaoWMS.Helpers;
    using GalraRo.MonitorIntegracaoWMS.Models;
    using Serilog;
    using Serilog.Core;
    using GalraRo.MonitorIntegracaoWMS.Enums;


    /// <summary>
    /// Service host whose job flags and thread state are all static, so they are shared by every
    /// instance of the class rather than owned by one.
    /// </summary>
    public class Main : ServiceBase
    {
        /// <summary>
        /// Chosen once in StartUp from the VERSAO_WMS_INOVATECH parameter; when true, the
        /// RetirarItem worker runs RetirarItemBoxJob instead of RetirarItemJob.
        /// </summary>
        private static volatile bool versaoBoxInovatec = false;
        /// <summary>
        /// Logged at startup to identify the running build.
        /// </summary>
        public static readonly string VersaoAplicacao = "1.59.2_versaoHomologaao_Ficha_409462";
        /// <summary>
        /// Appending Application Name makes every session this process opens report program_name
        /// MonitorIntegracaoWMS, which is the name the single-monitor check in StartUp searches
        /// for. The configured string must end with a semicolon, otherwise the appended pair is
        /// read as part of the previous value. If DefaultConnection is absent, the null-conditional
        /// yields null and only the appended pair remains.
        /// </summary>
        public static readonly string ConnectionString = ConfigurationManager.ConnectionStrings["DefaultConnection"]?.ToString() + "Application Name=MonitorIntegracaoWMS;";
        /// <summary>
        /// Base URL to which relative paths such as seguranca/autenticar are appended directly, so
        /// the configured value needs its trailing slash.
        /// </summary>
        public static readonly string EndPoint = ConfigurationManager.AppSettings["endPoint"]; 

        /// <summary>
        /// Shared by all worker threads; replaced by GetToken at startup and whenever DoWork finds
        /// it missing or more than a day past its UltimaExecucao.
        /// </summary>
        public static TokenViewModel Token;
        /// <summary>
        /// Both this and Parametrizacao are assigned fresh in StartUp before any worker thread is
        /// started.
        /// </summary>
        public static CodigoIntegracaoModel Integracao;
        public static Parametrizacao Parametrizacao;
        /// <summary>
        /// Keys take the form &lt;NAME|id&gt;. Access is guarded by locking the dictionary itself,
        /// since several workers may look up parameters at the same time.
        /// </summary>
        private static Dictionary<string, string> CacheParametroIntegracao = new Dictionary<string, string>();
        /// <summary>
        /// The first clear time is the current time moved to minute 30 of the hour, keeping the
        /// seconds. Started at 10:12:40 it is 10:30:40. Started at 10:45, 30 minus 45 gives -15
        /// minutes, so it becomes 10:30, which has already passed, and the first lookup clears the
        /// still-empty cache at once. After each clear, the next one is set 10 minutes ahead.
        /// </summary>
        private static DateTime HoraLimparCache = DateTime.Now.AddMinutes(30 - DateTime.Now.Minute);

        /// <summary>
        /// Each job below has the same four fields: a lock object that SyncMonitor also uses as its
        /// wait handle, a stop flag set by ShutDown, the worker thread created by StartUp, and a
        /// run flag set by the constructor. The flags are volatile so a worker sees a change made
        /// on another thread without extra locking.
        /// </summary>
        public static readonly object SyncUnidade = new object();
        private static volatile bool _stoppingUnidade = false;
        private static System.Threading.Thread _workerThreadUnidade = null;
        private static volatile bool _rodarUnidade = false;

        private static readonly object SyncControleIntegracao = new object();
        private static volatile bool _stoppingControleIntegracao = false;
        private static System.Threading.Thread _workerThreadControleIntegracao = null;
        private static volatile bool _rodarControleIntegracao = false;

        private static readonly object SyncClasseProduto = new object();
        private static volatile bool _stoppingClasseProduto = false;
        private static System.Threading.Thread _workerThreadClasseProduto = null;
        private static volatile bool _rodarClasseProduto = false;

        private static readonly object SyncTipoOperacao = new object();
        private static volatile bool _stoppingTipoOperacao = false;
        private static System.Threading.Thread _workerThreadTipoOperacao = null;
        private static volatile bool _rodarTipoOperacao = false;

        public static readonly object SyncTipoEstoque = new object();
        private static volatile bool _stoppingTipoEstoque = false;
        private static System.Threading.Thread _workerThreadTipoEstoque = null;
        private static volatile bool _rodarTipoEstoque = false;

        public static readonly object SyncProdutoFilialEstoque = new object();
        public static volatile bool _stoppingProdutoFilialEstoque = false;
        private static System.Threading.Thread _workerThreadProdutoFilialEstoque = null;
        private static volatile bool _rodarProdutoFilialEstoque = false;

        public static readonly object SyncBatimentoSaldo = new object();
        public static volatile bool _stoppingBatimentoSaldo = false;
        private static System.Threading.Thread _workerThreadBatimentoSaldo = null;
        private static volatile bool _rodarBatimentoSaldo = false;

        public static readonly object SyncDocumentoEntrada = new object();
        private static volatile bool _stoppingDocumentoEntrada = false;
        private static System.Threading.Thread _workerThreadDocumentoEntrada = null;
        private static volatile bool _rodarDocumentoEntrada = false;

        public static readonly object SyncConferenciaEntrada = new object();
        private static volatile bool _stoppingConferenciaEntrada = false;
        private static System.Threading.Thread _workerThreadConferenciaEntrada = null;
        private static volatile bool _rodarConferenciaEntrada = false;

        public static readonly object SyncMontagemCargaExcluidas = new object();
        private static volatile bool _stoppingMontagemCargaExcluidas = false;
        private static System.Threading.Thread _workerThreadMontagemCargaExcluidas = null;
        private static volatile bool _rodarMontagemCargaExcluidas = false;

        public static readonly object SyncAcertoEstoque = new object();
        public static volatile bool _stoppingAcertoEstoque = false;
        private static System.Threading.Thread _workerThreadAcertoEstoque = null;
        private static volatile bool _rodarAcertoEstoque = false;

        public static readonly object SyncRetornoNotaVendas = new object();
        private static volatile bool _stoppingRetornoNotaVendas = false;
        private static System.Threading.Thread _workerThreadRetornoNotaVendas = null;
        private static volatile bool _rodarRetornoNotaVendas = false;

        public static readonly object SyncConferenciaSaida = new object();
        private static volatile bool _stoppingConferenciaSaida = false;
        private static System.Threading.Thread _workerThreadConferenciaSaida = null;
        private static volatile bool _rodarConferenciaSaida = false;

        public static readonly object SyncAtualizarEstoque = new object();
        private static volatile bool _stoppingAtualizarEstoque = false;
        private static System.Threading.Thread _workerThreadAtualizarEstoque = null;
        private static volatile bool _rodarAtualizarEstoque = false;

        public static readonly object SyncConferirItem = new object();
        private static volatile bool _stoppingConferirItem = false;
        private static System.Threading.Thread _workerThreadConferirItem = null;
        private static volatile bool _rodarConferirItem = false;

        public static readonly object SyncRetirarItem = new object();
        private static volatile bool _stoppingRetirarItem = false;
        private static System.Threading.Thread _workerThreadRetirarItem = null;
        private static volatile bool _rodarRetirarItem = false;

        /// <summary>
        /// When set, every job is started and later joined regardless of its own run flag.
        /// </summary>
        private static volatile bool _rodarTodasThreads = false;

        /// <summary>
        /// Designer container, created in InitializeComponent and disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Copies the requested jobs into the static run flags. A false argument leaves its flag as
        /// it was, so a flag set by an earlier instance stays on.
        /// </summary>
        public Main(
            bool rodarAcertoEstoque,
            bool rodarAtualizarEstoque,
            bool rodarBatimentoSaldo,
            bool rodarConferenciaEntrada,
            bool rodarConferenciaSaida,
            bool rodarConferirItem,
            bool rodarControleIntegracao,
            bool rodarDocumentoEntrada,
            bool rodarMontagemCargaExcluidas,
            bool rodarProdutoFilialEstoque,
            bool rodarRetirarItem,
            bool rodarRetornoNotaVendas,
            bool rodarTipoEstoque,
            bool rodarTipoOperacao,
            bool rodarUnidade,
            bool rodarClasseProduto,
            bool rodarTodasThreads)
            {
            InitializeComponent();

            if (rodarAcertoEstoque)
            {
                _rodarAcertoEstoque = true;
            }
            if (rodarAtualizarEstoque)
            {
                _rodarAtualizarEstoque = true;
            }
            if (rodarBatimentoSaldo)
            {
                _rodarBatimentoSaldo = true;
            }
            if (rodarConferenciaEntrada)
            {
                _rodarConferenciaEntrada = true;
            }
            if (rodarConferenciaSaida)
            {
                _rodarConferenciaSaida = true;
            }
            if (rodarConferirItem)
            {
                _rodarConferirItem = true;
            }
            if (rodarControleIntegracao)
            {
                _rodarControleIntegracao = true;
            }
            if (rodarClasseProduto)
            {
                _rodarClasseProduto = true;
            }
            if (rodarDocumentoEntrada)
            {
                _rodarDocumentoEntrada = true;
            }
            if (rodarMontagemCargaExcluidas)
            {
                _rodarMontagemCargaExcluidas = true;
            }
            if (rodarProdutoFilialEstoque)
            {
                _rodarProdutoFilialEstoque = true;
            }
            if (rodarRetirarItem)
            {
                _rodarRetirarItem = true;
            }
            if (rodarRetornoNotaVendas)
            {
                _rodarRetornoNotaVendas = true;
            }
            if (rodarTipoEstoque)
            {
                _rodarTipoEstoque = true;
            }
            if (rodarTipoOperacao)
            {
                _rodarTipoOperacao = true;
            }
            if (rodarUnidade)
            {
                _rodarUnidade = true;
            }
            // With this flag set, StartUp starts every job even when that job's own argument was
            // false.
            if (rodarTodasThreads)
            {
                _rodarTodasThreads = true;
            }
        }

        /// <summary>
        /// StartUp runs synchronously here, so the service control manager waits for the database
        /// check and authentication to finish; an exception from either fails the service start.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            StartUp();
            base.OnStart(args);
        }
        /// <summary>
        /// ShutDown joins the workers, so stopping blocks until each running job finishes its
        /// current Execute call.
        /// </summary>
        protected override void OnStop()
        {
            ShutDown();
            base.OnStop();
        }

        /// <summary>
        /// The steps run in a fixed order: database check, configuration logging, token, XML
        /// schedule file, the cached VERSAO_WMS_INOVATECH parameter, then the threads. Returning
        /// early from the duplicate-monitor check leaves every thread field null and schedules
        /// nothing.
        /// </summary>
        public void StartUp()
        {
            Log.Information("MonitorIntegracaoWMS iniciado.");
            Log.Information("Versão: " + VersaoAplicacao);

            // Verificar conexão
            Log.Information("Tentando conectar no banco de dados - caso trave nesse ponto é porque a string connection no .config está errada");
            // The connection serves only the checks below and is disposed before the threads
            // start. Dapper opens it on the first query, which is why a bad connection string
            // shows up at that point.
            using (SqlConnection oConexao = new SqlConnection(ConnectionString))
            {
                Log.Information("Tentando Obter Nome Banco de Dados - caso trave nesse ponto é porque a string connection no .config está errada");
                var dbName = oConexao.ExecuteScalar<string>("SELECT DB_NAME()");
                Log.Information("Banco de dados: " + dbName);

                string bloquearMonitoresSimultaneos = System.Configuration.ConfigurationManager.AppSettings["BloquearMonitoresSimultaneos"];
                Log.Information("BloquearMonitoresSimultaneos: " + bloquearMonitoresSimultaneos);
                // Any value not starting with an uppercase N turns the check on. "Nao" disables
                // it, while "nao" or "S" enable it, because StartsWith is case-sensitive.
                if (!bloquearMonitoresSimultaneos.StartsWith("N"))
                {
                    try
                    {
                        // This session's own id is excluded so the query does not find the very
                        // connection that runs it.
                        var spidConexao = oConexao.ExecuteScalar<int>("SELECT @@SPID");
                        // Looks for another session in the same database whose program name
                        // matches the Application Name this process sets. ExecuteScalar yields the
                        // first hostname found, or null when there is none.
                        string hostname = oConexao.ExecuteScalar<string>
                            (@"SELECT p.hostname
                                  FROM sys.sysprocesses AS p WITH (NOLOCK)
                                  INNER JOIN sys.sysdatabases AS d WITH (NOLOCK) ON p.dbid = d.dbid
                                  WHERE (p.program_name = @NomeMonitor) AND (d.name = @DbName) AND (p.spid <> @SpId)"
                            , 
                            new
                            {
                                NomeMonitor = "MonitorIntegracaoWMS",
                                DbName = dbName,
                                SpId = spidConexao
                            });
                        // A match ends startup before any worker thread is created; OnStart still
                        // returns normally, so the service is reported as running with nothing
                        // scheduled.
                        if (!string.IsNullOrEmpty(hostname))
                        {
                            Log.Information("O serviço MonitorIntegracaoWMS já está sendo executando por outro processo.");
                            // The hostname column is fixed-width, so its trailing padding is
                            // trimmed before logging.
                            Log.Information("Nome da estação: " + hostname.TrimEnd());
                            Log.Information("");
                            Log.Information("Para permitir mais de 1 monitor ao mesmo tempo, altere o arquivo \".config\" - bloquearMonitoresSimultaneos ");
                            Log.Information("");
                            Log.Information("Pressione uma tecla para encerrar.");
                            return;
                        }
                    }
                    catch (Exception)
                    {
                        // If the query fails, for example for lack of permission on the system
                        // views, startup continues as if no other monitor were running.
                        Log.Information("Monitor configurado para bloquear acessos simultaneos [BloquearMonitoresSimultaneos] mas nao tem permissao para avaliar no DB.");
                    }
                }
            }
            
            Log.Information("");

            // Testando EndPoint
            Log.Information("EndPoint: " + ConfigurationManager.AppSettings["endPoint"]);
            Log.Information("Login: " + ConfigurationManager.AppSettings["login"]);
            Log.Information("logsFolderPath: " + ConfigurationManager.AppSettings["logsFolderPath"]);
            Log.Information("xmlFolderPath: " + ConfigurationManager.AppSettings["xmlFolderPath"]);
            Log.Information("xmlFileName: " + ConfigurationManager.AppSettings["xmlFileName"]);
            Log.Information("defaultTime: " + ConfigurationManager.AppSettings["defaultTime"]);
            Log.Information("pageSize: " + ConfigurationManager.AppSettings["pageSize"]);
            Log.Information("defaultCulture: " + ConfigurationManager.AppSettings["defaultCulture"]);
            Log.Information("filtro.produto.disponibilidades: " + ConfigurationManager.AppSettings["filtro.produto.disponibilidades"]);

            // Obter token
            Log.Information("");
            // This must run before ParametroIntegracaoObterCache below, whose request URL uses
            // Token.Token. A failed authentication throws and aborts StartUp.
            GetToken();

            // Desenvolvimento
            Log.Information("");
            Log.Information("Tentando obter nome do banco de dados no projetoWeb  - caso trave nesse ponto é porque o [EndPoint ou login ou senha] no .config está errada");
            // This is a diagnostic call only: its result is logged, and any failure is swallowed
            // so that startup goes on.
            try
            {
                Log.Information("Banco de dados Rest: " + JsonHttpClient.GetAsync<string>(new Uri(EndPoint + "comum/obterBancoDeDados?token=" + Token.Token), "application/json").Result);
            }
            catch { }
            Log.Information("");

            Integracao = new CodigoIntegracaoModel();
            Parametrizacao = new Parametrizacao();

            // Folder and file name are joined by plain concatenation, so xmlFolderPath must end
            // with a path separator.
            var xmlFile = ConfigurationManager.AppSettings["xmlFolderPath"] + ConfigurationManager.AppSettings["xmlFileName"];
            if (!File.Exists(xmlFile))
            {
                // A missing schedule file is created first, so that Check always runs against an
                // existing file.
                XmlMonitorIntegracaoWmsWriter.Create();
            }
            XmlMonitorIntegracaoWmsWriter.Check();

            // Each worker thread receives this as its current and UI culture, so the dates in its
            // log lines and any culture-dependent formatting inside the jobs follow
            // defaultCulture. A missing or unknown culture name throws here, before any thread
            // starts.
            var culture = new CultureInfo(ConfigurationManager.AppSettings["defaultCulture"]);

            // Serviço :: MonitorIntegracaoWMS 
            Log.Information("Rodar todas as threads =" + _rodarTodasThreads.ToString());
            // The comparison is made after upper-casing and trimming, so " box " counts as BOX; an
            // empty or missing parameter gives false. Going through the cache also stores the
            // value for later lookups until the next clear.
            versaoBoxInovatec = ParametroIntegracaoObterCache((int)TipoIntegracaoSistema.WmsInovatech, "VERSAO_WMS_INOVATECH").ToUpper().Trim() == "BOX";
            // Each started worker gets three names: the text used in its log lines, the XML entry
            // that holds its interval and last run, and the class name that selects both the job
            // type DoWork invokes and the SyncMonitor case it waits in.
            if (_rodarUnidade || _rodarTodasThreads)
            {
                Log.Information("Thread unidade ativada");
                // Threads are foreground by default, so each one keeps the process alive until
                // ShutDown makes its loop end.
                _workerThreadUnidade = new System.Threading.Thread(() => DoWork("unidade", "Unidade", "UnidadeJob")) { CurrentCulture = culture, CurrentUICulture = culture };
                _workerThreadUnidade.Start();
            }
            if (_rodarControleIntegracao || _rodarTodasThreads)
            {
                Log.Information("Thread controle integração ativada");
                _workerThreadControleIntegracao = new System.Threading.Thread(() => DoWork("controle integração", "ControleIntegracao", "ControleIntegracaoJob")) { CurrentCulture = culture, CurrentUICulture = culture };
                _workerThreadControleIntegracao.Start();
            }
            if (_rodarClasseProduto || _rodarTodasThreads)
            {
                Log.Information("Thread classe produto ativada");
                _workerThreadClasseProduto = new System.Threading.Thread(() => DoWork("classe produto", "ClasseProduto", "ClasseProdutoJob")) { CurrentCulture = culture, CurrentUICulture = culture };
                _workerThreadClasseProduto.Start();
            }
            if (_rodarTipoOperacao || _rodarTodasThreads)
            {
                Log.Information("Thread tipo operação ativada");
                _workerThreadTipoOperacao = new System.Threading.Thread(() => DoWork("tipo operação", "TipoOperacao", "TipoOperacaoJob")) { CurrentCulture = culture, CurrentUICulture = culture };
                _workerThreadTipoOperacao.Start();
            }
            if (_rodarTipoEstoque || _rodarTodasThreads)
            {
                Log.Information("Thread tipo estoque ativada");
                _workerThreadTipoEstoque = new System.Threading.Thread(() => DoWork("tipo estoque", "TipoEstoque", "TipoEstoqueJob")) { CurrentCulture = culture, CurrentUICulture = culture };
                _workerThreadTipoEstoque.Start();
            }
            if (_rodarProdutoFilialEstoque || _rodarTodasThreads)
            {
                Log.Information("Thread filial estoque ativada");
                _workerThreadProdutoFilialEstoque = new System.Threading.Thread(() => DoWork("produto filial estoque", "ProdutoFilialEstoque", "ProdutoFilialEstoqueJob")) { CurrentCulture = culture, CurrentUICulture = culture };
                _workerThreadProdutoFilialEstoque.Start();
            }
            if (_rodarBatimentoSaldo || _rodarTodasThreads)
            {
                Log.Information("Thread batimento saldo ativada");
                _workerThreadBatimentoSaldo = new System.Threading.Thread(() => DoWork("batimento saldo", "BatimentoSaldo", "BatimentoSaldoJob")) { CurrentCulture = culture, CurrentUICulture = culture };
                _workerThreadBatimentoSaldo.Start();
            }
            if (_rodarDocumentoEntrada || _rodarTodasThreads)
            {
                Log.Information("Thread documento entrada ativada");
                _workerThreadDocumentoEntrada = new System.Threading.Thread(() => DoWork("documento entrada", "DocumentoEntrada", "DocumentoEntradaJob")) { CurrentCulture = culture, CurrentUICulture = culture };
                _workerThreadDocumentoEntrada.Start();
            }
            if (_rodarConferenciaEntrada || _rodarTodasThreads)
            {
                Log.Information("Thread conferência entrada ativada");
                _workerThreadConferenciaEntrada = new System.Threading.Thread(() => DoWork("conferência entrada", "ConferenciaEntrada", "ConferenciaEntradaJob")) { CurrentCulture = culture, CurrentUICulture = culture };
                _workerThreadConferenciaEntrada.Start();
            }
            if (_rodarMontagemCargaExcluidas || _rodarTodasThreads)
            {
                Log.Information("Thread montagem de carga excluída ativada");
                _workerThreadMontagemCargaExcluidas = new System.Threading.Thread(() => DoWork("montagem de carga excluídas", "MontagemCargaExcluidas", "MontagemCargaExcluidasJob")) { CurrentCulture = culture, CurrentUICulture = culture };
                _workerThreadMontagemCargaExcluidas.Start();
            }
            if (_rodarAcertoEstoque || _rodarTodasThreads)
            {
                Log.Information("Thread acerto de estoque ativada");
                _workerThreadAcertoEstoque = new System.Threading.Thread(() => DoWork("acerto de estoque", "AcertoEstoque", "AcertoEstoqueJob")) { CurrentCulture = culture, CurrentUICulture = culture };
                _workerThreadAcertoEstoque.Start();
            }
            if (_rodarRetornoNotaVendas || _rodarTodasThreads)
            {
                Log.Information("Thread retorno nota vendas ativada");
                _workerThreadRetornoNotaVendas = new System.Threading.Thread(() => DoWork("retorno nota vendas", "RetornoNotaVendas", "RetornoNotaVendasJob")) { CurrentCulture = culture, CurrentUICulture = culture };
                _workerThreadRetornoNotaVendas.Start();
            }
            if (_rodarConferenciaSaida || _rodarTodasThreads)
            {
                Log.Information("Thread conferência de saída ativada");
                _workerThreadConferenciaSaida = new System.Threading.Thread(() => DoWork("conferência de saída", "ConferenciaSaida", "ConferenciaSaidaJob")) { CurrentCulture = culture, CurrentUICulture = culture };
                _workerThreadConferenciaSaida.Start();
            }
            if (_rodarAtualizarEstoque || _rodarTodasThreads)
            {
                Log.Information("Thread atualizar estoque ativada");
                _workerThreadAtualizarEstoque = new System.Threading.Thread(() => DoWork("atualizar estoque", "AtualizarEstoque", "AtualizarEstoqueJob")) { CurrentCulture = culture, CurrentUICulture = culture };
                _workerThreadAtualizarEstoque.Start();
            }
            if (_rodarConferirItem || _rodarTodasThreads)
            {
                Log.Information("Thread conferir item ativada");
                _workerThreadConferirItem = new System.Threading.Thread(() => DoWork("conferir item", "ConferirItem", "ConferirItemJob")) { CurrentCulture = culture, CurrentUICulture = culture };
                _workerThreadConferirItem.Start();
            }
            if (_rodarRetirarItem || _rodarTodasThreads)
            {
                // The BOX variant keeps the RetirarItem XML entry and lock, and changes only the
                // job class it invokes.
                if (!versaoBoxInovatec)
                {
                    Log.Information("Thread retirar item ativada");
                    _workerThreadRetirarItem = new System.Threading.Thread(() => DoWork("retirar item", "RetirarItem", "RetirarItemJob")) { CurrentCulture = culture, CurrentUICulture = culture };
                }
                else
                {
                    Log.Information("Thread retirar item (BOX) ativada");
                    _workerThreadRetirarItem = new System.Threading.Thread(() => DoWork("retirar item (box)", "RetirarItem", "RetirarItemBoxJob")) { CurrentCulture = culture, CurrentUICulture = culture };
                }
                // The thread is started after either branch, so exactly one RetirarItem thread
                // exists whichever class was chosen.
                _workerThreadRetirarItem.Start();
            }
        }
        /// <summary>
        /// Runs in two phases: first every stop flag is set, whether the job was enabled or not,
        /// then the started threads are joined. Setting all flags before any join lets every worker
        /// wind down in parallel instead of one after another.
        /// </summary>
        public void ShutDown()
        {
            // The flag is set and the lock pulsed while the lock is held, so a worker either sees
            // the flag before it waits or is already waiting and gets woken. A pulse with no
            // waiter is lost, which is why SyncMonitor also checks the flag before waiting.
            lock (SyncUnidade)
            {
                _stoppingUnidade = true;
                Monitor.Pulse(SyncUnidade);
            }

            lock (SyncControleIntegracao)
            {
                _stoppingControleIntegracao = true;
                Monitor.Pulse(SyncControleIntegracao);
            }

            lock (SyncClasseProduto)
            {
                _stoppingClasseProduto = true;
                Monitor.Pulse(SyncClasseProduto);
            }

            lock (SyncTipoOperacao)
            {
                _stoppingTipoOperacao = true;
                Monitor.Pulse(SyncTipoOperacao);
            }
            
            lock (SyncTipoEstoque)
            {
                _stoppingTipoEstoque = true;
                Monitor.Pulse(SyncTipoEstoque);
            }

            lock (SyncProdutoFilialEstoque)
            {
                _stoppingProdutoFilialEstoque = true;
                Monitor.Pulse(SyncProdutoFilialEstoque);
            }

            lock (SyncBatimentoSaldo)
            {
                _stoppingBatimentoSaldo = true;
                Monitor.Pulse(SyncBatimentoSaldo);
            }

            lock (SyncDocumentoEntrada)
            {
                _stoppingDocumentoEntrada = true;
                Monitor.Pulse(SyncDocumentoEntrada);
            }

            lock (SyncConferenciaEntrada)
            {
                _stoppingConferenciaEntrada = true;
                Monitor.Pulse(SyncConferenciaEntrada);
            }

            lock (SyncMontagemCargaExcluidas)
            {
                _stoppingMontagemCargaExcluidas = true;
                Monitor.Pulse(SyncMontagemCargaExcluidas);
            }

            lock (SyncAcertoEstoque)
            {
                _stoppingAcertoEstoque = true;
                Monitor.Pulse(SyncAcertoEstoque);
            }

            lock (SyncRetornoNotaVendas)
            {
                _stoppingRetornoNotaVendas = true;
                Monitor.Pulse(SyncRetornoNotaVendas);
            }

            lock (SyncConferenciaSaida)
            {
                _stoppingConferenciaSaida = true;
                Monitor.Pulse(SyncConferenciaSaida);
            }

            lock (SyncAtualizarEstoque)
            {
                _stoppingAtualizarEstoque = true;
                Monitor.Pulse(SyncAtualizarEstoque);
            }

            lock (SyncConferirItem)
            {
                _stoppingConferirItem = true;
                Monitor.Pulse(SyncConferirItem);
            }

            lock (SyncRetirarItem)
            {
                _stoppingRetirarItem = true;
                Monitor.Pulse(SyncRetirarItem);
            }

            // The null-conditional covers a StartUp that returned early from the duplicate-monitor
            // check, where the flag is on but no thread was created. Join also waits for any
            // Execute already running, since workers only look at the stop flag between cycles.
            if (_rodarUnidade || _rodarTodasThreads)
            {
                _workerThreadUnidade?.Join();
            }
            if (_rodarControleIntegracao || _rodarTodasThreads)
            {
                _workerThreadControleIntegracao?.Join();
            }
            if (_rodarClasseProduto || _rodarTodasThreads)
            {
                _workerThreadClasseProduto?.Join();
            }
            if (_rodarTipoOperacao || _rodarTodasThreads)
            {
                _workerThreadTipoOperacao?.Join();
            }
            if (_rodarTipoEstoque || _rodarTodasThreads)
            {
                _workerThreadTipoEstoque?.Join();
            }
            if (_rodarProdutoFilialEstoque || _rodarTodasThreads)
            {
                _workerThreadProdutoFilialEstoque?.Join();
            }
            if (_rodarBatimentoSaldo || _rodarTodasThreads)
            {
                _workerThreadBatimentoSaldo?.Join();
            }
            if (_rodarDocumentoEntrada || _rodarTodasThreads)
            {
                _workerThreadDocumentoEntrada?.Join();
            }
            if (_rodarConferenciaEntrada || _rodarTodasThreads)
            {
                _workerThreadConferenciaEntrada?.Join();
            }
            if (_rodarMontagemCargaExcluidas || _rodarTodasThreads)
            {
                _workerThreadMontagemCargaExcluidas?.Join();
            }
            if (_rodarAcertoEstoque || _rodarTodasThreads)
            {
                _workerThreadAcertoEstoque?.Join();
            }
            if (_rodarRetornoNotaVendas || _rodarTodasThreads)
            {
                _workerThreadRetornoNotaVendas?.Join();
            }
            if (_rodarConferenciaSaida || _rodarTodasThreads)
            {
                _workerThreadConferenciaSaida?.Join();
            }
            if (_rodarAtualizarEstoque || _rodarTodasThreads)
            {
                _workerThreadAtualizarEstoque?.Join();
            }
            if (_rodarConferirItem || _rodarTodasThreads)
            {
                _workerThreadConferirItem?.Join();
            }
            // Covers both the plain and the BOX variant, which share this thread field.
            if (_rodarRetirarItem || _rodarTodasThreads)
            {
                _workerThreadRetirarItem?.Join();
            }
        }

        /// <summary>
        /// Worker loop for one job. The do-while runs the job once right after start; after that,
        /// SyncMonitor waits for the next cycle and returns true once ShutDown has asked the job to
        /// stop. Exceptions are logged and never leave the loop, so a failing job is retried on its
        /// normal interval.
        /// </summary>
        private void DoWork(string logDescricao, string xmlNome, string classNome)
        {
            do
            {
                try
                {
                    // Re-authenticates when no token exists, or when its UltimaExecucao is missing
                    // or more than one day old. With UltimaExecucao at 08:00 one day, the first
                    // cycle after 08:00 the next day fetches a new token. A failure here is caught
                    // below and skips this cycle's job.
                    if (Token == null || !Token.UltimaExecucao.HasValue || Token.UltimaExecucao.Value.AddDays(1) < DateTime.Now)
                    {
                        GetToken();
                    }

                    // Captured before the job runs, so the time recorded in the XML is when the
                    // cycle started, not when it ended.
                    var myExecutionTime = DateTime.Now;

                    Log.Information("Thread " + logDescricao + " - Processo iniciado - " + myExecutionTime.ToString());

                    // Finds the first type in this assembly whose simple name equals the class
                    // name, ignoring its namespace.
                    var myType = Assembly.GetExecutingAssembly().GetTypes()
                      .FirstOrDefault(x => x.Name == classNome);

                    // GetMethod with a name alone finds only public methods; an overloaded Execute
                    // makes it throw AmbiguousMatchException, which the catch below logs.
                    var myMethod = myType?.GetMethod("Execute");

                    // Execute runs only when the type exists and has an Execute method with no
                    // parameters; otherwise nothing runs, but the cycle still counts as executed.
                    // Invoke wraps any exception thrown by Execute in a TargetInvocationException,
                    // so the real error is the InnerException examined in the catch.
                    if (myMethod?.GetParameters()?.Length == 0)
                        myMethod.Invoke(this, null);

                    // Reached only when the cycle did not throw, so a failed run leaves the
                    // previous last-execution time in the XML.
                    XmlMonitorIntegracaoWmsWriter.UpdateLastExecution(xmlNome, myExecutionTime);

                    Log.Information("Thread " + logDescricao + " - Processo finalizado - " + DateTime.Now.ToString());
                }
                catch (Exception e)
                {
                    // An Execute that blocks on a failed task surfaces as an AggregateException
                    // inside the invocation wrapper. Each of its inner errors is logged
                    // separately, going one level deeper into InnerException when one is present.
                    if (e.InnerException is AggregateException ae)
                    {
                        foreach (var exception in ae.InnerExceptions)
                        {
                            if (exception.InnerException == null)
                            {
                                Log.Error("Thread " + logDescricao + " - Error: " + exception.Message + " - " + DateTime.Now.ToString());
                            }
                            else
                            {
                                Log.Error("Thread " + logDescricao + " - Error: " + exception.InnerException.Message + " - " + DateTime.Now.ToString());
                            }
                            Log.Information(e.Data.ToString());
                            Log.Information(e.ToString());
                            Log.Information(e.StackTrace.ToString());
                        }
                    }
                    else
                    {
                        // Exceptions raised outside Invoke, such as the one GetToken throws, have
                        // no invocation wrapper; when they carry no inner exception, their own
                        // message is logged.
                        if (e.InnerException == null)
                        {
                            Log.Error("Thread " + logDescricao + " - Error: " + e.Message + " - " + DateTime.Now.ToString());
                        }
                        else
                        {
                            Log.Error("Thread " + logDescricao + " - Error: " + e.InnerException.Message + " - " + DateTime.Now.ToString());
                        }
                        Log.Information(e.Data.ToString());
                        Log.Information(e.ToString());
                        Log.Information(e.StackTrace.ToString());
                    }
                }
            }
            while (!SyncMonitor(logDescricao, xmlNome, classNome));
        }

        /// <summary>
        /// Posts the login and password from configuration and blocks on the result. Because the
        /// token is a static field, a refresh made by one thread serves every job. A null reply
        /// throws, and a failed request surfaces as the AggregateException that Result raises.
        /// </summary>
        public static void GetToken()
        {
            Log.Information("Efetuando autenticação. Aguarde...");

            // ExpandoObject gives the request body the two properties Usuario and Senha without
            // needing a declared type.
            dynamic autenticacao = new System.Dynamic.ExpandoObject();

            autenticacao.Usuario = ConfigurationManager.AppSettings["login"];
            autenticacao.Senha = ConfigurationManager.AppSettings["senha"];

            Token = JsonHttpClient.PostAsync<object, TokenViewModel>(new Uri(EndPoint + "seguranca/autenticar"), autenticacao).Result;

            if (Token == null)
            {
                throw new Exception("Ocorreu um problema na autenticação.");
            }

            Log.Information("Autenticação efetuada com sucesso!");
            // Only whether a token arrived is logged, never its value.
            Log.Information("Token: " + (string.IsNullOrEmpty(Token.Token) ? "" : "***"));
            Log.Information("Data de expiração: " + Token.Expiracao.ToString());
        }

        /// <summary>
        /// Waits until the job's next cycle and tells DoWork whether to stop: it returns true when
        /// the job's stop flag is set and false to run again. Each case locks the job's own object,
        /// so workers sleep and wake independently, and a long interval on one job never delays
        /// another.
        /// </summary>
        private static bool SyncMonitor(string logDescricao, string xmlNome, string classNome)
        {
            switch (classNome)
            {
                case "UnidadeJob":
                    lock (SyncUnidade)
                    {
                        // Checked before waiting because ShutDown may have pulsed while the job
                        // was executing, and that pulse is not remembered.
                        if (_stoppingUnidade)
                            return true;

                        // The interval, in milliseconds, is read from this job's XML entry on
                        // every cycle rather than once at start.
                        var millisecondsOfUnidade = XmlMonitorIntegracaoWmsWriter.GetMilliseconds(xmlNome);
                        // Subtracting the two readings of Now leaves about the configured interval
                        // as a TimeSpan; for example, 60000 milliseconds becomes roughly 00:01:00.
                        var nextRunOfUnidade = DateTime.Now.AddMilliseconds(millisecondsOfUnidade) - DateTime.Now;
                        Log.Information("Thread " + logDescricao + " - Próxima execução em: " + DateTime.Now.AddMilliseconds(millisecondsOfUnidade).ToString());
                        // Wait releases the lock while sleeping, which lets ShutDown take it to
                        // set the flag and pulse. It returns on that pulse or when the interval
                        // ends, with the lock held again.
                        Monitor.Wait(SyncUnidade, nextRunOfUnidade);

                        // Tells a stop request apart from a normal timeout after waking.
                        if (_stoppingUnidade)
                            return true;
                    }
                    break;
                // Every following case repeats this pattern with its own lock object and stop
                // flag.
                case "ControleIntegracaoJob":
                    lock (SyncControleIntegracao)
                    {
                        if (_stoppingControleIntegracao)
                            return true;

                        var millisecondsOfControleIntegracao = XmlMonitorIntegracaoWmsWriter.GetMilliseconds(xmlNome);
                        var nextRunOfControleIntegracao = DateTime.Now.AddMilliseconds(millisecondsOfControleIntegracao) - DateTime.Now;
                        Log.Information("Thread " + logDescricao + " - Próxima execução em: " + DateTime.Now.AddMilliseconds(millisecondsOfControleIntegracao).ToString());
                        Monitor.Wait(SyncControleIntegracao, nextRunOfControleIntegracao);

                        if (_stoppingControleIntegracao)
                            return true;
                    }
                    break;
                case "ClasseProdutoJob":
                    lock (SyncClasseProduto)
                    {
                        if (_stoppingClasseProduto)
                            return true;

                        var millisecondsOfClasseProduto = XmlMonitorIntegracaoWmsWriter.GetMilliseconds(xmlNome);
                        var nextRunOfClasseProduto = DateTime.Now.AddMilliseconds(millisecondsOfClasseProduto) - DateTime.Now;
                        Log.Information("Thread " + logDescricao + " - Próxima execução em: " + DateTime.Now.AddMilliseconds(millisecondsOfClasseProduto).ToString());
                        Monitor.Wait(SyncClasseProduto, nextRunOfClasseProduto);

                        if (_stoppingClasseProduto)
                            return true;
                    }
                    break;
                case "TipoOperacaoJob":
                    lock (SyncTipoOperacao)
                    {
                        if (_stoppingTipoOperacao)
                            return true;

                        var millisecondsOfTipoOperacao = XmlMonitorIntegracaoWmsWriter.GetMilliseconds(xmlNome);
                        var nextRunOfTipoOperacao = DateTime.Now.AddMilliseconds(millisecondsOfTipoOperacao) - DateTime.Now;
                        Log.Information("Thread " + logDescricao + " - Próxima execução em: " + DateTime.Now.AddMilliseconds(millisecondsOfTipoOperacao).ToString());
                        Monitor.Wait(SyncTipoOperacao, nextRunOfTipoOperacao);

                        if (_stoppingTipoOperacao)
                            return true;
                    }
                    break;
                case "TipoEstoqueJob":
                    lock (SyncTipoEstoque)
                    {
                        if (_stoppingTipoEstoque)
                            return true;

                        var millisecondsOfTipoEstoque = XmlMonitorIntegracaoWmsWriter.GetMilliseconds(xmlNome);
                        var nextRunOfTipoEstoque = DateTime.Now.AddMilliseconds(millisecondsOfTipoEstoque) - DateTime.Now;
                        Log.Information("Thread " + logDescricao + " - Próxima execução em: " + DateTime.Now.AddMilliseconds(millisecondsOfTipoEstoque).ToString());
                        Monitor.Wait(SyncTipoEstoque, nextRunOfTipoEstoque);

                        if (_stoppingTipoEstoque)
                            return true;
                    }
                    break;
                // Here, as for BatimentoSaldo and AcertoEstoque, the stop flag is public, so code
                // outside this class can also read or set it. A worker already waiting still wakes
                // early only on a pulse of this lock.
                case "ProdutoFilialEstoqueJob":
                    lock (SyncProdutoFilialEstoque)
                    {
                        if (_stoppingProdutoFilialEstoque)
                            return true;

                        var millisecondsOfProdutoFilialEstoque = XmlMonitorIntegracaoWmsWriter.GetMilliseconds(xmlNome);
                        var nextRunOfProdutoFilialEstoque = DateTime.Now.AddMilliseconds(millisecondsOfProdutoFilialEstoque) - DateTime.Now;
                        Log.Information("Thread " + logDescricao + " - Próxima execução em: " + DateTime.Now.AddMilliseconds(millisecondsOfProdutoFilialEstoque).ToString());
                        Monitor.Wait(SyncProdutoFilialEstoque, nextRunOfProdutoFilialEstoque);

                        if (_stoppingProdutoFilialEstoque)
                            return true;
                    }
                    break;
                case "BatimentoSaldoJob":
                    lock (SyncBatimentoSaldo)
                    {
                        if (_stoppingBatimentoSaldo)
                            return true;

                        var millisecondsOfBatimentoSaldo = XmlMonitorIntegracaoWmsWriter.GetMilliseconds(xmlNome);
                        var nextRunOfBatimentoSaldo = DateTime.Now.AddMilliseconds(millisecondsOfBatimentoSaldo) - DateTime.Now;
                        Log.Information("Thread " + logDescricao + " - Próxima execução em: " + DateTime.Now.AddMilliseconds(millisecondsOfBatimentoSaldo).ToString());
                        Monitor.Wait(SyncBatimentoSaldo, nextRunOfBatimentoSaldo);

                        if (_stoppingBatimentoSaldo)
                            return true;
                    }
                    break;
                case "DocumentoEntradaJob":
                    lock (SyncDocumentoEntrada)
                    {
                        if (_stoppingDocumentoEntrada)
                            return true;

                        var millisecondsOfDocumentoEntrada = XmlMonitorIntegracaoWmsWriter.GetMilliseconds(xmlNome);
                        var nextRunOfDocumentoEntrada = DateTime.Now.AddMilliseconds(millisecondsOfDocumentoEntrada) - DateTime.Now;
                        Log.Information("Thread " + logDescricao + " - Próxima execução em: " + DateTime.Now.AddMilliseconds(millisecondsOfDocumentoEntrada).ToString());
                        Monitor.Wait(SyncDocumentoEntrada, nextRunOfDocumentoEntrada);

                        if (_stoppingDocumentoEntrada)
                            return true;
                    }
                    break;
                case "ConferenciaEntradaJob":
                    lock (SyncConferenciaEntrada)
                    {
                        if (_stoppingConferenciaEntrada)
                            return true;

                        var millisecondsOfConferenciaEntrada = XmlMonitorIntegracaoWmsWriter.GetMilliseconds(xmlNome);
                        var nextRunOfConferenciaEntrada = DateTime.Now.AddMilliseconds(millisecondsOfConferenciaEntrada) - DateTime.Now;
                        Log.Information("Thread " + logDescricao + " - Próxima execução em: " + DateTime.Now.AddMilliseconds(millisecondsOfConferenciaEntrada).ToString());
                        Monitor.Wait(SyncConferenciaEntrada, nextRunOfConferenciaEntrada);

                        if (_stoppingConferenciaEntrada)
                            return true;
                    }
                    break;
                case "MontagemCargaExcluidasJob":
                    lock (SyncMontagemCargaExcluidas)
                    {
                        if (_stoppingMontagemCargaExcluidas)
                            return true;

                        var millisecondsOfMontagemCargaExcluidas = XmlMonitorIntegracaoWmsWriter.GetMilliseconds(xmlNome);
                        var nextRunOfMontagemCargaExcluidas = DateTime.Now.AddMilliseconds(millisecondsOfMontagemCargaExcluidas) - DateTime.Now;
                        Log.Information("Thread " + logDescricao + " - Próxima execução em: " + DateTime.Now.AddMilliseconds(millisecondsOfMontagemCargaExcluidas).ToString());
                        Monitor.Wait(SyncMontagemCargaExcluidas, nextRunOfMontagemCargaExcluidas);

                        if (_stoppingMontagemCargaExcluidas)
                            return true;
                    }
                    break;
                case "AcertoEstoqueJob":
                    lock (SyncAcertoEstoque)
                    {
                        if (_stoppingAcertoEstoque)
                            return true;

                        var millisecondsOfAcertoEstoque = XmlMonitorIntegracaoWmsWriter.GetMilliseconds(xmlNome);
                        var nextRunOfAcertoEstoque = DateTime.Now.AddMilliseconds(millisecondsOfAcertoEstoque) - DateTime.Now;
                        Log.Information("Thread " + logDescricao + " - Próxima execução em: " + DateTime.Now.AddMilliseconds(millisecondsOfAcertoEstoque).ToString());
                        Monitor.Wait(SyncAcertoEstoque, nextRunOfAcertoEstoque);

                        if (_stoppingAcertoEstoque)
                            return true;
                    }
                    break;
                case "RetornoNotaVendasJob":
                    lock (SyncRetornoNotaVendas)
                    {
                        if (_stoppingRetornoNotaVendas)
                            return true;

                        var millisecondsOfRetornoNotaVendas = XmlMonitorIntegracaoWmsWriter.GetMilliseconds(xmlNome);
                        var nextRunOfRetornoNotaVendas = DateTime.Now.AddMilliseconds(millisecondsOfRetornoNotaVendas) - DateTime.Now;
                        Log.Information("Thread " + logDescricao + " - Próxima execução em: " + DateTime.Now.AddMilliseconds(millisecondsOfRetornoNotaVendas).ToString());
                        Monitor.Wait(SyncRetornoNotaVendas, nextRunOfRetornoNotaVendas);

                        if (_stoppingRetornoNotaVendas)
                            return true;
                    }
                    break;
                case "ConferenciaSaidaJob":
                    lock (SyncConferenciaSaida)
                    {
                        if (_stoppingConferenciaSaida)
                            return true;

                        var millisecondsOfConferenciaSaida = XmlMonitorIntegracaoWmsWriter.GetMilliseconds(xmlNome);
                        var nextRunOfConferenciaSaida = DateTime.Now.AddMilliseconds(millisecondsOfConferenciaSaida) - DateTime.Now;
                        Log.Information("Thread " + logDescricao + " - Próxima execução em: " + DateTime.Now.AddMilliseconds(millisecondsOfConferenciaSaida).ToString());
                        Monitor.Wait(SyncConferenciaSaida, nextRunOfConferenciaSaida);

                        if (_stoppingConferenciaSaida)
                            return true;
                    }
                    break;
                case "AtualizarEstoqueJob":
                    lock (SyncAtualizarEstoque)
                    {
                        if (_stoppingAtualizarEstoque)
                            return true;

                        var millisecondsOfAtualizarEstoque = XmlMonitorIntegracaoWmsWriter.GetMilliseconds(xmlNome);
                        var nextRunOfAtualizarEstoque = DateTime.Now.AddMilliseconds(millisecondsOfAtualizarEstoque) - DateTime.Now;
                        Log.Information("Thread " + logDescricao + " - Próxima execução em: " + DateTime.Now.AddMilliseconds(millisecondsOfAtualizarEstoque).ToString());
                        Monitor.Wait(SyncAtualizarEstoque, nextRunOfAtualizarEstoque);

                        if (_stoppingAtualizarEstoque)
                            return true;
                    }
                    break;
                case "ConferirItemJob":
                    lock (SyncConferirItem)
                    {
                        if (_stoppingConferirItem)
                            return true;

                        var millisecondsOfConferirItem = XmlMonitorIntegracaoWmsWriter.GetMilliseconds(xmlNome);
                        var nextRunOfConferirItem = DateTime.Now.AddMilliseconds(millisecondsOfConferirItem) - DateTime.Now;
                        Log.Information("Thread " + logDescricao + " - Próxima execução em: " + DateTime.Now.AddMilliseconds(millisecondsOfConferirItem).ToString());
                        Monitor.Wait(SyncConferirItem, nextRunOfConferirItem);

                        if (_stoppingConferirItem)
                            return true;
                    }
                    break;
                // Both variants share one lock and one stop flag, matching the single RetirarItem
                // thread that StartUp creates.
                case "RetirarItemJob":
                case "RetirarItemBoxJob":
                    lock (SyncRetirarItem)
                    {
                        if (_stoppingRetirarItem)
                            return true;

                        var millisecondsOfRetirarItem = XmlMonitorIntegracaoWmsWriter.GetMilliseconds(xmlNome);
                        var nextRunOfRetirarItem = DateTime.Now.AddMilliseconds(millisecondsOfRetirarItem) - DateTime.Now;
                        Log.Information("Thread " + logDescricao + " - Próxima execução em: " + DateTime.Now.AddMilliseconds(millisecondsOfRetirarItem).ToString());
                        Monitor.Wait(SyncRetirarItem, nextRunOfRetirarItem);

                        if (_stoppingRetirarItem)
                            return true;
                    }
                    break;
            }
            // Reached after a normal timeout, or at once for a class name with no case, which
            // would make DoWork loop again without waiting; every name StartUp passes has a case.
            return false;
        }

        /// <summary>
        /// Fetches one integration parameter from the endpoint without caching, blocking on the
        /// result. An undefined integrator id is only logged, and the request is still sent.
        /// Returns an empty string when the service reports an error; a "Nenhum registro
        /// encontrado." error is treated as an ordinary missing value and is not logged as an
        /// error.
        /// </summary>
        public static string ObterParametroIntegracao(int oidIntegrador, string nomeInterno)
        {
            if (!Enum.IsDefined(typeof(TipoIntegracaoSistema), oidIntegrador))
            {
                Log.Error(String.Format("Erro ao obter o parameto {0}: Foi passado OidIntegracao inválido [{1}]", nomeInterno, oidIntegrador));
            }

            string parametro = "";
            // Token must already be set, since its value goes into the query string. nomeInterno
            // is appended as given, so it must not contain characters that need URL escaping.
            var parametroViewModel = JsonHttpClient.GetAsync<ResponseViewModel<ParametrizacaoIntegracaoTerceirosViewModel>>(new Uri(EndPoint + "Configuracao/ObterParametrizacaoIntegracaoTerceiros?token=" + Token.Token + "&oidIntegrador=" + oidIntegrador + "&nomeInterno=" + nomeInterno), "application/json").Result;
            if (parametroViewModel.HasError)
            {
                if (!parametroViewModel.Error.UserMessage.Contains("Nenhum registro encontrado."))
                {
                    Log.Error("Erro ao obter o parameto " + nomeInterno + ": " + parametroViewModel.Error.UserMessage);
                }
            }
            else
            {
                parametro = parametroViewModel.Data.Valor;
            }
            // Logs the value together with any error message, so a missing parameter shows as ''
            // followed by the service's message.
            Log.Information("Parâmetro " + nomeInterno + " = '" + parametro + "'   " + parametroViewModel.Error?.UserMessage);
            return parametro;
        }

        /// <summary>
        /// Cached lookup, called in StartUp before the threads start. The whole lookup, including
        /// the remote call on a miss, runs under the cache lock, so concurrent callers wait for
        /// each other.
        /// </summary>
        public static string ParametroIntegracaoObterCache(int oidIntegrador, string nomeInterno)
        {
            string parametro = String.Empty;

            lock (CacheParametroIntegracao)
            {
                // Once the clear time has passed, every entry is cleared and the next clear is
                // scheduled 10 minutes from now.
                if (DateTime.Now >= HoraLimparCache)
                {
                    CacheParametroIntegracao.Clear();
                    HoraLimparCache = DateTime.Now.AddMinutes(10);
                    Log.Information("Limpou cache parâmetros");
                }

                // The name is trimmed and upper-cased, so " versao_wms_inovatech " with id 7 and
                // "VERSAO_WMS_INOVATECH" with id 7 share the key <VERSAO_WMS_INOVATECH|7>. The id
                // keeps the same name apart for different integrators.
                var key = "<" + nomeInterno.Trim().ToUpper() + "|" + oidIntegrador.ToString() + ">";
                if (!CacheParametroIntegracao.TryGetValue(key, out parametro))
                {
                    // Empty results are stored too, so a missing parameter is not requested again
                    // until the next clear.
                    parametro = ObterParametroIntegracao(oidIntegrador, nomeInterno);
                    try
                    {
                        // Any exception from Add is ignored, and the fetched value is still
                        // returned.
                        CacheParametroIntegracao.Add(key, parametro);
                    }
                    catch { }
                }
                else
                {
                    Log.Information("Parâmetro [" + nomeInterno + "] = [" + parametro + "] - Cache  ");
                }
            }

            return parametro;
        }

        /// <summary>
        /// Standard component cleanup: it disposes the designer container only when called from
        /// Dispose(), then lets ServiceBase release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the container and names the service Main; the constructor calls it before
        /// storing any run flag.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Main";
        }
    }
}
