/*
 * Reads the document references still waiting for WMS processing from the stock write-off
 * interface table and posts each one to the remote stock-update endpoint. It then records the
 * result twice: in the integration-control log and in the row's STATUS column. Execute serialises
 * runs through a shared lock and sets a static flag for the run's duration.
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
    public class AtualizarEstoqueJob
    {
        /// <summary>
        /// Set only while Execute runs the query and the send; the finally block clears it even
        /// when either step throws.
        /// </summary>
        static bool Processando;

        public static void Execute()
        {
            lock (Main.SyncAtualizarEstoque)
            {
                if (!Processando)
                {
                    try
                    {
                        Processando = true;
                        EnviarDadosApi(ConsultarDadosNaoProcessadosTabelaIntegracao());
                    }
                    catch
                    {
                        throw;
                    }
                    finally
                    {
                        Processando = false;
                    }
                }
            }
        }

        public static IEnumerable<dynamic> ConsultarDadosNaoProcessadosTabelaIntegracao()
        {
            using (var conn = new SqlConnection(Main.ConnectionString))
            {
                // Dapper buffers results by default, so the returned rows stay usable after the
                // connection is disposed here.
                return conn.Query(@"SELECT CB_REF_DOCUMENTO
                FROM TB_WMSINTERF_CONF_BAIXA
                WHERE (STATUS = @STATUS)", new { STATUS = StatusTI.NaoProcesadoWMS.ToDescriptionString() });
            }
        }

        public static void EnviarDadosApi(IEnumerable<dynamic> dadosNaoProcessados)
        {
            foreach (var item in dadosNaoProcessados)
            {
                // Rows with a null or empty reference are skipped and keep their status, so the
                // next query returns them again.
                if (!string.IsNullOrEmpty(item.CB_REF_DOCUMENTO))
                {
                    dynamic request = new ExpandoObject();
                    request.NumeroOrdem = item.CB_REF_DOCUMENTO;

                    using (var conn = new SqlConnection(Main.ConnectionString))
                    {
                        // Result blocks until the POST completes; the document reference is the
                        // only field sent.
                        var response = JsonHttpClient.PostAsync<dynamic, ResponseViewModel<bool>>(
                                    new Uri($"{Main.EndPoint}notaFiscalSaida/atualizarEstoque?token={Main.Token.Token}"),
                                    request).Result;

                        // On failure the API's user message goes to the log, the control record
                        // and DESC_ERRO, and the row moves to the error status.
                        if (response.HasError)
                        {
                            Log.Error("Atualizar estoque: " + response.Error.UserMessage);

                            ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, item.CB_REF_DOCUMENTO, "", (int)OperacaoIntegracaoSistema.BaixaSaldo, (int)SituacaoIntegracaoSistema.ProcessadoComErro, 0, response.Error.UserMessage);
                            conn.Execute(@"UPDATE TB_WMSINTERF_CONF_BAIXA
                            SET STATUS = @STATUS, DESC_ERRO = @DESC_ERRO
                            WHERE (CB_REF_DOCUMENTO = @CB_REF_DOCUMENTO)", new { STATUS = StatusTI.ProcessadoComErroMU.ToDescriptionString(), DESC_ERRO = response.Error.UserMessage, item.CB_REF_DOCUMENTO });
                        }
                        else
                        {
                            ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, item.CB_REF_DOCUMENTO, "", (int)OperacaoIntegracaoSistema.BaixaSaldo, (int)SituacaoIntegracaoSistema.ProcessadoComSucesso, 0, "");
                            // Only STATUS changes here; DESC_ERRO keeps any earlier value.
                            conn.Execute(@"UPDATE TB_WMSINTERF_CONF_BAIXA
                            SET STATUS = @STATUS
                            WHERE (CB_REF_DOCUMENTO = @CB_REF_DOCUMENTO)", new { STATUS = StatusTI.ProcessadoMU.ToDescriptionString(), item.CB_REF_DOCUMENTO });
                        }
                    }
                }
            }
        }
    }
}
