/*
 * Sends pending separation-check items to the WMS API's RetirarItemCarga endpoint and records each
 * outcome in the integration table. Execute holds a shared lock and first checks that the WMS
 * version parameter is BOX. It then refreshes the cached parameters, queries the pending rows and
 * passes them to EnviarDadosApi. Static volatile fields carry the parameters from Execute to
 * EnviarDadosApi, so calling EnviarDadosApi alone uses whatever values the last run left. Each row
 * gets one blocking POST, one control record and one status update.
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

namespace GalraRo.MonitorIntegracaoWMS.Job
{
    public class RetirarItemBoxJob
    {
        /// <summary>
        /// Holds the last path segment of the endpoint parameter, reloaded at most hourly; it only
        /// decides the SituacaoConferencia sent with each item.
        /// </summary>
        private static volatile string _parametroEndPointObterPedidoAguardConferencia = "";
        /// <summary>
        /// Holds the time of the last endpoint-parameter fetch as text in the current culture; the
        /// empty start value parses to DateTime.MinValue, which forces a fetch.
        /// </summary>
        private static volatile string _dataUltimaBuscaParametro = "";
        private static volatile bool VersaoBoxInovatec = false;
        private static volatile string ChaveMovimentacaoOrcamento = "C";

        public static void Execute()
        {
            // Runs that take this same lock cannot overlap, so two of them never send or update
            // the same rows at once.
            lock (Main.SyncRetirarItem)
            {
                // The comparison ignores case and surrounding spaces, so " box " enables the job;
                // any other value returns before the database is touched.
                VersaoBoxInovatec = Main.ParametroIntegracaoObterCache((int)TipoIntegracaoSistema.Wms, "VERSAO_WMS_INOVATECH").ToUpper().Trim() == "BOX";
                if (!VersaoBoxInovatec)
                    return;

                DateTime.TryParse(_dataUltimaBuscaParametro, out DateTime datParametroBuscado);
                // Fetched at 10:00, a run at 10:59 reuses the cached value and a run at 11:00
                // reloads it.
                if (datParametroBuscado == DateTime.MinValue || datParametroBuscado.AddHours(1) <= DateTime.Now)
                {
                    _dataUltimaBuscaParametro = DateTime.Now.ToString();
                    _parametroEndPointObterPedidoAguardConferencia = Main.ObterParametroIntegracao((int)TipoIntegracaoSistema.Wms, "INTEGRACAO_NF_SAIDA_NOME_ENDPOINT_PARA_OBTER_PEDIDOS_AG_CONFERENCIA").Trim();
                    // Keeps only the text after the last slash, so "a/b/c" becomes "c"; a value
                    // without a slash is kept whole.
                    var indexBarra = _parametroEndPointObterPedidoAguardConferencia.LastIndexOf("/");
                    if (indexBarra > -1)
                        _parametroEndPointObterPedidoAguardConferencia = _parametroEndPointObterPedidoAguardConferencia.Substring(indexBarra + 1);
                }

                // Read again on every run and uppercased; each request built in EnviarDadosApi
                // copies it.
                ChaveMovimentacaoOrcamento = Main.Parametrizacao.ObterValorParametroGeral("WMS_CHAVE_MOVIMENTACAO").ToUpper();

                var dadosNaoProcessados = ConsultarDadosNaoProcessadosTabelaIntegracao();
                EnviarDadosApi(dadosNaoProcessados);
            }
        }

        public static IEnumerable<dynamic> ConsultarDadosNaoProcessadosTabelaIntegracao()
        {
            // The series columns are cast to BIGINT and then CHAR(5), so "001" and "1" match. Only
            // pending rows with nothing separated and a non-empty reference are taken. GROUP BY
            // drops duplicate item lines, and ORDER BY keeps each document's items together.
            var consultaSQL = @"SELECT CS.CS_REF_DOCUMENTO, CO.DPIS_QTDE, CO.DPIS_LOTE, CO.DPIS_COD_PRODUTO
FROM TB_WMSINTERF_CONF_SEPARACAO CS (nolock)
    JOIN TB_WMSINTERF_DOC_SAIDA_ITENS CO (nolock) ON CO.DPIS_REF_DOCUMENTO = CS.CS_REF_DOCUMENTO AND CAST(CAST(CS.CS_SERIE_DOCUMENTO AS BIGINT) AS CHAR(5)) = CAST(CAST(CO.DPIS_SERIE_DOCUMENTO AS BIGINT) AS CHAR(5))
WHERE  ISNULL( CO.DPIS_REFERENCIA,'') != ''
   AND CS.STATUS =  @STATUS
   AND CS.CS_QTDE_SEPARADA = 0
GROUP BY CS.CS_REF_DOCUMENTO, CO.DPIS_QTDE, CO.DPIS_LOTE, CO.DPIS_COD_PRODUTO
ORDER BY CS.CS_REF_DOCUMENTO ASC";

            // Dapper's Query buffers results by default, so every row is read before the
            // connection is disposed.
            using (SqlConnection sqlConexaoDescarga = new SqlConnection(Main.ConnectionString))
                return sqlConexaoDescarga.Query(consultaSQL, new { STATUS = StatusTI.NaoProcesadoWMS.ToDescriptionString() });
        }

        public static void EnviarDadosApi(IEnumerable<dynamic> dadosNaoProcessados)
        {
            foreach (var dado in dadosNaoProcessados)
            {
                dynamic req = new ExpandoObject();
                req.NumeroLista = null;
                req.CodigoProduto = dado.DPIS_COD_PRODUTO;
                req.ChaveMovimentacaoProduto = ChaveMovimentacaoOrcamento;
                req.NumeroReferenciaDocumentoSaida = dado.CS_REF_DOCUMENTO;
                req.LoteProduto = dado.DPIS_LOTE;
                req.DesdobrarQuantidadeRestante = true;
                // 8 is the default situation; it becomes 1 only when the endpoint name, compared
                // in upper case, contains the text checked below.
                req.SituacaoConferencia = 8;

                //Nova regra não utilizar a confeência do WMS dentro do PDV
                if (_parametroEndPointObterPedidoAguardConferencia.ToUpper().Contains("PEDIDOSAGUARDANDOFATURAMENTOCONFERENCIA"))
                {
                    req.SituacaoConferencia = 1;
                }

                using (SqlConnection sqlConnection = new SqlConnection(Main.ConnectionString))
                {
                    // Blocks on the POST through .Result, so items are sent one at a time in query
                    // order; the connection is used only for the status update that follows.
                    dynamic response = JsonHttpClient.PostAsync<object, ResponseViewModel<Boolean>>(new Uri(Main.EndPoint + "OrcamentoIntegracao/RetirarItemCarga?token=" + Main.Token.Token), req).Result;

                    if (response.HasError)
                    {
                        Log.Error("Retirar item (box): " + response.Error.UserMessage);

                        ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, dado.CS_REF_DOCUMENTO, "", (int)OperacaoIntegracaoSistema.ConfirmacaoSeparacaoPedidoVenda, (int)SituacaoIntegracaoSistema.ProcessadoComErro, 0, response.Error.UserMessage);

                        // The status update filters by document and no separated quantity, so
                        // every item of the same document is marked with this outcome, including
                        // ones not yet sent in this run.
                        sqlConnection.Execute(@"UPDATE TB_WMSINTERF_CONF_SEPARACAO SET STATUS = @STATUS, DESC_ERRO = @DESC_ERRO
                            WHERE (CS_REF_DOCUMENTO = @CS_REF_DOCUMENTO AND CS_QTDE_SEPARADA = 0)", new
                        {
                            STATUS = StatusTI.ProcessadoComErroMU.ToDescriptionString(),
                            DESC_ERRO = response.Error.UserMessage,
                            dado.CS_REF_DOCUMENTO
                        });
                    }
                    else
                    {
                        // Every successful item writes its own control record, so a document with
                        // three items gets three records.
                        ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, dado.CS_REF_DOCUMENTO, "", (int)OperacaoIntegracaoSistema.ConfirmacaoSeparacaoPedidoVenda, (int)SituacaoIntegracaoSistema.ProcessadoComSucesso, 0, "");

                        // Only rows still pending are marked, so an item of the same document that
                        // failed earlier in this run keeps its error.
                        sqlConnection.Execute(@"UPDATE TB_WMSINTERF_CONF_SEPARACAO
                            SET STATUS = @STATUS
                            WHERE (CS_REF_DOCUMENTO = @CS_REF_DOCUMENTO AND CS_QTDE_SEPARADA = 0 AND STATUS = @STATUS_PENDENTE)", new
                        {
                            STATUS = StatusTI.ProcessadoMU.ToDescriptionString(),
                            dado.CS_REF_DOCUMENTO,
                            STATUS_PENDENTE = StatusTI.NaoProcesadoWMS.ToDescriptionString()
                        });
                    }
                }
            }
        }
    }
}
