/*
 * Fetches deleted load assemblies from a paged HTTP endpoint, writes each one as a cancellation
 * request row in TB_WMSINTERF_SOL_CANCELAMENTO, and reports rows the WMS side has already
 * processed or rejected back through ControleIntegracaoWriter. Execute runs the steps in a fixed
 * order under a shared lock. It reports error rows, then success rows, and only then fetches and
 * imports new API data. A static flag read at the start of each run decides whether document
 * numbers and series are zero-padded, so it must be set before the import runs. Each database step
 * opens its own SqlConnection from Main.ConnectionString.
 */
using GalraRo.MonitorIntegracaoWMS.Enums;
using GalraRo.MonitorIntegracaoWMS.Helpers;
using GalraRo.MonitorIntegracaoWMS.Models;
using Dapper;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;

namespace GalraRo.MonitorIntegracaoWMS.Jobs
{
    /// <summary>
    /// The explicit interface members only forward to the public static methods, so calls through
    /// IJob or ISuccessQuery and direct static calls run the same code and share the same static
    /// flag.
    /// </summary>
    public class MontagemCargaExcluidasJob : IJob<MontagemCargaExcluidaViewModel>, ISuccessQuery
    {
        /// <summary>
        /// Shared by every instance and set only in Execute; when true, document numbers are padded
        /// to 10 digits and series to 3, and the ERP deposit code is written as null instead of an
        /// empty string.
        /// </summary>
        private static volatile bool versaoBoxInovatec;

        void IJob<MontagemCargaExcluidaViewModel>.Execute()
        {
            Execute();
        }

        List<MontagemCargaExcluidaViewModel> IJob<MontagemCargaExcluidaViewModel>.ObterDadosApi()
        {
            return ObterDadosApi();
        }

        void IJob<MontagemCargaExcluidaViewModel>.ImportarDadosTabelaIntegracao(IEnumerable<MontagemCargaExcluidaViewModel> dados)
        {
            ImportarDadosTabelaIntegracao(dados);
        }

        void IJob<MontagemCargaExcluidaViewModel>.ConsultarDadosComErrosTabelaIntegracao()
        {
            ConsultarDadosComErrosTabelaIntegracao();
        }

        void ISuccessQuery.ConsultarDadosComSucessosTabelaIntegracao()
        {
            ConsultarDadosComSucessosTabelaIntegracao();
        }

        public static void Execute()
        {
            // Holding this lock for the whole run keeps two runs from changing the static flag or
            // the same cancellation rows at the same time.
            lock (Main.SyncMontagemCargaExcluidas)
            {
                // The parameter is upper-cased and trimmed before the comparison, so a value such
                // as " box " also turns padding on.
                versaoBoxInovatec = Main.ParametroIntegracaoObterCache((int)TipoIntegracaoSistema.Wms, "VERSAO_WMS_INOVATECH").ToUpper().Trim() == "BOX";

                // The status reporting runs before the import, so these two queries only see rows
                // that already existed when the run started.
                ConsultarDadosComErrosTabelaIntegracao();
                ConsultarDadosComSucessosTabelaIntegracao();
                ImportarDadosTabelaIntegracao(ObterDadosApi());
            }
        }

        /// <summary>
        /// Requests pages from 1 upward, with the page size taken from appSettings "pageSize". It
        /// stops on a null response, an API error, an empty page or the last page, and keeps
        /// whatever earlier pages returned. For example, if pages 1 and 2 succeed and page 3
        /// errors, the result holds the entities from pages 1 and 2.
        /// </summary>
        public static List<MontagemCargaExcluidaViewModel> ObterDadosApi()
        {
            var result = new List<MontagemCargaExcluidaViewModel>();
            var page = 1;

            while (true)
            {
                // Result blocks until the request finishes, and nothing in this method catches an
                // exception from it, so such an exception leaves Execute with no import done.
                var response = Helpers.JsonHttpClient.GetAsync<ResponseViewModel<PageMessageViewModel<MontagemCargaExcluidaViewModel>>>(
                new Uri(Main.EndPoint + $"orcamentoIntegracao/montagemDeCargaExcluidas?token={Main.Token.Token}&oidIntegracao={(int)TipoIntegracaoSistema.Wms}&numeroPagina={page}&tamanhoPagina={ConfigurationManager.AppSettings["pageSize"]}"), "application/json", null).Result;

                if (response == null)
                {
                    Log.Error("Montagem de carga excluídas: não obteve resposta do servidor");
                    break;
                }

                // A zero page count or an empty entity list ends the loop silently; only HasError
                // writes a log entry.
                if (response.HasError || response.Data.PageCount == 0 || !response.Data.Entities.Any())
                {
                    if (response.HasError)
                        Log.Error("Montagem de carga excluídas: " + response.Error.UserMessage);

                    break;
                }

                result.AddRange(response.Data.Entities);

                // The loop ends only when the server marks a page as last or returns a page that
                // stops it above.
                if (response.Data.IsLastPage)
                    break;

                page++;
            }

            return result;
        }

        /// <summary>
        /// For each API item, looks up the matching 'P' output document by load (Carga as
        /// DPCS_REFERENCIA) and number. It replaces any cancellation row for that number and load,
        /// then records the item as Enviado. Each item has its own try block, so a failure is
        /// recorded as ProcessadoComErro for that item and the loop moves on to the next item.
        /// </summary>
        public static void ImportarDadosTabelaIntegracao(IEnumerable<MontagemCargaExcluidaViewModel> dados)
        {
            Log.Error($"x-{JsonConvert.SerializeObject(dados)}");

            foreach (var montagemCargaExcluida in dados)
            {
                Log.Error("x-'''''");
                Log.Error($"x-montagemCargaExcluida={JsonConvert.SerializeObject(montagemCargaExcluida)}");
                try
                {
                    using (var connection = new SqlConnection(Main.ConnectionString))
                    {
                        // With the flag set, Numero 1234 becomes "0000001234"; PadLeft never
                        // shortens a value already 10 characters or longer.
                        var numeroDocumento = montagemCargaExcluida.Numero.ToString().Trim();

                        if (versaoBoxInovatec)
                            numeroDocumento = numeroDocumento.Trim().PadLeft(10, '0');

                        Log.Error($"x-numeroDocumento={numeroDocumento}");

                        var documentoSaida = connection.QueryFirstOrDefault(@"SELECT DPCS_NUM_DOCUMENTO, DPCS_SERIE_DOCUMENTO, DPCS_COD_DEPOSITANTE
                FROM TB_WMSINTERF_DOC_SAIDA 
                WHERE DPCS_TIPO_DOCUMENTO = 'P' 
                    AND DPCS_REFERENCIA = @DPCS_REFERENCIA
                    AND DPCS_NUM_DOCUMENTO = @DPCS_NUM_DOCUMENTO", new { DPCS_REFERENCIA = montagemCargaExcluida.Carga, DPCS_NUM_DOCUMENTO = numeroDocumento });

                        Log.Error($"x-sqlSelectDocumento - {JsonConvert.SerializeObject(documentoSaida)}");

                        // No output document matches this order and load, so nothing is
                        // written and no ERP log entry is saved for this item. It will be tried
                        // again whenever the API returns it.
                        if (documentoSaida != null && !string.IsNullOrWhiteSpace(documentoSaida.DPCS_NUM_DOCUMENTO))
                        {
                            var numDoc = documentoSaida.DPCS_NUM_DOCUMENTO;
                            var serie = documentoSaida.DPCS_SERIE_DOCUMENTO;

                            if (versaoBoxInovatec)
                            {
                                // The number and series come from the document row, not the API
                                // item, and are padded the same way, for example series "1"
                                // becomes "001".
                                numDoc = numDoc.Trim().PadLeft(10, '0');
                                serie = serie.Trim().PadLeft(3, '0');
                            }

                            Log.Error($"x-numDoc={numDoc}");
                            Log.Error($"x-serie={serie}");

                            // The delete before the insert keeps a single row per number and load
                            // when the same item comes back from the API. The two statements are
                            // separate, so an exception after the delete leaves no row until the
                            // item is imported again.
                            connection.Execute(@"DELETE FROM TB_WMSINTERF_SOL_CANCELAMENTO
                WHERE SLC_NUM_DOCUMENTO = @SLC_NUM_DOCUMENTO
                    AND SLC_REF_DOCUMENTO = @SLC_REF_DOCUMENTO", new { SLC_NUM_DOCUMENTO = numDoc, SLC_REF_DOCUMENTO = montagemCargaExcluida.Carga });

                            Log.Error($"x-sqlExcluirCancelamento= SLC_NUM_DOCUMENTO={numDoc} - SLC_REF_DOCUMENTO={montagemCargaExcluida.Carga}");

                            // The branch code is resolved from the document's depositor code and
                            // cast to int, then stored as SLC_COD_DEPOSITANTE_ERP.
                            montagemCargaExcluida.OidFilial = (int)Main.Integracao.GetCodigoMu((int)TipoDeIntegracao.Filial, (int)OperacaoIntegracaoSistema.CancelamentoPedido, documentoSaida.DPCS_COD_DEPOSITANTE.ToString());

                            Log.Error($"x-montagemCargaExcluida.OidFilial={montagemCargaExcluida.OidFilial}");

                            string codigoFilialERP = versaoBoxInovatec ? null : string.Empty;

                            // The deposit and depositor codes come from the API item, while the
                            // number and series come from the matched document row.
                            var argsAdicionarCancelamento = new { SLC_COD_DEPOSITO = montagemCargaExcluida.CodigoDepositoParceiro, SLC_COD_DEPOSITANTE = montagemCargaExcluida.codigoDepositanteParceiro, SLC_NUM_DOCUMENTO = numDoc, SLC_SERIE_DOCUMENTO = serie, STATUS = StatusTI.NaoProcesadoWMS.ToDescriptionString(), SLC_REF_DOCUMENTO = montagemCargaExcluida.Carga, SLC_COD_DEPOSITO_ERP = codigoFilialERP, SLC_COD_DEPOSITANTE_ERP = montagemCargaExcluida.OidFilial };
                            Log.Error("x-sqlAdicionarCancelamento= " + JsonConvert.SerializeObject(argsAdicionarCancelamento));

                            connection.Execute(@"INSERT INTO TB_WMSINTERF_SOL_CANCELAMENTO
	                (SLC_COD_DEPOSITO, SLC_COD_DEPOSITANTE, SLC_NUM_DOCUMENTO, SLC_SERIE_DOCUMENTO, STATUS, SLC_REF_DOCUMENTO, SLC_COD_DEPOSITO_ERP, SLC_COD_DEPOSITANTE_ERP)
                VALUES
	                (@SLC_COD_DEPOSITO,@SLC_COD_DEPOSITANTE,@SLC_NUM_DOCUMENTO,@SLC_SERIE_DOCUMENTO,@STATUS,@SLC_REF_DOCUMENTO, @SLC_COD_DEPOSITO_ERP, @SLC_COD_DEPOSITANTE_ERP)", argsAdicionarCancelamento);

                            // The control entry uses the unpadded Numero from the API, not the
                            // padded value written to the table.
                            ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, montagemCargaExcluida.Numero.ToString(), montagemCargaExcluida.Carga.ToString(), (int)OperacaoIntegracaoSistema.CancelamentoPedido, (int)SituacaoIntegracaoSistema.Enviado, EnumLogTipo.Info, "");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception from the lookup, delete, insert, branch lookup or save ends up
                    // here, and its message is saved with the item's number and load.
                    Log.Information(e.Data.ToString());
                    Log.Information(e.ToString());
                    Log.Information(e.StackTrace.ToString());

                    Log.Error("Montagem de carga excluídas: " + e);
                    ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, montagemCargaExcluida.Numero.ToString(), montagemCargaExcluida.Carga.ToString(), (int)OperacaoIntegracaoSistema.CancelamentoPedido, (int)SituacaoIntegracaoSistema.ProcessadoComErro, EnumLogTipo.Info, e.Message);
                }
            }
        }

        /// <summary>
        /// Reads rows the WMS marked ProcessadoComErroWMS and reports each with its DESC_ERRO. Once
        /// the save is confirmed it moves the row to ProcessadoComErroMU so the row is not reported
        /// again.
        /// </summary>
        public static void ConsultarDadosComErrosTabelaIntegracao()
        {
            using (var connection = new SqlConnection(Main.ConnectionString))
            {
                var dados = connection.Query(@"SELECT SLC_NUM_DOCUMENTO, SLC_REF_DOCUMENTO, DESC_ERRO
                                                       FROM TB_WMSINTERF_SOL_CANCELAMENTO
                                                       WHERE (STATUS = @STATUS)", new { STATUS = StatusTI.ProcessadoComErroWMS.ToDescriptionString() });

                foreach (var item in dados)
                {
                    var numeroDocumento = item.SLC_NUM_DOCUMENTO;

                    // Only the part before the first "/" is reported, so "12345/1" becomes
                    // "12345".
                    if (item.SLC_NUM_DOCUMENTO.IndexOf("/") > -1)
                        numeroDocumento = item.SLC_NUM_DOCUMENTO.Substring(0, item.SLC_NUM_DOCUMENTO.IndexOf("/"));

                    ResponseViewModel<bool> retorno = ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, numeroDocumento, item.SLC_REF_DOCUMENTO, (int)OperacaoIntegracaoSistema.CancelamentoPedido, (int)SituacaoIntegracaoSistema.ProcessadoComErro, EnumLogTipo.Info, (!string.IsNullOrEmpty(item.DESC_ERRO) ? item.DESC_ERRO : ""));
                    // A failed or unconfirmed save returns instead of continuing, so this row and
                    // every row after it stay in the error status and are retried on the next run.
                    if (retorno.HasError || retorno.Data != true)
                        return;

                    // The update matches the full stored number, not the cut one, and ignores the
                    // load reference, so every row with that number changes status.
                    connection.Execute(@"UPDATE TB_WMSINTERF_SOL_CANCELAMENTO
                                                              SET STATUS = @STATUS
                                                              WHERE (SLC_NUM_DOCUMENTO = @SLC_NUM_DOCUMENTO)",
                        new { STATUS = StatusTI.ProcessadoComErroMU.ToDescriptionString(), item.SLC_NUM_DOCUMENTO });
                }
            }
        }

        /// <summary>
        /// Same pattern as the error report, for rows in ProcessadoWMS: it reports
        /// ProcessadoComSucesso with an empty message, then moves the row to ProcessadoMU.
        /// </summary>
        public static void ConsultarDadosComSucessosTabelaIntegracao()
        {
            using (var connection = new SqlConnection(Main.ConnectionString))
            {
                var dados = connection.Query(@"SELECT SLC_NUM_DOCUMENTO, SLC_REF_DOCUMENTO
                                                          FROM TB_WMSINTERF_SOL_CANCELAMENTO
                                                          WHERE (STATUS = @STATUS)", new { STATUS = StatusTI.ProcessadoWMS.ToDescriptionString() });

                foreach (var item in dados)
                {
                    var numeroDocumento = item.SLC_NUM_DOCUMENTO;

                    if (item.SLC_NUM_DOCUMENTO.IndexOf("/") > -1)
                        numeroDocumento = item.SLC_NUM_DOCUMENTO.Substring(0, item.SLC_NUM_DOCUMENTO.IndexOf("/"));

                    ResponseViewModel<bool> response = ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, numeroDocumento, item.SLC_REF_DOCUMENTO, (int)OperacaoIntegracaoSistema.CancelamentoPedido, (int)SituacaoIntegracaoSistema.ProcessadoComSucesso, EnumLogTipo.Info, "");
                    // As with the error report, a failed save stops the loop here and the
                    // remaining rows wait for the next run.
                    if (response.HasError || response.Data != true)
                        return;

                    connection.Execute(@"UPDATE TB_WMSINTERF_SOL_CANCELAMENTO
                                                                 SET STATUS = @STATUS
                                                                 WHERE (SLC_NUM_DOCUMENTO = @SLC_NUM_DOCUMENTO)",
                        new { STATUS = StatusTI.ProcessadoMU.ToDescriptionString(), item.SLC_NUM_DOCUMENTO });
                }
            }
        }
    }
}
