/*
 * Reads pending stock adjustment rows from TB_WMSINTERF_ACERTO_SALDO, grouped by their descriptive
 * columns with quantities summed. It posts each group to the WMS HTTP endpoint as an inventory
 * record, then writes a processed or error status back onto the group's source rows. Execute
 * drives the run: BuscarDadosTI fetches the groups, each is turned into a dynamic payload, and
 * AtualizarTI updates the matching rows. Failures are also reported through
 * EnviarControleIntegracao, which swallows its own errors. A static flag makes overlapping calls
 * return at once, and a shared stop flag read under a lock ends the loop between records.
 */
using Dapper;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using Serilog;
using GalraRo.MonitorIntegracaoWMS.Enums;
using GalraRo.MonitorIntegracaoWMS.Models;
using GalraRo.MonitorIntegracaoWMS.Helpers;

namespace GalraRo.MonitorIntegracaoWMS.Jobs
{
    public class AcertoEstoqueJob
    {
        /// <summary>
        /// True for the span of a run; a call made while it is true returns without doing any work.
        /// </summary>
        private static bool Processando;
      
        public static void Execute()
        {
            if (Processando == false)
            {
                try
                {
                    Processando = true;

                    // One connection serves the select and every status update of the run.
                    using (var conexao = new SqlConnection(Main.ConnectionString))
                    {
                        // Each element is one dynamic grouped row; an empty result leaves the loop
                        // below with nothing to do.
                        dynamic acertos = BuscarDadosTI(conexao);
                        // The parameter "R", compared after upper-casing, sends AE_PRODUTO as
                        // ReferenciaProduto; any other value sends it as CodigoProduto.
                        var usarChaveMovimentacao = Main.Parametrizacao.ObterValorParametroGeral("WMS_CHAVE_MOVIMENTACAO").ToUpper() == "R";

                        foreach (var acerto in acertos)
                        {
                            // Throwing here leaves the loop between records. Groups already
                            // handled keep their new status, and the rest stay not processed, so a
                            // later run picks them up.
                            lock (Main.SyncAcertoEstoque)
                            {
                                if (Main._stoppingAcertoEstoque)
                                    throw new Exception("Serviço parado antes de finalizar o processo da thread acerto de estoque.");
                            }

                            try
                            {
                                dynamic content = new ExpandoObject();
                                // The depositor code is mapped through the DE/PARA lookup to the
                                // branch identifier. A missing mapping throws and is handled in
                                // the catch below.
                                content.OidFilial = Main.Integracao.GetCodigoMu((int)TipoDeIntegracao.Filial, (int)OperacaoIntegracaoSistema.RegistroInventario, acerto.AE_COD_DEPOSITANTE.ToString());

                                if (usarChaveMovimentacao)
                                    content.ReferenciaProduto = acerto.AE_PRODUTO;
                                else
                                    content.CodigoProduto = acerto.AE_PRODUTO;

                                content.CodigoLote = acerto.AE_LOTE;
                                content.QuantidadeConferida = acerto.AE_QTDE;
                                // AE_DATA_ACERTO must be text in exactly dd/MM/yyyy form; anything
                                // else makes ParseExact throw, and the group is marked as an error
                                // in the catch.
                                content.DataInventario = DateTime.ParseExact(acerto.AE_DATA_ACERTO, "dd/MM/yyyy", null);

                                // Blocks on the asynchronous post through Result, so a transport
                                // failure arrives as an exception in the catch below rather than
                                // as an error reply.
                                var result = JsonHttpClient.PostAsync<object, ResponseViewModel<bool>>(new Uri(Main.EndPoint + "estoqueIntegracao/inseririnventario" + "?token=" + Main.Token.Token), content).Result;

                                // An error reply is logged to integration control with the branch
                                // identifier as related key, and the group's rows get the error
                                // status and the server's user message.
                                if (result.HasError)
                                {
                                    EnviarControleIntegracao(acerto.AE_PRODUTO, content.OidFilial.ToString(), result.Error.UserMessage, SituacaoIntegracaoSistema.ProcessadoComErro);
                                    AtualizarTI(conexao, StatusTI.ProcessadoComErroWMS, StatusTI.NaoProcesadoWMS, result.Error.UserMessage, acerto);

                                }
                                else
                                {
                                    // On success DESC_ERRO is overwritten with null.
                                    AtualizarTI(conexao, StatusTI.ProcessadoWMS, StatusTI.NaoProcesadoWMS, null, acerto);
                                }
                            }
                            catch (Exception exc)
                            {
                                // The missing-mapping message gets no control entry, but the rows
                                // are still marked with the error status and the message. Because
                                // the query reads only not-processed rows, such a group is not
                                // fetched again.
                                if (!exc.Message.Contains("Código MU não encontrado na tabela DE/PARA."))
                                    EnviarControleIntegracao(acerto.AE_PRODUTO, string.Empty, exc.Message, SituacaoIntegracaoSistema.ProcessadoComErro);

                                AtualizarTI(conexao, StatusTI.ProcessadoComErroWMS, StatusTI.NaoProcesadoWMS, exc.Message, acerto);

                                Log.Error($"Acerto de estoque. Erro: { exc.Message }");
                                Log.Information(exc.Data.ToString());
                                Log.Information(exc.ToString());
                                Log.Information(exc.StackTrace.ToString());
                            }

                        }
                    }
                }
                catch
                {
                    // Rethrows unchanged; the block exists only so that finally resets the flag.
                    throw;
                }
                finally
                {
                    // Runs on every exit path, including a stop request, so the next call can
                    // start a run.
                    Processando = false;
                }
            }
        }

        /// <summary>
        /// Groups not-processed rows by every column except AE_QTDE, folding a null lot into an
        /// empty string, and sums the quantities. For example, two rows of the same product and lot
        /// with quantities 3 and 2 become one record with 5. Results are ordered by deposit, then
        /// product.
        /// </summary>
        public static object BuscarDadosTI(IDbConnection conexaoSql)
        {
            return conexaoSql.Query<object>(@"SELECT AE_COD_DEPOSITO, AE_COD_DEPOSITANTE, AE_DOCUMENTO, AE_PRODUTO, ISNULL(AE_LOTE, '') AE_LOTE,
                                                    AE_COD_TIPO_ESTOQUE, AE_OBSERVACAO, AE_DATA_ACERTO, AE_COD_TIPO_ACERTO, 
		                                            STATUS, DESC_ERRO, NUM_ACERTO, AE_COD_TIPO_ESTOQUE_ERP, AE_COD_DEPOSITO_ERP,
                                                    AE_COD_DEPOSITANTE_ERP, SUM(AE_QTDE) AE_QTDE
                                            FROM TB_WMSINTERF_ACERTO_SALDO
                                            WHERE STATUS = @Status
                                            GROUP BY AE_COD_DEPOSITO, AE_COD_DEPOSITANTE, AE_DOCUMENTO, AE_PRODUTO, ISNULL(AE_LOTE, ''),
                                                    AE_COD_TIPO_ESTOQUE, AE_OBSERVACAO, AE_DATA_ACERTO, AE_COD_TIPO_ACERTO,
		                                            STATUS, DESC_ERRO, NUM_ACERTO, AE_COD_TIPO_ESTOQUE_ERP, AE_COD_DEPOSITO_ERP, 
                                                    AE_COD_DEPOSITANTE_ERP
                                            ORDER BY AE_COD_DEPOSITO, AE_PRODUTO", new { Status = StatusTI.NaoProcesadoWMS.ToDescriptionString() });
        }

        /// <summary>
        /// statusBuscar must match the status the group was read with, or no row is updated. A null
        /// lot is sent as an empty string to match the ISNULL in the filter. DESC_ERRO is matched
        /// on its old value and replaced with erroGravar in the same statement. The return value is
        /// the count of rows changed, and the optional transaction is passed straight to Dapper.
        /// </summary>
        public static int AtualizarTI(IDbConnection conexaoSql, StatusTI statusAlterar, StatusTI statusBuscar, string erroGravar, dynamic acerto, SqlTransaction transacao = null)
        {
            // The update targets the rows that still have the searched status and match every
            // grouped column of the record, so one grouped record marks exactly its source rows;
            // a null column matches a null value.
            return conexaoSql.Execute(@"UPDATE TB_WMSINTERF_ACERTO_SALDO 
                                           SET STATUS = @StatusAlterar, DESC_ERRO = @ErroGravar
                                        WHERE STATUS = @StatusBuscar 
                                            AND AE_COD_DEPOSITO = @CodigoDeposito 
                                            AND AE_COD_DEPOSITANTE = @CodigoDepositante
                                            AND AE_PRODUTO = @CodigoProduto 
                                            AND ISNULL(AE_LOTE, '') = @CodigoLote
                                            AND ISNULL(AE_DOCUMENTO, '') = ISNULL(@Documento, '') AND ISNULL(AE_DATA_ACERTO, '') = ISNULL(@DataAcerto, '')
                                            AND ISNULL(AE_COD_TIPO_ESTOQUE, '') = ISNULL(@TipoEstoque, '') AND ISNULL(AE_OBSERVACAO, '') = ISNULL(@Observacao, '')
                                            AND ISNULL(AE_COD_TIPO_ACERTO, '') = ISNULL(@TipoAcerto, '') AND ISNULL(NUM_ACERTO, 0) = ISNULL(@NumAcerto, 0)
                                            AND ISNULL(AE_COD_TIPO_ESTOQUE_ERP, '') = ISNULL(@TipoEstoqueErp, '') AND ISNULL(AE_COD_DEPOSITO_ERP, '') = ISNULL(@DepositoErp, '')
                                            AND ISNULL(AE_COD_DEPOSITANTE_ERP, '') = ISNULL(@DepositanteErp, '') AND ISNULL(DESC_ERRO, '') = ISNULL(@DescErro, '')"
                , new { StatusAlterar = statusAlterar.ToDescriptionString(), StatusBuscar = statusBuscar.ToDescriptionString(), CodigoDeposito = acerto.AE_COD_DEPOSITO.ToString(), CodigoDepositante = acerto.AE_COD_DEPOSITANTE.ToString(),
                    CodigoProduto = acerto.AE_PRODUTO.ToString(), CodigoLote = acerto.AE_LOTE == null ? string.Empty : acerto.AE_LOTE.ToString(), ErroGravar = erroGravar,
                    Documento = acerto.AE_DOCUMENTO?.ToString(), DataAcerto = acerto.AE_DATA_ACERTO?.ToString(), TipoEstoque = acerto.AE_COD_TIPO_ESTOQUE?.ToString(), Observacao = acerto.AE_OBSERVACAO?.ToString(),
                    TipoAcerto = acerto.AE_COD_TIPO_ACERTO?.ToString(), NumAcerto = acerto.NUM_ACERTO, TipoEstoqueErp = acerto.AE_COD_TIPO_ESTOQUE_ERP?.ToString(),
                    DepositoErp = acerto.AE_COD_DEPOSITO_ERP?.ToString(), DepositanteErp = acerto.AE_COD_DEPOSITANTE_ERP?.ToString(), DescErro = acerto.DESC_ERRO?.ToString() }, transacao);
        }

        /// <summary>
        /// Saves one control entry for the WMS integration with the inventory record operation. Any
        /// exception from Save is logged and swallowed, so a failed report does not change how
        /// Execute handles the record.
        /// </summary>
        private static void EnviarControleIntegracao(string chavePrimaria, string chavePrimariaRelacionada, string descricaoErro, SituacaoIntegracaoSistema situacao)
        {
            try
            {
                ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, chavePrimaria, chavePrimariaRelacionada, (int)OperacaoIntegracaoSistema.RegistroInventario, (int)situacao, 0, descricaoErro, "", "");
            }
            catch (Exception exc)
            {
                Log.Error($"Erro ao reportar erro de processo/banco de acerto de estoque: { chavePrimaria } - { chavePrimariaRelacionada } - Erro: { exc.Message }");
                Log.Information(exc.Data.ToString());
                Log.Information(exc.ToString());
                Log.Information(exc.StackTrace.ToString());
            }
        }
    }
}
