/*
 * Sends the rows of TB_WMSINTERF_FALTA_SALDO that WMS has not yet processed to the
 * RetirarItemCarga API and then writes the result back onto each row. Execute runs under a lock
 * and refreshes the shared static settings first. It then passes the rows from
 * ConsultarDadosNaoProcessadosTabelaIntegracao to EnviarDadosApi. Both of those methods read the
 * static fields that Execute sets, so they depend on it having run first. When the WMS version
 * parameter is "BOX", Execute stops before doing any of this.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Dynamic;
using Dapper;
using Microsoft.CSharp.RuntimeBinder;
using GalraRo.MonitorIntegracaoWMS;
using GalraRo.MonitorIntegracaoWMS.Enums;
using GalraRo.MonitorIntegracaoWMS.Helpers;
using GalraRo.MonitorIntegracaoWMS.Models;
using Serilog;

namespace GalraRo.MonitorIntegracaoWMS.Job
{
    public class RetirarItemJob
    {
        /// <summary>
        /// Holds only the text after the last "/" of the configured endpoint. It is refreshed at
        /// most once an hour and kept across runs.
        /// </summary>
        static volatile string parametroEndPointObterPedidoAguardConferencia = "";
        /// <summary>
        /// Time of the last endpoint refresh, kept as a string. It starts empty, so TryParse fails,
        /// data stays DateTime.MinValue and the first run always refreshes.
        /// </summary>
        static volatile string dataUltimaBuscaParametro = "";
        static volatile bool versaoBoxInovatec = false;
        /// <summary>
        /// Re-read from the general parameters on every run. This default applies only until the
        /// first run.
        /// </summary>
        static volatile string ChaveMovimentacaoOrcamento = "C";

        public static void Execute()
        {
            // Serialises runs that share this lock, because the static fields are rewritten while
            // they are in use.
            lock (Main.SyncRetirarItem)
            {
                versaoBoxInovatec = Main.ParametroIntegracaoObterCache((int)TipoIntegracaoSistema.Wms, "VERSAO_WMS_INOVATECH").ToUpper().Trim() == "BOX";

                if (versaoBoxInovatec)
                {
                    return;
                }

                DateTime.TryParse(dataUltimaBuscaParametro, out DateTime data);
                // Example: if the last refresh was at 10:00, a run at 10:59 keeps the cached
                // endpoint, while a run at 11:00 or later fetches it again.
                if (data == DateTime.MinValue || data.AddHours(1) <= DateTime.Now)
                {
                    dataUltimaBuscaParametro = DateTime.Now.ToString();
                    parametroEndPointObterPedidoAguardConferencia = Main.ObterParametroIntegracao((int)TipoIntegracaoSistema.Wms, "INTEGRACAO_NF_SAIDA_NOME_ENDPOINT_PARA_OBTER_PEDIDOS_AG_CONFERENCIA").Trim();

                    // For "a/b/c" this gives "c". When there is no "/", indice is -1 and the whole
                    // trimmed value is kept.
                    int indice = parametroEndPointObterPedidoAguardConferencia.LastIndexOf("/");

                    if (indice > -1)
                    {
                        parametroEndPointObterPedidoAguardConferencia = parametroEndPointObterPedidoAguardConferencia.Substring(indice + 1);
                    }
                }

                ChaveMovimentacaoOrcamento = Main.Parametrizacao.ObterValorParametroGeral("WMS_CHAVE_MOVIMENTACAO").ToUpper();

                EnviarDadosApi(ConsultarDadosNaoProcessadosTabelaIntegracao());
            }
        }

        /// <summary>
        /// Returns rows that still have the not-processed status and a non-blank document
        /// reference. The BOX query also requires a matching document item whose quantity equals
        /// the requested quantity.
        /// </summary>
        public static IEnumerable<dynamic> ConsultarDadosNaoProcessadosTabelaIntegracao()
        {
            string consulta = "";

            if (!versaoBoxInovatec)
            {
                consulta = @"SELECT FS_REF_DOCUMENTO, FS_QTDE_SOLICITADA, FS_LOTE, FS_COD_PRODUTO
                    FROM TB_WMSINTERF_FALTA_SALDO
                    WHERE (STATUS = @STATUS) AND ISNULL(FS_REF_DOCUMENTO,'') != ''";
            }
            else
            {
                consulta = @"SELECT FS.FS_REF_DOCUMENTO, FS.FS_QTDE_SOLICITADA, FS.FS_LOTE, FS.FS_COD_PRODUTO
                FROM TB_WMSINTERF_FALTA_SALDO FS
                    JOIN TB_WMSINTERF_DOC_SAIDA_ITENS IT ON IT.DPIS_REFERENCIA = FS.FS_REF_DOCUMENTO AND IT.DPIS_COD_PRODUTO = FS.FS_COD_PRODUTO
                WHERE FS.STATUS = @STATUS
                    AND ISNULL(FS.FS_REF_DOCUMENTO,'') != ''
                    AND IT.DPIS_QTDE = FS.FS_QTDE_SOLICITADA";
            }

            using (var con = new SqlConnection(Main.ConnectionString))
            {
                // Dapper buffers the results by default, so the rows are already read before the
                // connection is disposed on return.
                return con.Query(consulta, new
                {
                    STATUS = StatusTI.NaoProcesadoWMS.ToDescriptionString()
                });
            }
        }

        public static void EnviarDadosApi(IEnumerable<dynamic> dadosNaoProcessados)
        {
            foreach (var dado in dadosNaoProcessados)
            {
                // Skipped rows keep their status, so they are selected again on the next run.
                if (String.IsNullOrEmpty(dado.FS_REF_DOCUMENTO))
                {
                    continue;
                }

                // A requested quantity of exactly zero is not sent. The row is left as it is, just
                // like a blank reference.
                if (((double)dado.FS_QTDE_SOLICITADA).Equals(0))
                {
                    continue;
                }

                dynamic objetoEnviar = new ExpandoObject();

                // In BOX mode the item is identified by list number, product and movement key.
                // Otherwise it is identified only by the outgoing document reference.
                if (versaoBoxInovatec)
                {
                    objetoEnviar.NumeroLista = dado.FS_REF_DOCUMENTO;
                    objetoEnviar.CodigoProduto = dado.FS_COD_PRODUTO;
                    objetoEnviar.ChaveMovimentacaoProduto = ChaveMovimentacaoOrcamento;
                    objetoEnviar.NumeroReferenciaDocumentoSaida = null;
                }
                else
                {
                    objetoEnviar.NumeroLista = null;
                    objetoEnviar.CodigoProduto = null;
                    objetoEnviar.ChaveMovimentacaoProduto = null;
                    objetoEnviar.NumeroReferenciaDocumentoSaida = dado.FS_REF_DOCUMENTO;
                }

                objetoEnviar.LoteProduto = dado.FS_LOTE;
                objetoEnviar.DesdobrarQuantidadeRestante = true;
                // Stays 8 unless the cached endpoint name contains the text below, in any case, in
                // which case it becomes 1.
                objetoEnviar.SituacaoConferencia = 8;

                if (parametroEndPointObterPedidoAguardConferencia.ToUpper().Contains("PEDIDOSAGUARDANDOFATURAMENTOCONFERENCIA"))
                {
                    objetoEnviar.SituacaoConferencia = 1;
                }

                using (SqlConnection con = new SqlConnection(Main.ConnectionString))
                {
                    // Blocks on the async POST. The token goes in the query string. A new
                    // connection is made for each row and used only for the status update.
                    dynamic resposta = JsonHttpClient.PostAsync<object, ResponseViewModel<bool>>(new Uri(Main.EndPoint + "OrcamentoIntegracao/RetirarItemCarga?token=" + Main.Token.Token), objetoEnviar).Result;

                    // On error the row is logged, recorded in the integration control as failed
                    // and marked with the error status and message. The loop then moves on to the
                    // next row.
                    if (resposta.HasError)
                    {
                        Log.Error("Retirar item: " + resposta.Error.UserMessage);

                        ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, dado.FS_REF_DOCUMENTO, "", (int)OperacaoIntegracaoSistema.ConfirmacaoSeparacaoPedidoVenda, (int)SituacaoIntegracaoSistema.ProcessadoComErro, 0, resposta.Error.UserMessage);

                        // The update is keyed by document, product and lot, so only this row gets
                        // this status, not the other rows of the document.
                        con.Execute(@"UPDATE TB_WMSINTERF_FALTA_SALDO
                                                                SET STATUS = @STATUS, DESC_ERRO = @DESC_ERRO
                                                                WHERE (FS_REF_DOCUMENTO = @FS_REF_DOCUMENTO AND ISNULL(FS_COD_PRODUTO, '') = ISNULL(@FS_COD_PRODUTO, '') AND ISNULL(FS_LOTE, '') = ISNULL(@FS_LOTE, ''))", new
                        {
                            STATUS = StatusTI.ProcessadoComErroMU.ToDescriptionString(),
                            DESC_ERRO = resposta.Error.UserMessage,
                            FS_REF_DOCUMENTO = dado.FS_REF_DOCUMENTO,
                            FS_COD_PRODUTO = dado.FS_COD_PRODUTO,
                            FS_LOTE = dado.FS_LOTE
                        });

                        continue;
                    }                   

                    // On success the control record is saved with an empty message. The row is
                    // then marked processed, matched by document, product and lot, with nulls
                    // treated as empty strings.
                    ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, dado.FS_REF_DOCUMENTO, "", (int)OperacaoIntegracaoSistema.ConfirmacaoSeparacaoPedidoVenda, (int)SituacaoIntegracaoSistema.ProcessadoComSucesso, 0, "");

                    con.Execute(@"UPDATE TB_WMSINTERF_FALTA_SALDO
                                                                SET STATUS = @STATUS
                                                                WHERE (FS_REF_DOCUMENTO = @FS_REF_DOCUMENTO AND ISNULL(FS_COD_PRODUTO, '') = ISNULL(@FS_COD_PRODUTO, '') AND ISNULL(FS_LOTE, '') = ISNULL(@FS_LOTE, ''))", new
                    {
                        STATUS = StatusTI.ProcessadoMU.ToDescriptionString(),
                        FS_REF_DOCUMENTO = dado.FS_REF_DOCUMENTO,
                        FS_COD_PRODUTO = dado.FS_COD_PRODUTO,
                        FS_LOTE = dado.FS_LOTE
                    });
                }
            }
        }
    }
}
