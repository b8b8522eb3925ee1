/*
 * Pulls product-class records from a paged HTTP API into the integration table
 * TB_WMSINTERF_CLASSE_PRODUTO, after first reporting the table's rows that have status 'ER'.
 * Execute runs the phases in that order: ConsultarDadosComErrosTabelaIntegracao sends each errored
 * row to ControleIntegracaoWriter and moves the reported ones to 'ME', then ObterDadosApi gathers
 * every page and ImportarDadosTabelaIntegracao replaces each code's row. A static flag makes a
 * call that arrives during a run return without doing anything. The explicit interface members
 * only forward to the static methods.
 */
using Dapper;
using GalraRo.MonitorIntegracaoWMS.Entities;
using GalraRo.MonitorIntegracaoWMS.Enums;
using GalraRo.MonitorIntegracaoWMS.Helpers;
using GalraRo.MonitorIntegracaoWMS.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;

namespace GalraRo.MonitorIntegracaoWMS.Jobs
{
    public class ClasseProdutoJob : IJob<ClasseProdutoViewModel>
    {
        /// <summary>
        /// Static, so every instance sees the same flag; it is true only between the start of
        /// Execute's try block and its finally.
        /// </summary>
        static bool Processando;

        void IJob<ClasseProdutoViewModel>.Execute()
        {
            Execute();
        }

        List<ClasseProdutoViewModel> IJob<ClasseProdutoViewModel>.ObterDadosApi()
        {
            return ObterDadosApi();
        }

        void IJob<ClasseProdutoViewModel>.ImportarDadosTabelaIntegracao(IEnumerable<ClasseProdutoViewModel> dados)
        {
            ImportarDadosTabelaIntegracao(dados);
        }

        void IJob<ClasseProdutoViewModel>.ConsultarDadosComErrosTabelaIntegracao()
        {
            ConsultarDadosComErrosTabelaIntegracao();
        }

        public static void Execute()
        {
            if (!Processando)
            {
                try
                {
                    Processando = true;

                    // Runs before the import because the import deletes and reinserts rows by
                    // code, which would replace an 'ER' row before it could be reported.
                    ConsultarDadosComErrosTabelaIntegracao();

                    ImportarDadosTabelaIntegracao(ObterDadosApi());

                }
                catch
                {
                    throw;
                }

                finally
                {
                    // Reset in finally, so a run that throws and rethrows does not leave later
                    // calls skipped forever.
                    Processando = false;
                }
            }
        }

        public static List<ClasseProdutoViewModel> ObterDadosApi()
        {
            var classeProdutos = new List<ClasseProdutoViewModel>();

            // Sent as the atualizadoAPartirDe query value, together with the page number and the
            // pageSize app setting.
            var lastExecution = XmlMonitorIntegracaoWmsWriter.GetLastExecution("ClasseProduto");
            int numeroPagina = 1;

            // When this cached parameter is anything but "S", no request is made and an empty list
            // is returned, so the import writes nothing.
            if (Main.ParametroIntegracaoObterCache((int)TipoIntegracaoEnum.ClasseProduto, "INTEGRACAO_CLASSE_PRODUTO_ENVIAR_CLASSE") == "S")
            {
                while (true)
                {

                    // Blocks on Result; the page number starts at 1 and goes up by one per page
                    // fetched.
                    var response = JsonHttpClient.GetAsync<ResponseViewModel<PageMessageViewModel<ClasseProdutoViewModel>>>(
                        new Uri(Main.EndPoint + "classeProduto?token=" + Main.Token.Token + "&Codigo=&Descricao=&Analitico=true&atualizadoAPartirDe=" + lastExecution + "&numeroPagina=" + numeroPagina + "&tamanhoPagina=" + ConfigurationManager.AppSettings["pageSize"]),
                            "application/json").Result;
                    if (response == null)
                    {
                        Log.Error("Classe de produto: não obteve resposta do servidor");
                        break;
                    }

                    // Any of these ends the loop, but only HasError is logged; pages already added
                    // are kept, so if pages 1 and 2 succeed and page 3 errors, the two earlier
                    // pages are still returned and imported.
                    if (response.HasError || response.Data.PageCount == 0 || !response.Data.Entities.Any())
                    {
                        if (!response.HasError)
                            break;

                        Log.Error("Classe de produto: " + response.Error.UserMessage);
                        break;
                    }

                    classeProdutos.AddRange(response.Data.Entities);

                    // The server's IsLastPage flag is the normal exit; without it the loop keeps
                    // requesting the next page.
                    if (response.Data.IsLastPage)
                    {
                        break;
                    }
                    else
                    {
                        numeroPagina++;
                    }
                }
            }

            return classeProdutos;
        }

        public static void ImportarDadosTabelaIntegracao(IEnumerable<ClasseProdutoViewModel> dados)
        {
            using (var conn = new SqlConnection(Main.ConnectionString))
            {
                foreach (var classeProduto in dados)
                {
                    try
                    {
                        // Delete then insert replaces any existing row for the trimmed code; the
                        // two commands run separately, so if the insert throws, the catch records
                        // the error after the delete has already run.
                        conn.Execute("DELETE FROM TB_WMSINTERF_CLASSE_PRODUTO WHERE (CP_CODIGO = @idClasse)", new { idClasse = classeProduto.Codigo.Trim() });
                        // The code is trimmed on both ends and reused as COD_ERP, the description
                        // only at its end; each row starts in the not-yet-processed status with an
                        // empty error text.
                        conn.Execute(@"INSERT INTO TB_WMSINTERF_CLASSE_PRODUTO (CP_CODIGO, CP_DESCRICAO, STATUS, DESC_ERRO, COD_ERP)
                                       VALUES (@CP_CODIGO,@CP_DESCRICAO,@STATUS,@DESC_ERRO,@COD_ERP)",
                            new
                            {
                                CP_CODIGO = classeProduto.Codigo.Trim(),
                                CP_DESCRICAO = classeProduto.Descricao.TrimEnd(),
                                STATUS = StatusTI.NaoProcesadoWMS.ToDescriptionString(),
                                DESC_ERRO = "",
                                COD_ERP = classeProduto.Codigo.Trim()
                            });
                    }
                    catch (Exception exe)
                    {
                        // Caught per record, so one failing code is logged and saved as an error
                        // while the remaining records still import.
                        Log.Error("Ocorreu erro ao gravar a classe de produto: " + classeProduto.Codigo + " - Erro: " + exe.Message);
                        Log.Information(exe.Data.ToString());
                        Log.Information(exe.ToString());
                        Log.Information(exe.StackTrace.ToString());
                        ControleIntegracaoWriter.Save((int)TipoIntegracaoEnum.ClasseProduto, classeProduto.Codigo, "", (int)StatusTI.Erro, (int)TipoOperacaoEnum.Inclusao, 0, exe.Message, "", "");
                    }
                }
            }
        }

        public static void ConsultarDadosComErrosTabelaIntegracao()
        {
            using (var conn = new SqlConnection(Main.ConnectionString))
            {
                // Untyped Dapper query, so COD_ERP and DESC_ERRO are read from dynamic rows.
                var classeProduto = conn.Query(@"SELECT COD_ERP, DESC_ERRO
                                               FROM TB_WMSINTERF_CLASSE_PRODUTO
                                               WHERE (STATUS = 'ER')");
                var naoReportados = new List<string>();

                foreach (var registro in classeProduto)
                {
                    try
                    {
                        ControleIntegracaoWriter.Save((int)TipoIntegracaoEnum.ClasseProduto, registro.COD_ERP, "", (int)StatusTI.Erro, (int)TipoOperacaoEnum.Inclusao, 0, registro.DESC_ERRO, "", "");
                    }
                    catch
                    {
                        Log.Error("Ocorreu erro ao reportar erro de importação de classe de produto: " + registro.COD_ERP + " - Erro: " + registro.DESC_ERRO);
                        // Codes whose report failed are kept out of the UPDATE below, so they stay
                        // 'ER' and are reported again on the next run.
                        naoReportados.Add(registro.COD_ERP);
                    }
                }

                // marca os dados com erro como Processados, menos os que não foram reportados
                conn.Execute(@"UPDATE TB_WMSINTERF_CLASSE_PRODUTO
                                     SET STATUS = 'ME'
                                     WHERE (STATUS = 'ER') AND (COD_ERP NOT IN @naoReportados)", new { naoReportados });
            }
        }
    }
}
