/*
 * Moves outbound invoices between the integration API and the WMS interface table
 * TB_WMSINTERF_NF_VENDA, and reports the WMS results back. Execute takes a shared lock, reads the
 * WMS version parameter into versaoBoxInovatec and then runs three steps in order. First it
 * reports rows the WMS flagged as failed, then rows it flagged as processed, then it pages in
 * authorized and cancelled notes from the API and imports them. Import inserts rows as
 * NaoProcesadoWMS. The two report steps move WMS-status rows to their MU counterparts so that each
 * result is reported once.
 */
using GalraRo.MonitorIntegracaoWMS.Enums;
using GalraRo.MonitorIntegracaoWMS.Helpers;
using GalraRo.MonitorIntegracaoWMS.Models;
using System;
using System.Linq;
using System.Data.SqlClient;
using Dapper;
using Serilog;
using System.Collections.Generic;
using System.Configuration;

namespace GalraRo.MonitorIntegracaoWMS.Jobs
{
    /// <summary>
    /// The explicit interface members forward to the static methods, so interface callers and
    /// static callers share the same Processando and versaoBoxInovatec state.
    /// </summary>
    public class RetornoNotaVendasJob : IJob<NotaFiscalSaidaViewModel>, ISuccessQuery
    {
        /// <summary>
        /// C# lock is reentrant on the same thread, so this flag is what stops a nested Execute on
        /// that thread from starting a second pass; other threads wait on the lock and then find it
        /// cleared.
        /// </summary>
        private static bool Processando;
        /// <summary>
        /// Only Execute sets this, and ImportarDadosTabelaIntegracao reads it; calling the import
        /// directly reuses the value from the last Execute, or false before any run.
        /// </summary>
        private static volatile bool versaoBoxInovatec = false;

        void IJob<NotaFiscalSaidaViewModel>.Execute() => Execute();

        List<NotaFiscalSaidaViewModel> IJob<NotaFiscalSaidaViewModel>.ObterDadosApi() => ObterDadosApi();

        void IJob<NotaFiscalSaidaViewModel>.ImportarDadosTabelaIntegracao(IEnumerable<NotaFiscalSaidaViewModel> dados) => ImportarDadosTabelaIntegracao(dados);

        void IJob<NotaFiscalSaidaViewModel>.ConsultarDadosComErrosTabelaIntegracao() => ConsultarDadosComErrosTabelaIntegracao();

        void ISuccessQuery.ConsultarDadosComSucessosTabelaIntegracao() => ConsultarDadosComSucessosTabelaIntegracao();

        public static void Execute()
        {
            // Main.SyncRetornoNotaVendas serializes runs of this job across threads.
            lock (Main.SyncRetornoNotaVendas)
            {
                if (!Processando)
                {
                    try
                    {
                        Processando = true;

                        // Trim and ToUpper make the comparison tolerant of case and spacing, so "
                        // box " counts as BOX and any other value selects the non-BOX layout.
                        versaoBoxInovatec = Main.ParametroIntegracaoObterCache((int)TipoIntegracaoSistema.Wms, "VERSAO_WMS_INOVATECH").ToUpper().Trim() == "BOX";

                        // Results are reported before importing because the import deletes rows by
                        // RNV_REF_DOCUMENTO; reporting first sends any pending WMS result on an
                        // existing row before a re-imported note replaces it.
                        ConsultarDadosComErrosTabelaIntegracao();
                        ConsultarDadosComSucessosTabelaIntegracao();
                        ImportarDadosTabelaIntegracao(ObterDadosApi());
                    }
                    catch
                    {
                        throw;
                    }
                    finally
                    {
                        // Runs on success and on exception, so a failed pass still lets the next
                        // Execute proceed.
                        Processando = false;
                    }
                }
            }
        }

        public static List<NotaFiscalSaidaViewModel> ObterDadosApi()
        {
            var dados = new List<NotaFiscalSaidaViewModel>();

            var pageNumber = 1;

            // Authorized notes are requested from the first day of the previous month; a run on
            // the 15th of any month starts from the 1st of the month before.
            var data = DateTime.Today.AddMonths(-1);
            data = new DateTime(year: data.Year, month: data.Month, day: 1);

            while (true)
            {
                // The call blocks on .Result, and the page size comes from the pageSize app
                // setting.
                var result = JsonHttpClient.GetAsync<ResponseViewModel<PageMessageViewModel<NotaFiscalSaidaViewModel>>>(new Uri($"{Main.EndPoint}notaFiscalSaida/autorizadasPelaSefaz?token={Main.Token.Token}&oidIntegracao={(int)TipoIntegracaoSistema.Wms}&dataInicial={data.ToString()}&numeroPagina={pageNumber}&tamanhoPagina={ConfigurationManager.AppSettings["pageSize"]}"), "application/json", null).Result;

                if (result == null)
                {
                    Log.Error("Retorno de notas de vendas autorizadas: não obteve resposta do servidor");

                    break;
                }

                // Paging stops on an error, on zero pages or on an empty page, but only an error
                // is logged; an empty result simply ends the loop.
                if (result.HasError || result.Data.PageCount == 0 || !result.Data.Entities.Any())
                {
                    if (result.HasError)
                    {
                        Log.Error($"Retorno de notas de vendas autorizadas: {result.Error.UserMessage}");

                        break;
                    }

                    break;
                }

                // Authorized notes are marked not cancelled, so their insert leaves
                // RNV_FLAG_CANCELAMENTO null.
                foreach (var item in result.Data.Entities)
                {
                    item.Cancelada = false;
                }

                dados.AddRange(result.Data.Entities);

                // Otherwise the loop asks for the next page until the API reports the last one.
                if (result.Data.IsLastPage)
                {
                    break;
                }

                pageNumber++;
            }

            // The cancelled-notes query restarts at page 1 and sends no start date.
            pageNumber = 1;

            while (true)
            {
                var result = JsonHttpClient.GetAsync<ResponseViewModel<PageMessageViewModel<NotaFiscalSaidaViewModel>>>(new Uri($"{Main.EndPoint}notaFiscalSaida/canceladasPelaSefaz?token={Main.Token.Token}&oidIntegracao={(int)TipoIntegracaoSistema.Wms}&numeroPagina={pageNumber}&tamanhoPagina={ConfigurationManager.AppSettings["pageSize"]}"), "application/json", null).Result;

                if (result == null)
                {
                    Log.Error("Retorno de notas de vendas canceladas: não obteve resposta do servidor");

                    break;
                }

                if (result.HasError || result.Data.PageCount == 0 || !result.Data.Entities.Any())
                {
                    if (result.HasError)
                    {
                        Log.Error($"Retorno de notas de vendas canceladas: {result.Error.UserMessage}");

                        break;
                    }

                    break;
                }

                // Cancelled notes are flagged so their insert writes "C" to RNV_FLAG_CANCELAMENTO.
                foreach (var item in result.Data.Entities)
                {
                    item.Cancelada = true;
                }

                dados.AddRange(result.Data.Entities);

                if (result.Data.IsLastPage)
                {
                    break;
                }

                pageNumber++;
            }

            // Authorized notes come before cancelled ones; a note in both lists is imported twice,
            // and the later delete-then-insert leaves the cancelled row in the table.
            return dados;
        }

        /// <summary>
        /// Each note gets its own connection and try block, so one failing note is recorded as an
        /// error and the loop moves on to the next.
        /// </summary>
        public static void ImportarDadosTabelaIntegracao(IEnumerable<NotaFiscalSaidaViewModel> dados)
        {
            var totalRegistrosProcessados = 0;

            foreach (var data in dados)
            {
                totalRegistrosProcessados++;

                try
                {
                    using (var conn = new SqlConnection(Main.ConnectionString))
                    {
                        // The load number comes from the first item; with no items FirstOrDefault
                        // yields 0.
                        int nroCarga = data.Itens.Select(x => x.NumeroCarga).FirstOrDefault();
                        string nroPedido = data.NumeroPedido.ToString().Trim();

                        if (versaoBoxInovatec)
                        {
                            // BOX mode stores order numbers left-padded to ten digits, so "1234"
                            // becomes "0000001234".
                            nroPedido = nroPedido.Trim().PadLeft(10, '0');
                        }

                        // Matches on document number equal to the order number and reference equal
                        // to the load, as ConferenciaSaidaJob writes them. In BOX mode the order
                        // number is padded first, so it must match the stored format.
                        var pedidoEncontrado = conn.QueryFirstOrDefault("SELECT DPCS_NUM_DOCUMENTO, DPCS_SERIE_DOCUMENTO \r\n                FROM TB_WMSINTERF_DOC_SAIDA \r\n                WHERE DPCS_TIPO_DOCUMENTO = 'P' \r\n                    AND DPCS_REFERENCIA = @DPCS_REFERENCIA\r\n                    AND DPCS_NUM_DOCUMENTO = @DPCS_NUM_DOCUMENTO", new { DPCS_REFERENCIA = nroCarga.ToString().TrimEnd(), DPCS_NUM_DOCUMENTO = nroPedido });

                        // A match needs a row with a non-blank document number; otherwise the note
                        // is still inserted, with an error description.
                        var encontrouPedido = pedidoEncontrado != null && !String.IsNullOrWhiteSpace(pedidoEncontrado.DPCS_NUM_DOCUMENTO);

                        // Deleting any existing row for the same order reference makes a re-import
                        // replace the row instead of duplicating it.
                        conn.Execute("DELETE FROM TB_WMSINTERF_NF_VENDA\r\n                WHERE (RNV_REF_DOCUMENTO = @RNV_REF_DOCUMENTO)", new { RNV_REF_DOCUMENTO = data.NumeroOrdem.ToString().TrimEnd() });

                        // When the order is found, the stored number and series are used;
                        // otherwise the series defaults to "0".
                        nroPedido = encontrouPedido ? pedidoEncontrado.DPCS_NUM_DOCUMENTO : nroPedido;
                        var nroSerie = encontrouPedido ? pedidoEncontrado.DPCS_SERIE_DOCUMENTO : "0";
                        var modelo = data.Modelo;
                        var modeloRetorno = data.Modelo;

                        // Padding is applied again because the stored document number may not be
                        // padded; the series becomes three digits ("1" becomes "001") and both
                        // model columns are fixed to "0055".
                        if (versaoBoxInovatec)
                        {
                            nroPedido = nroPedido.Trim().PadLeft(10, '0');
                            nroSerie = nroSerie.Trim().PadLeft(3, '0');
                            modelo = "0055";
                            modeloRetorno = "0055";
                        }

                        // New rows start as NaoProcesadoWMS, the status the WMS side works from;
                        // the ERP depositor code is always empty.
                        conn.Execute("INSERT INTO TB_WMSINTERF_NF_VENDA\r\n\t                (RNV_COD_DEPOSITO, RNV_COD_DEPOSITANTE, RNV_NUM_PEDIDO, RNV_SERIE_PEDIDO, RNV_MOD_DOC_PED, RNV_NUM_NOTA_FISCAL, RNV_SERIE_NOTA_FISCAL, RNV_MODELO, RNV_FLAG_CANCELAMENTO, STATUS, RNV_REF_DOCUMENTO,DESC_ERRO, RNV_COD_DEPOSITO_ERP, RNV_COD_DEPOSITANTE_ERP)\r\n                VALUES\r\n\t                (@RNV_COD_DEPOSITO,@RNV_COD_DEPOSITANTE,@RNV_NUM_PEDIDO,@RNV_SERIE_PEDIDO,@RNV_MOD_DOC_PED,@RNV_NUM_NOTA_FISCAL,@RNV_SERIE_NOTA_FISCAL,@RNV_MODELO,@RNV_FLAG_CANCELAMENTO,@STATUS,@RNV_REF_DOCUMENTO,@DESC_ERRO, @RNV_COD_DEPOSITO_ERP, @RNV_COD_DEPOSITANTE_ERP)", new
                        {
                            RNV_COD_DEPOSITO = data.CodigoDepositoParceiro,
                            RNV_COD_DEPOSITANTE = data.CodigoDepositanteParceiro,
                            RNV_NUM_PEDIDO = nroPedido,
                            RNV_SERIE_PEDIDO = nroSerie,
                            RNV_MOD_DOC_PED = modelo,
                            RNV_NUM_NOTA_FISCAL = data.NumeroNota,
                            RNV_SERIE_NOTA_FISCAL = data.Serie,
                            RNV_MODELO = modeloRetorno,
                            RNV_FLAG_CANCELAMENTO = data.Cancelada != null && data.Cancelada == true ? "C" : null,
                            STATUS = StatusTI.NaoProcesadoWMS.ToDescriptionString(),
                            RNV_REF_DOCUMENTO = data.NumeroOrdem,
                            DESC_ERRO = encontrouPedido ? string.Empty : string.Format("Não encontrou pedido {0} e carga {1} na TI de conferência", nroPedido, nroCarga),
                            RNV_COD_DEPOSITO_ERP = data.OidFilial,
                            RNV_COD_DEPOSITANTE_ERP = string.Empty
                        });

                        // Records the note as sent for this operation once the insert succeeds.
                        ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, data.NumeroOrdem.ToString(), data.NumeroNota, (int)OperacaoIntegracaoSistema.RetornoNotaVenda, (int)SituacaoIntegracaoSistema.Enviado, 0, "");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"Retorno nota vendas: {ex.Message}");
                    Log.Information(ex.Data.ToString());
                    Log.Information(ex.ToString());
                    Log.Information(ex.StackTrace.ToString());

                    ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, data.NumeroOrdem.ToString(), data.NumeroNota, (int)OperacaoIntegracaoSistema.RetornoNotaVenda, (int)SituacaoIntegracaoSistema.ProcessadoComErro, 0, ex.Message);
                }
            }
        }

        /// <summary>
        /// Reports each WMS-failed row with its DESC_ERRO (empty when null), then moves it to
        /// ProcessadoComErroMU so the next run does not report it again. Dapper's Query buffers
        /// results by default, which lets the UPDATE reuse the same connection inside the loop.
        /// </summary>
        public static void ConsultarDadosComErrosTabelaIntegracao()
        {
            using (var conn = new SqlConnection(Main.ConnectionString))
            {
                foreach (var data in conn.Query("SELECT RNV_REF_DOCUMENTO, RNV_NUM_NOTA_FISCAL, DESC_ERRO\r\n                FROM TB_WMSINTERF_NF_VENDA\r\n                WHERE (STATUS = @STATUS)", new
                {
                    STATUS = StatusTI.ProcessadoComErroWMS.ToDescriptionString()
                }))
                {
                    ResponseViewModel<bool> response = ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, data.RNV_REF_DOCUMENTO, data.RNV_NUM_NOTA_FISCAL, (int)OperacaoIntegracaoSistema.RetornoNotaVenda, (int)SituacaoIntegracaoSistema.ProcessadoComErro, 0, (string.IsNullOrEmpty(data.DESC_ERRO) ? "" : data.DESC_ERRO));

                    // A failed report ends the whole batch; this row and the rest keep their WMS
                    // status and are retried on the next run.
                    if (response.HasError || !response.Data)
                    {
                        return;
                    }

                    conn.Execute("UPDATE TB_WMSINTERF_NF_VENDA\r\n                        SET STATUS = @STATUS\r\n                        WHERE (RNV_REF_DOCUMENTO = @RNV_REF_DOCUMENTO)", new
                        {
                            RNV_REF_DOCUMENTO = data.RNV_REF_DOCUMENTO,
                            STATUS = StatusTI.ProcessadoComErroMU.ToDescriptionString()
                        });
                }
            }
        }

        /// <summary>
        /// Same flow as the error report, for rows the WMS marked ProcessadoWMS; each one is
        /// reported as ProcessadoComSucesso and then moved to ProcessadoMU.
        /// </summary>
        public static void ConsultarDadosComSucessosTabelaIntegracao()
        {
            using (var conn = new SqlConnection(Main.ConnectionString))
            {
                foreach (var data in conn.Query("SELECT RNV_REF_DOCUMENTO, RNV_NUM_NOTA_FISCAL\r\n                FROM TB_WMSINTERF_NF_VENDA\r\n                WHERE (STATUS = @STATUS)", new
                {
                    STATUS = StatusTI.ProcessadoWMS.ToDescriptionString()
                }))
                {
                    ResponseViewModel<bool> response = ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, data.RNV_REF_DOCUMENTO, data.RNV_NUM_NOTA_FISCAL, (int)OperacaoIntegracaoSistema.RetornoNotaVenda, (int)SituacaoIntegracaoSistema.ProcessadoComSucesso, 0, "");

                    // As with errors, the first failed report stops the batch and leaves the
                    // remaining rows for the next run.
                    if (response.HasError || !response.Data)
                    {
                        return;
                    }

                    conn.Execute("UPDATE TB_WMSINTERF_NF_VENDA\r\n                        SET STATUS = @STATUS\r\n                        WHERE (RNV_REF_DOCUMENTO = @RNV_REF_DOCUMENTO)", new
                        {
                            RNV_REF_DOCUMENTO = data.RNV_REF_DOCUMENTO,
                            STATUS = StatusTI.ProcessadoMU.ToDescriptionString()
                        });
                }
            }
        }
    }
}
