/*
 * Pulls operation types from a remote API page by page, derives a plus or minus sign for each one,
 * and writes them into the TB_WMSINTERF_MOTIVOS_ACERTO integration table. Execute first sweeps
 * rows flagged with a WMS error, moving each to a second error status and reporting it through
 * ControleIntegracaoWriter. It then fetches and imports new data. Every record is handled in its
 * own transaction on a connection that is opened and closed per item, so one failure does not stop
 * the rest. Records with no derivable sign are reported as errors and never written.
 */
using Dapper;
using Serilog;
using GalraRo.MonitorIntegracaoWMS.Enums;
using GalraRo.MonitorIntegracaoWMS.Helpers;
using GalraRo.MonitorIntegracaoWMS.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;

namespace GalraRo.MonitorIntegracaoWMS.Jobs
{
    public class TipoOperacaoJob : IJob<TipoOperacaoViewModel>
    {
        /// <summary>
        /// The explicit interface members only forward to the static methods, so the job can run
        /// through IJob or be called statically.
        /// </summary>
        void IJob<TipoOperacaoViewModel>.Execute()
        {
            Execute();
        }

        List<TipoOperacaoViewModel> IJob<TipoOperacaoViewModel>.ObterDadosApi()
        {
            return ObterDadosApi();
        }

        void IJob<TipoOperacaoViewModel>.ImportarDadosTabelaIntegracao(IEnumerable<TipoOperacaoViewModel> dados)
        {
            ImportarDadosTabelaIntegracao(dados);
        }

        void IJob<TipoOperacaoViewModel>.ConsultarDadosComErrosTabelaIntegracao()
        {
            ConsultarDadosComErrosTabelaIntegracao();
        }

        public static void Execute()
        {
            // The error sweep runs before the import. It only touches ProcessadoComErroWMS rows,
            // while the import writes NaoProcesadoWMS rows.
            ConsultarDadosComErrosTabelaIntegracao();

            ImportarDadosTabelaIntegracao(ObterDadosApi());
        }

        public static List<TipoOperacaoViewModel> ObterDadosApi()
        {
            var dados = new List<TipoOperacaoViewModel>();

            // The last recorded run time for "TipoOperacao" becomes the atualizadoAPartirDe
            // filter, so only records changed since then are requested. Nothing in this class
            // writes that time.
            var dataUltimaExecucao = XmlMonitorIntegracaoWmsWriter.GetLastExecution("TipoOperacao");
            // The value is appended to the URL as read from config, with no parsing or default.
            var tamanhoPagina = ConfigurationManager.AppSettings["pageSize"];
            var numeroPagina = 1;
                        
            // Pages are requested from 1 upward until a null response, an error, an empty page or
            // IsLastPage ends the loop.
            while (true)
            {
                // Result blocks the calling thread until the HTTP call finishes.
                var apiResponse = JsonHttpClient.GetAsync<ResponseViewModel<PageMessageViewModel<TipoOperacaoViewModel>>>(
                    new Uri(Main.EndPoint + "tipoOperacao?token=" + Main.Token.Token + "&AceitaLancamento=true" + "&tpOIntegracao=" + ((int)TpoIntegracao.WmsUtilizaIntegracao).ToString() + "&atualizadoAPartirDe=" + dataUltimaExecucao.ToString() + "&numeroPagina="+ numeroPagina.ToString() +"&tamanhoPagina=" + tamanhoPagina),
                    "application/json").Result;

                if (apiResponse == null)
                {
                    Log.Error("Tipo operação: não obteve resposta do servidor");
                    break;
                }

                if (apiResponse.HasError || apiResponse.Data.PageCount == 0 || !apiResponse.Data.Entities.Any())
                {
                    // An error whose message is "Nenhum registro encontrado." is treated as a
                    // normal end of data, just like an empty page without error. Neither case is
                    // logged.
                    if (!apiResponse.HasError || apiResponse.Error.UserMessage.Equals("Nenhum registro encontrado."))
                        break;

                    Log.Error("Tipo operação: " + apiResponse.Error.UserMessage);
                    break;
                }

                // Entities from all pages are accumulated and returned together once the loop
                // ends.
                dados.AddRange(apiResponse.Data.Entities);

                if (apiResponse.Data.IsLastPage)
                    break;

                numeroPagina = numeroPagina + 1;
            }

            return dados;
        }

        public static void ImportarDadosTabelaIntegracao(IEnumerable<TipoOperacaoViewModel> dados)
        {
            // One connection object is reused for every record. It is opened and closed around
            // each record's transaction.
            using (var conn = new SqlConnection(Main.ConnectionString))
            {
                foreach (var tipoOperacao in dados)
                {
                    // The sign becomes MA_OPERACAO. An empty result means the record cannot be
                    // written.
                    var sinal = ObterSinal(tipoOperacao.HierarquiaMascara, tipoOperacao.Oid);

                    if (string.IsNullOrEmpty(sinal)) {
                        var msg = $"Tipo operação: Não foi possível obter o sinal para o tipo operação [{tipoOperacao.HierarquiaMascara}]";
                        Log.Error(msg);
                        // Failures of the control write are swallowed so the remaining records
                        // still get processed.
                        try {
                            ControleIntegracaoWriter.Save(
                                (int)TipoIntegracaoSistema.Wms, 
                                tipoOperacao.Codigo,
                                string.Empty, 
                                (int)OperacaoIntegracaoSistema.CadastroMotivoAcertoEstoque, 
                                (int)StatusTI.ProcessadoComErroWMS,
                                0, 
                                msg,
                                "",
                                ""
                             );
                        }catch{}
                        continue;
                    }

                    conn.Open();

                    var transaction = conn.BeginTransaction();

                    try
                    {                        
                        // The pending row with the same code is deleted before the insert, so a
                        // re-import replaces an unprocessed row instead of duplicating it. Rows in
                        // any other status are left alone.
                        conn.Execute("DELETE FROM TB_WMSINTERF_MOTIVOS_ACERTO WHERE MA_CODIGO = @Codigo AND STATUS = @Status", new { Codigo = tipoOperacao.Codigo, Status = StatusTI.NaoProcesadoWMS.ToDescriptionString() }, transaction);
                        conn.Execute("INSERT INTO TB_WMSINTERF_MOTIVOS_ACERTO (MA_CODIGO, MA_DESCRICAO,MA_OPERACAO, STATUS) VALUES (@Codigo,@Descricao,@Operacao,@Status)", new { Codigo = tipoOperacao.Codigo, Descricao = tipoOperacao.Nome, Operacao = sinal, Status = StatusTI.NaoProcesadoWMS.ToDescriptionString() }, transaction);

                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        // The record is logged and reported to integration control with
                        // ProcessadoComErroWMS, then rolled back. Each step swallows its own
                        // exceptions so the loop continues with the next record.
                        try{
                            var msg = $"Tipo operação: Ocorreu erro ao gravar o tipoOperacao Oid: {tipoOperacao.Oid.ToString()} - Erro: {e.Message}\n{e}";
                            Log.Error(msg);
                            ControleIntegracaoWriter.Save(
                                (int)TipoIntegracaoSistema.Wms, 
                                tipoOperacao.Codigo,
                                string.Empty, 
                                (int)OperacaoIntegracaoSistema.CadastroMotivoAcertoEstoque, 
                                (int)StatusTI.ProcessadoComErroWMS,
                                0, 
                                msg,
                                "",
                                ""
                             );
                        }catch{}
                        try
                        {
                            transaction.Rollback();
                        }
                        catch (Exception)
                        {
                        }
                    }
                    finally
                    {
                        // Closing here lets the next iteration call Open again on the same
                        // connection.
                        conn.Close();
                    }
                }
            }
        }

        public static void ConsultarDadosComErrosTabelaIntegracao()
        {
            using (var conn = new SqlConnection(Main.ConnectionString))
            {
                // Dapper opens and closes the still-closed connection for this query and buffers
                // the rows, so the loop can open it again per item.
                var dados = conn.Query("Select * FROM TB_WMSINTERF_MOTIVOS_ACERTO (NOLOCK) where STATUS = @Status", new { Status = StatusTI.ProcessadoComErroWMS.ToDescriptionString() });

                foreach (var item in dados)
                {
                    conn.Open();
                    var transaction = conn.BeginTransaction();
                    try
                    {
                        // Filtering on both status and code makes the update a no-op when the row
                        // has already moved. A return of 0 then skips the report.
                        var retorno = conn.Execute("UPDATE TB_WMSINTERF_MOTIVOS_ACERTO set STATUS = @StatusAlterar where STATUS = @StatusBuscar AND MA_CODIGO = @Codigo", 
                                                    new { StatusAlterar = StatusTI.ProcessadoComErroMU.ToDescriptionString(), StatusBuscar = StatusTI.ProcessadoComErroWMS.ToDescriptionString(), Codigo = item.MA_CODIGO.ToString() },
                                                    transaction);

                        if (retorno > 0)
                        {
                            var resultAdd = ControleIntegracaoWriter.Save(
                                                (int)TipoIntegracaoSistema.Wms,
                                                item.MA_CODIGO.ToString(),
                                                string.Empty,
                                                (int)OperacaoIntegracaoSistema.CadastroMotivoAcertoEstoque,
                                                (int)StatusTI.ProcessadoComErroMU,
                                                0,
                                                item.DESC_ERRO != null ? item.DESC_ERRO.ToString() : string.Empty,
                                                "",
                                                ""
                                            );

                            // The status change is committed only when the control write succeeds.
                            // Otherwise it is rolled back, so the row stays ProcessadoComErroWMS
                            // and is picked up again on the next run.
                            if (!resultAdd.HasError)
                                transaction.Commit();

                            if (resultAdd.HasError)
                            {
                                Log.Error("Tipo operação: Ocorreu erro ao enviar erro para controle integração. " + resultAdd.Error);
                                transaction.Rollback();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Tipo operação: " + ex.Message + "\n" + ex);
                        transaction.Rollback();
                    }
                    finally
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// The sign comes from the first character of the hierarchy mask. For example, "1.02" gives
        /// "+" and "3.01" gives "-". "9.x" is resolved through two API lookups. Any other first
        /// character, such as "4", or an empty mask gives an empty string.
        /// </summary>
        private static string ObterSinal(string hierarquiaTpO, int oidTipoOperacao)
        {
            var sinal = string.Empty;
            if (string.IsNullOrEmpty(hierarquiaTpO))
                return sinal;

            // Contains on a one-character substring tests whether that digit is in the set.
            if ("167".Contains(hierarquiaTpO.Substring(0, 1)))
                sinal = "+";

            if ("238".Contains(hierarquiaTpO.Substring(0, 1)))
                sinal = "-";

            if (!string.IsNullOrEmpty(sinal))
                return sinal;

            // Only masks starting with "9" go on to the API lookups. Everything else without a
            // sign returns empty here.
            if (hierarquiaTpO.Substring(0, 1) != "9")
                return sinal;

            var tipoOperacaoPai = string.Empty;
            var tipoOperacaoFilha = string.Empty;
            // Both lookups ask ObterIntegracao for this operation type's linked type: the first
            // for inbound transfer, kept as pai, and the second for outbound transfer, kept as
            // filha. A null, error or empty response leaves the value empty.
            var result = JsonHttpClient.GetAsync<ResponseViewModel<string>>(
                new Uri(Main.EndPoint + "tipoOperacao/ObterIntegracao?token=" + Main.Token.Token + "&tipoOperacao=" + oidTipoOperacao.ToString() + "&tpOIntegracao=" + ((int)TpoIntegracao.TpoParaEntradaPorTransferencia).ToString()),
                "application/json").Result;

            if (result != null && !result.HasError && !string.IsNullOrEmpty(result.Data))
                tipoOperacaoPai = result.Data;

            result = JsonHttpClient.GetAsync<ResponseViewModel<string>>(
                new Uri(Main.EndPoint + "tipoOperacao/ObterIntegracao?token=" + Main.Token.Token + "&tipoOperacao=" + oidTipoOperacao.ToString() + "&tpOIntegracao=" + ((int)TpoIntegracao.TpoParaSaidaPorTransferência).ToString()),
                "application/json").Result;

            if (result != null && !result.HasError && !string.IsNullOrEmpty(result.Data))
                tipoOperacaoFilha = result.Data;

            // A "9" type with an inbound-transfer link but no outbound-transfer link counts as an
            // outflow. With neither link it counts as an inflow. When an outbound-transfer link is
            // present the result stays empty, so the record is rejected.
            if (string.IsNullOrEmpty(tipoOperacaoFilha) && !string.IsNullOrEmpty(tipoOperacaoPai))
                sinal = "-";

            if (string.IsNullOrEmpty(tipoOperacaoFilha) && string.IsNullOrEmpty(tipoOperacaoPai))
                sinal = "+";

            return sinal;
        }
    }
}
