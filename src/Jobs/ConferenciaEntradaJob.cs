/*
 * Sends pending inbound-receipt count rows from a SQL Server interface table to the WMS
 * integration endpoint and records each outcome. Execute runs under a shared lock and reads
 * pending rows through BuscarDadosTI. It posts one payload per row, writes an integration-control
 * record through EnviarControleIntegracao, and moves the matching table rows out of the pending
 * status through AtualizarTI. An error response or an exception marks the row as failed, except an
 * exception carrying the DE/PARA lookup message, which leaves it pending for a later pass. The
 * static Processando flag and the lock are the state shared between calls.
 */
namespace GalraRo.MonitorIntegracaoWMS.Jobs
{
    using Dapper;
    using GalraRo.MonitorIntegracaoWMS.Enums;
    using GalraRo.MonitorIntegracaoWMS.Helpers;
    using GalraRo.MonitorIntegracaoWMS.Models;
    using Newtonsoft.Json;
    using Serilog;
    using System;
    using System.Data.SqlClient;
    using System.Dynamic;
    using System.Linq;

    public class ConferenciaEntradaJob
    {
        /// <summary>
        /// Set for the length of a pass and cleared in finally before the lock is released. A
        /// thread waiting on the lock therefore still runs its own full pass afterwards. The flag
        /// only turns away a nested call made on the thread that already holds the lock, since C#
        /// locks are re-entrant.
        /// </summary>
        static bool Processando = false;
        public static void Execute()
        {
            lock (Main.SyncConferenciaEntrada)
            {
                if (Processando == false)
                {
                    try
                    {
                        Processando = true;
                       
                        // The connection is never opened here. Dapper opens and closes it around
                        // each query or update, and the using block disposes it at the end of the
                        // pass.
                        using (SqlConnection conexaoSql = new SqlConnection(Main.ConnectionString))
                        {
                            // A parameter value of R, in any case, sends the product code as a
                            // reference, and any other value sends it as a product code. It is
                            // read once per pass, so a change takes effect on the next pass.
                            bool usaRef = (Main.Parametrizacao.ObterValorParametroGeral("WMS_CHAVE_MOVIMENTACAO").ToUpper() == "R");

                            Log.Information("INICIO COnferencia \n\n\\n\n");
                            // Dapper buffers the query by default, so all pending rows are loaded
                            // before the loop starts. The status updates made inside the loop do
                            // not change the set being walked.
                            foreach (var conferencia in ConferenciaEntradaJob.BuscarDadosTI(conexaoSql))
                            {
                                try
                                {
                                    Log.Information(string.Format("----- Conferindo={0} --  \n{1}", conferencia.CE_REF_DOCUMENTO, JsonConvert.SerializeObject(conferencia)));

                                    // An ExpandoObject is used so that only one of
                                    // ReferenciaProduto or CodigoProduto is set on the payload,
                                    // depending on usaRef.
                                    dynamic conferenciaEntradaTI = new ExpandoObject();
                                    conferenciaEntradaTI.OidTipoIntegracao = TipoIntegracaoSistema.Wms;
                                    conferenciaEntradaTI.IdItemNota = conferencia.CE_REF_DOCUMENTO;

                                    if (usaRef)
                                        conferenciaEntradaTI.ReferenciaProduto = conferencia.CE_COD_PRODUTO;
                                    else
                                        conferenciaEntradaTI.CodigoProduto = conferencia.CE_COD_PRODUTO;

                                    // The lot read by the query is not sent; the payload carries
                                    // an empty internal lot. The lot is still used to match rows
                                    // in AtualizarTI.
                                    conferenciaEntradaTI.LoteInterno = String.Empty;
                                    conferenciaEntradaTI.QuantidadeConferida = conferencia.CE_QTDE;

                                    // Blocks on the task while the lock is held, so each row waits
                                    // for its response before the next is sent. The token travels
                                    // in the query string.
                                    var result = JsonHttpClient.PostAsync<object, ResponseViewModel<bool>>(new Uri(Main.EndPoint + "conferenciaEntrada?token=" + Main.Token.Token), conferenciaEntradaTI).Result;
                                    Log.Information(string.Format("----- Conferindo={0} --  Retorno={1}\n\n\n", conferencia.CE_REF_DOCUMENTO, JsonConvert.SerializeObject(result)));

                                    // An error response still counts as handled. The control
                                    // record and the status update each sit in their own try, so a
                                    // failure in one does not skip the other. The continue
                                    // bypasses the success path below.
                                    if (result.HasError)
                                    {
                                        try
                                        {
                                            EnviarControleIntegracao(conferencia.CE_REF_DOCUMENTO, conferencia.DPIE_NUM_DOCUMENTO, result.Error.UserMessage, SituacaoIntegracaoSistema.ProcessadoComErro);
                                        }
                                        catch (Exception e)
                                        {
                                            // The prefixes 1ª to 6ª tell a log reader which of the
                                            // catch points in this method fired.
                                            Log.Error("1ª - Conferencia de entrada. Erro: " + e.Message);
                                            Log.Information(e.Data.ToString());
                                            Log.Information(e.ToString());
                                            Log.Information(e.StackTrace.ToString());
                                        }

                                        try
                                        {
                                            // Moves the row from NaoProcesadoWMS to
                                            // ProcessadoComErroWMS with the service's user
                                            // message, so BuscarDadosTI does not return it again.
                                            ConferenciaEntradaJob.AtualizarTI(conexaoSql, Enums.StatusTI.ProcessadoComErroWMS, Enums.StatusTI.NaoProcesadoWMS, result.Error.UserMessage, conferencia);
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Error("2ª - Conferencia de entrada. Erro: " + e.Message);
                                            Log.Information(e.Data.ToString());
                                            Log.Information(e.ToString());
                                            Log.Information(e.StackTrace.ToString());
                                        }

                                        continue;
                                    }

                                    try
                                    {
                                        EnviarControleIntegracao(conferencia.CE_REF_DOCUMENTO, conferencia.DPIE_NUM_DOCUMENTO, String.Empty, SituacaoIntegracaoSistema.ProcessadoComSucesso);
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Error("3ª - Conferencia de entrada. Erro: " + e.Message);
                                        Log.Information(e.Data.ToString());
                                        Log.Information(e.ToString());
                                        Log.Information(e.StackTrace.ToString());
                                    }

                                    try
                                    {
                                        // Passes null to clear DESC_ERRO and marks the row
                                        // ProcessadoWMS. The status guard in AtualizarTI makes
                                        // this change nothing for rows already moved.
                                        ConferenciaEntradaJob.AtualizarTI(conexaoSql, Enums.StatusTI.ProcessadoWMS, Enums.StatusTI.NaoProcesadoWMS, null, conferencia);
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Error("4ª - Conferencia de entrada. Erro: " + e.Message);
                                        Log.Information(e.Data.ToString());
                                        Log.Information(e.ToString());
                                        Log.Information(e.StackTrace.ToString());
                                    }
                                }
                                catch (Exception e)
                                {
                                    // An exception with the DE/PARA lookup message is only logged.
                                    // The row stays pending, so it is retried on every pass until
                                    // the mapping exists. Any other exception marks the row as
                                    // failed, as an error response does.
                                    if (!e.Message.Contains("Código MU não encontrado na tabela DE/PARA."))
                                    {
                                        try
                                        {
                                            EnviarControleIntegracao(conferencia.CE_REF_DOCUMENTO, conferencia.DPIE_NUM_DOCUMENTO, e.Message, Enums.SituacaoIntegracaoSistema.ProcessadoComErro);
                                        }
                                        catch { }

                                        try
                                        {
                                            ConferenciaEntradaJob.AtualizarTI(conexaoSql, Enums.StatusTI.ProcessadoComErroWMS, Enums.StatusTI.NaoProcesadoWMS, e.Message, conferencia);
                                        }
                                        catch (Exception e5)
                                        {
                                            Log.Error("5ª - Conferencia de entrada. Erro: " + e5.Message);
                                        }
                                    }

                                    Log.Error("6ª - Conferencia de entrada. Erro: " + e.Message);
                                    Log.Information(e.Data.ToString());
                                    Log.Information(e.ToString());
                                    Log.Information(e.StackTrace.ToString());
                                }
                            }
                            Log.Information("FIM COnferencia \n\n\\n\n");
                        }
                    }
                    catch
                    {
                        // Failures outside the per-row catch, such as reading the parameter or
                        // running the pending query, go to the caller. The finally still clears
                        // the flag so the next call can run.
                        throw;
                    }
                    finally
                    {
                        Processando = false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns every pending row, grouped and ordered by document, invoice number and product.
        /// A null lot is read as an empty string so it matches the same rule used in AtualizarTI.
        /// An item has one row per lot in the items table, so the join reads its distinct number
        /// only, and each count is summed once.
        /// </summary>
        public static dynamic BuscarDadosTI(System.Data.IDbConnection conexaoSql)
        {
            // Because CE_LOTE is in the GROUP BY, each result row is one reference, product and
            // lot. For example, two pending rows for the same reference, product and lot with
            // counts 3 and 2 come back as one row with CE_QTDE 5. The status parameter is the
            // description string of NaoProcesadoWMS, the same value AtualizarTI searches for.
            return conexaoSql.Query<dynamic>(@"SELECT 
	                DE.DPIE_NUM_DOCUMENTO, CE.CE_REF_DOCUMENTO, CE.CE_COD_PRODUTO, SUM(CE.CE_QTDE) as CE_QTDE, ISNULL(CE.CE_LOTE,'') AS CE_LOTE
                FROM 
	                TB_WMSINTERF_CONF_ENTRADA CE
	                JOIN (SELECT DISTINCT DPIE_REF_DOCUMENTO, DPIE_NUM_DOCUMENTO FROM TB_WMSINTERF_DOC_ENTRADA_ITENS) DE ON DE.DPIE_REF_DOCUMENTO = CE.CE_REF_DOCUMENTO
                WHERE
	                CE.STATUS = @Status
                GROUP BY 
	                DE.DPIE_NUM_DOCUMENTO, CE.CE_REF_DOCUMENTO, CE.CE_COD_PRODUTO, CE.CE_LOTE
                ORDER BY CE.CE_REF_DOCUMENTO, DE.DPIE_NUM_DOCUMENTO, CE.CE_COD_PRODUTO"
                , new
                {
                    Status = Enums.StatusTI.NaoProcesadoWMS.ToDescriptionString()
                });
        }

        /// <summary>
        /// Returns the number of rows changed. Only rows still at statusBuscar with the same
        /// reference, product and lot are updated, so all source rows summed into one result of
        /// BuscarDadosTI change together. A second call with the same status pair changes 0 rows. A
        /// null lot is sent as an empty string to match the ISNULL comparison. With no transaction
        /// given, the update runs on its own.
        /// </summary>
        public static int AtualizarTI(System.Data.IDbConnection conexaoSql, Enums.StatusTI statusAlterar, Enums.StatusTI statusBuscar, string erroGravar, dynamic conferencia, System.Data.SqlClient.SqlTransaction transacao = null)
        {
            return conexaoSql.Execute(@"UPDATE TB_WMSINTERF_CONF_ENTRADA 
                    SET STATUS = @StatusAlterar, DESC_ERRO = @ErroGravar
                WHERE STATUS = @StatusBuscar 
                    AND CE_REF_DOCUMENTO = @IdItemNotaEntrada                                             
                    AND CE_COD_PRODUTO = @CodigoProduto 
                    AND ISNULL(CE_LOTE, '') = @CodigoLote"
                , new
                {
                    StatusAlterar = statusAlterar.ToDescriptionString(),
                    StatusBuscar = statusBuscar.ToDescriptionString(),
                    @IdItemNotaEntrada = conferencia.CE_REF_DOCUMENTO,
                    @CodigoProduto = conferencia.CE_COD_PRODUTO,
                    @CodigoLote = conferencia.CE_LOTE != null ? conferencia.CE_LOTE.ToString() : string.Empty,
                    ErroGravar = erroGravar
                }
                , transaction: transacao);
        }

        /// <summary>
        /// Exceptions from the writer are logged here and not rethrown, so a failed control record
        /// does not stop the status update that follows in Execute.
        /// </summary>
        private static void EnviarControleIntegracao(string chavePrimaria, string chavePrimariaRelacionada, string descricaoErro, SituacaoIntegracaoSistema situacao)
        {
            try
            {
                // Enum values are passed as integers. The key pair is the document reference and
                // its invoice number from the pending row.
                ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, chavePrimaria, chavePrimariaRelacionada, (int)OperacaoIntegracaoSistema.ConferenciaEntrada, (int)situacao, 0, descricaoErro, "", "");
            }
            catch (Exception e)
            {
                Log.Error("Aconteceu um problema, ao tentar reportar um erro no monitor para a ControleIntegracao. Processo/Banco de conferência de entrada: " + chavePrimaria + " - " + chavePrimariaRelacionada + " - Erro: " + e.Message);
            }
        }
    }
}
