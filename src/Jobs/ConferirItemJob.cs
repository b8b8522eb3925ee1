/*
 * Sends each pending separation-check group from a WMS interface table to an HTTP endpoint, then
 * records the outcome, all inside one lock so passes never overlap. Execute loads two cached
 * integration settings into static fields, queries pending rows grouped by document, reference,
 * series and lot, and hands them to EnviarDadosApi. The query and the send loop both read those
 * static fields, so Execute has to set them before either runs. For each group, the API result is
 * written to the integration control log and copied back as a status on the source rows.
 */
using Dapper;
using GalraRo.MonitorIntegracaoWMS.Enums;
using GalraRo.MonitorIntegracaoWMS.Helpers;
using GalraRo.MonitorIntegracaoWMS.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Dynamic;

namespace GalraRo.MonitorIntegracaoWMS.Jobs
{
    public class ConferirItemJob
    {
        /// <summary>
        /// Holds only the last path segment of the configured endpoint, falling back to
        /// "CargasAguardandoConferencia" when the setting is blank. EnviarDadosApi reads it to pick
        /// the conference situation it sends.
        /// </summary>
        private static volatile string parametroEndPointObterPedidoAguardConferencia = "";
        private static volatile bool versaoBoxInovatec = false;
        public static void Execute()
        {
            lock (Main.SyncConferirItem)
            {
                parametroEndPointObterPedidoAguardConferencia = Main.ParametroIntegracaoObterCache((int)TipoIntegracaoSistema.Wms, "INTEGRACAO_NF_SAIDA_NOME_ENDPOINT_PARA_OBTER_PEDIDOS_AG_CONFERENCIA").Trim();
                if (parametroEndPointObterPedidoAguardConferencia != string.Empty)
                    Log.Information("[Integração documento de saída] Nome do EndPoint para obter os pedidos aguardando conferência: [" + parametroEndPointObterPedidoAguardConferencia + "]");

                if (parametroEndPointObterPedidoAguardConferencia == string.Empty)
                    parametroEndPointObterPedidoAguardConferencia = "CargasAguardandoConferencia";

                // Keeps only the text after the last slash. For example,
                // "api/PedidosAguardandoFaturamentoConferencia" becomes
                // "PedidosAguardandoFaturamentoConferencia", and a name with no slash is left as
                // it is.
                int indice = parametroEndPointObterPedidoAguardConferencia.LastIndexOf("/");
                if (indice > -1)
                    parametroEndPointObterPedidoAguardConferencia = parametroEndPointObterPedidoAguardConferencia.Substring(indice + 1);

                // The setting is upper-cased and trimmed before the comparison, so " box " and
                // "Box" both turn BOX mode on.
                versaoBoxInovatec = Main.ParametroIntegracaoObterCache((int)TipoIntegracaoSistema.Wms, "VERSAO_WMS_INOVATECH").ToUpper().Trim() == "BOX";

                var wmsItens = ConsultarDadosNaoProcessadosTabelaIntegracao();
                EnviarDadosApi(wmsItens);
            }
        }

        public static IEnumerable<dynamic> ConsultarDadosNaoProcessadosTabelaIntegracao()
        {
            // In BOX mode, rows with zero separated quantity are dropped before grouping.
            // Otherwise the filter is a single space and the WHERE clause is unchanged.
            var filtroVersaoBox = versaoBoxInovatec ? " AND CS.CS_QTDE_SEPARADA <> 0 " : " ";

            // Series are matched after casting both sides to BIGINT and then CHAR(5), so "001" and
            // "1" compare equal. A null lot becomes an empty string, and grouping by lot can yield
            // several groups for one document.
            string query =
            @"SELECT
                CS.CS_NUM_DOCUMENTO, CS.CS_REF_DOCUMENTO, SUM(CS.CS_QTDE_SEPARADA) CS_QTDE_SEPARADA, 
                CS.CS_SERIE_DOCUMENTO, ISNULL(CO.DPIS_LOTE, '') AS CS_LOTE
            FROM
                TB_WMSINTERF_CONF_SEPARACAO CS
                JOIN TB_WMSINTERF_DOC_SAIDA_ITENS CO ON CO.DPIS_REF_DOCUMENTO = CS.CS_REF_DOCUMENTO AND CAST(CAST(CS.CS_SERIE_DOCUMENTO AS BIGINT) AS CHAR(5)) = CAST(CAST(CO.DPIS_SERIE_DOCUMENTO AS BIGINT) AS CHAR(5) ) 
            WHERE
                (CS.STATUS = @STATUS) " + filtroVersaoBox + @"
            GROUP BY
                CS.CS_NUM_DOCUMENTO, CS.CS_REF_DOCUMENTO, CS.CS_SERIE_DOCUMENTO, CO.DPIS_LOTE";

            // Dapper's default buffered Query loads every row into memory before the connection is
            // disposed, so the caller can still enumerate the results afterwards.
            using (var conn = new SqlConnection(Main.ConnectionString))
                return conn.Query(query, new
                {
                    STATUS = StatusTI.NaoProcesadoWMS.ToDescriptionString()
                });
        }

        public static void EnviarDadosApi(IEnumerable<dynamic> dadosNaoProcessados)
        {
            foreach (var row in dadosNaoProcessados)
            {
                // Rows without a reference get no status update, so they stay pending and come
                // back on every pass.
                if (string.IsNullOrEmpty(row.CS_REF_DOCUMENTO))
                    continue;

                dynamic content = new ExpandoObject();
                content.NumeroReferenciaDocumentoSaida = row.CS_REF_DOCUMENTO;
                content.QuantidadeSeparadaProduto = row.CS_QTDE_SEPARADA;
                content.LoteProduto = row.CS_LOTE;
                content.DesdobrarQuantidadeRestante = true;

                // The situation is 8 by default and becomes 1 only when the endpoint name contains
                // that text, compared case-insensitively.
                content.SituacaoConferencia = 8;
                if (parametroEndPointObterPedidoAguardConferencia.ToUpper().Contains("PEDIDOSAGUARDANDOFATURAMENTOCONFERENCIA"))
                    content.SituacaoConferencia = 1;

                using (var conn = new SqlConnection(Main.ConnectionString))
                {
                    // The call blocks on .Result until the response arrives, and the session token
                    // is passed in the query string.
                    var result = JsonHttpClient.PostAsync<object, ResponseViewModel<bool>>(new Uri(Main.EndPoint + "OrcamentoIntegracao/ConferirItemCarga?token=" + Main.Token.Token), content).Result;
                    if (result.HasError)
                    {
                        Log.Error("Conferir item: " + result.Error.UserMessage);
                        // The failure is written to the control log with the API message before
                        // the source rows are marked.
                        ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, row.CS_REF_DOCUMENTO, row.CS_NUM_DOCUMENTO, (int)OperacaoIntegracaoSistema.ConfirmacaoSeparacaoPedidoVenda, (int)SituacaoIntegracaoSistema.ProcessadoComErro, 0, result.Error.UserMessage);
                        // The update matches this group's document, series and reference. Lot
                        // groups of the same rows share them, so a failed lot marks them failed.
                        conn.Execute(@"UPDATE TB_WMSINTERF_CONF_SEPARACAO
                                                                SET STATUS = @STATUS, DESC_ERRO = @DESC_ERRO
                                                                WHERE (CS_REF_DOCUMENTO = @CS_REF_DOCUMENTO AND CS_NUM_DOCUMENTO = @CS_NUM_DOCUMENTO AND CS_SERIE_DOCUMENTO = @CS_SERIE_DOCUMENTO)", new
                        {
                            STATUS = StatusTI.ProcessadoComErroMU.ToDescriptionString(),
                            DESC_ERRO = result.Error.UserMessage,
                            CS_REF_DOCUMENTO = row.CS_REF_DOCUMENTO,
                            CS_NUM_DOCUMENTO = row.CS_NUM_DOCUMENTO,
                            CS_SERIE_DOCUMENTO = row.CS_SERIE_DOCUMENTO
                        });
                        // Skips the success update below, so rows marked failed are not
                        // overwritten in this iteration.
                        continue;
                    }
                    else
                        ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, row.CS_REF_DOCUMENTO, row.CS_NUM_DOCUMENTO, (int)OperacaoIntegracaoSistema.ConfirmacaoSeparacaoPedidoVenda, (int)SituacaoIntegracaoSistema.ProcessadoComSucesso, 0, "");

                    // Success marks the same group's rows as processed, but only those still
                    // pending, so a row that a lot group marked failed keeps its error.
                    conn.Execute(@"UPDATE TB_WMSINTERF_CONF_SEPARACAO
                                                                SET STATUS = @STATUS
                                                                WHERE (CS_REF_DOCUMENTO = @CS_REF_DOCUMENTO AND CS_NUM_DOCUMENTO = @CS_NUM_DOCUMENTO AND CS_SERIE_DOCUMENTO = @CS_SERIE_DOCUMENTO AND STATUS = @STATUS_PENDENTE)", new
                    {
                        STATUS = StatusTI.ProcessadoMU.ToDescriptionString(),
                        CS_REF_DOCUMENTO = row.CS_REF_DOCUMENTO,
                        CS_NUM_DOCUMENTO = row.CS_NUM_DOCUMENTO,
                        CS_SERIE_DOCUMENTO = row.CS_SERIE_DOCUMENTO,
                        STATUS_PENDENTE = StatusTI.NaoProcesadoWMS.ToDescriptionString()
                    });
                }
            }
        }
    }
}
