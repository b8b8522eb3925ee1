/*
 * Pushes pending stock-balance rows from TB_WMSINTERF_BATIMENTO_SALDO to the integration API one
 * row at a time. Execute reads the rows in the not-processed status and claims each one through
 * AtualizarTabelaBatimentoSaldo by moving it to ProcessadoWMS. It then resolves the row's branch,
 * builds a payload and posts it. A row that posts cleanly stays in ProcessadoWMS. A failed lookup,
 * an API error or an exception moves it to ProcessadoComErroMU with the reason in DESC_ERRO.
 * Because every update filters on the current status, a second run's claim on the same row matches
 * nothing and the row is skipped.
 */
using Dapper;
using GalraRo.MonitorIntegracaoWMS.Enums;
using GalraRo.MonitorIntegracaoWMS.Helpers;
using GalraRo.MonitorIntegracaoWMS.Models;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Dynamic;

namespace GalraRo.MonitorIntegracaoWMS.Jobs
{
    public class BatimentoSaldoJob
    {
        /// <summary>
        /// Works through the rows selected once at the start, so rows added during the pass wait
        /// for the next call. Errors for a single row are caught and logged and the loop goes on.
        /// The stop check sits outside that handling and ends the call.
        /// </summary>
        public static void Execute()
        {
            using (var conn = new SqlConnection(Main.ConnectionString))
            {
                var saldos = conn.Query<dynamic>(
                    "SELECT * FROM TB_WMSINTERF_BATIMENTO_SALDO WHERE STATUS = @Status",
                    new { Status = StatusTI.NaoProcesadoWMS.ToDescriptionString() }
                );

                // A parameter value of "R", in any case, sends the product code as
                // ReferenciaProduto; any other value sends it as CodigoProduto.
                bool usarReferenciaProduto = Main.Parametrizacao.ObterValorParametroGeral("WMS_CHAVE_MOVIMENTACAO").ToUpper() == "R";
             
                foreach (var saldo in saldos)
                {
                  
                    // Checked before the row is claimed, so stopping here leaves this row and all
                    // later rows in the not-processed status for a later pass.
                    lock (Main.SyncBatimentoSaldo)
                    {
                        if (Main._stoppingBatimentoSaldo)
                        {
                            throw new Exception("Serviço parado antes de finalizar o processo da thread batimento saldo.");
                        }
                    }
                    // True while this run holds the row in ProcessadoWMS without a result; the
                    // outer catch then marks it as failed instead of leaving it there unsent.
                    bool reivindicado = false;
                    try
                    {
                        // Claims the row and clears DESC_ERRO, since the error argument is null.
                        // If another run already took the row, the update matches nothing and
                        // throws. The catch below then only logs it, because reivindicado is still
                        // false.
                        dynamic result = AtualizarTabelaBatimentoSaldo(conn, StatusTI.ProcessadoWMS, StatusTI.NaoProcesadoWMS, null, saldo);

                        if (result != 1)
                        {
                            continue;
                        }
                        reivindicado = true;
                        
                        // 7 is the fallback kept when the lookup throws. It is written to the
                        // control record and then fails the check below.
                        int filial = 7;
                        
                        try
                        {
                            filial = Main.Integracao.GetCodigoMu((int)TipoDeIntegracao.Filial, (int)OperacaoIntegracaoSistema.RegistroBatimentoSaldo, saldo.BS_COD_DEPOSITANTE?.ToString());
                        }
                        catch (Exception)
                        {
                            var erro = "Não foi possível obter o oid da filial com codigo integração [" + saldo.BS_COD_DEPOSITANTE?.ToString() + "]";
                            ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, filial.ToString(), saldo.BS_COD_TIPO_ESTOQUE_ERP?.ToString(), (int)OperacaoIntegracaoSistema.RegistroBatimentoSaldo, (int)SituacaoIntegracaoSistema.ProcessadoComErro, 0, erro);
                            // The row has left ProcessadoWMS here, so reivindicado is cleared. The
                            // outer catch then only logs, and a second update that would match no
                            // row is not attempted.
                            AtualizarTabelaBatimentoSaldo(conn, StatusTI.ProcessadoComErroMU, StatusTI.ProcessadoWMS, erro, saldo);
                            reivindicado = false;
                        }

                        // A lookup that returns without throwing but gives 7 or less also lands
                        // here; the outer catch then marks the row as failed with this message.
                        if (filial <= 7)
                        {
                            throw new Exception("Não foi possível obter o oid da filial com codigo integração [" + saldo.BS_COD_DEPOSITANTE?.ToString() + "]");
                        }

                        // ExpandoObject lets the product key take either of two property names, as
                        // chosen by usarReferenciaProduto.
                        dynamic message = new ExpandoObject();
                        message.OidTipoIntegracao = (int)TipoIntegracaoSistema.Wms;
                        message.OidFilial = filial;
                        if (usarReferenciaProduto)
                        {
                            message.ReferenciaProduto = saldo.BS_COD_PRODUTO;
                        }
                        else
                        {
                            message.CodigoProduto = saldo.BS_COD_PRODUTO;
                        }

                        // The ERP stock-type code is sent as the deposit code; a null code is sent
                        // as an empty string.
                        message.CodigoDeposito = saldo.BS_COD_TIPO_ESTOQUE_ERP ?? "";
                        message.QuantidadeExterna = saldo.BS_SALDO_DISPONIVEL;
                        message.DataAtualizacao = saldo.DATA_ATUALIZ;

                        // .Result blocks this thread until the post completes. A transport
                        // exception surfaces wrapped in an AggregateException, and the outer
                        // catch marks the row as failed.
                        var resultPost = JsonHttpClient.PostAsync<object, ResponseViewModel<bool>>(new Uri(Main.EndPoint + "estoqueIntegracao/gravar?token=" + Main.Token.Token), message).Result;
                        if (!resultPost.HasError)
                        {
                            // A response without an error ends the work for this row, leaving it
                            // in ProcessadoWMS.
                            continue;
                        }
                        // An error reported by the API is written to the log, to the control table
                        // and to the row, which moves to ProcessadoComErroMU.
                        Log.Error("Batimento Saldo: " + resultPost.Error.UserMessage);
                        ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, filial.ToString(), saldo.BS_COD_TIPO_ESTOQUE_ERP?.ToString(), (int)OperacaoIntegracaoSistema.RegistroBatimentoSaldo, (int)SituacaoIntegracaoSistema.ProcessadoComErro, 0, resultPost.Error.UserMessage);
                        AtualizarTabelaBatimentoSaldo(conn, StatusTI.ProcessadoComErroMU, StatusTI.ProcessadoWMS, resultPost.Error.UserMessage, saldo);
                    }
                    catch (Exception ex)
                    {
                        // Logs the message as an error, and the data, full text and stack trace as
                        // information.
                        Log.Error("Batimento Saldo: " + ex.Message);
                        Log.Information(ex.Data?.ToString());
                        Log.Information(ex?.ToString());
                        Log.Information(ex.StackTrace?.ToString());
                        if (reivindicado)
                            AtualizarTabelaBatimentoSaldo(conn, StatusTI.ProcessadoComErroMU, StatusTI.ProcessadoWMS, ex.Message, saldo);
                    }
                }
            }
        }

        /// <summary>
        /// Moves the row matched by saldo's five key columns from statusBuscar to statusAlterar and
        /// writes erroGravar to DESC_ERRO. Any affected count other than one throws, so a normal
        /// return is always 1.
        /// </summary>
        private static int AtualizarTabelaBatimentoSaldo(IDbConnection conexaoSql, StatusTI statusAlterar, StatusTI statusBuscar, string erroGravar, dynamic saldo)
        {
            // isnull on both sides treats NULL and '' as the same key. For example, a row whose
            // BS_COD_DEPOSITO is NULL matches a saldo whose value is null or empty, because both
            // sides become ''.
            string sqlAtualizaIntegracao = @"UPDATE TB_WMSINTERF_BATIMENTO_SALDO 
                SET STATUS = @StatusAlterar, DESC_ERRO = @ErroGravar
                WHERE STATUS = @StatusBuscar 
                        AND isnull( BS_COD_DEPOSITO, '') = isnull( @CodigoDeposito, '' )
                        AND isnull( BS_COD_DEPOSITANTE, '') = isnull( @CodigoDepositante, '' )
                        AND isnull( BS_COD_PRODUTO, '') = isnull( @CodigoProduto, '' )
                        AND isnull( BS_COD_TIPO_ESTOQUE, '') = isnull( @CodigoTipoDeposito, '' )
                        AND isnull( BS_COD_TIPO_ESTOQUE_ERP, '') = isnull( @CodigoTipoEstoqueERP, '' )
                ";

            // Statuses are stored as their description strings, the same form the select in
            // Execute filters on.
            string valorAlterado = statusAlterar.ToDescriptionString();
            string filtrar = statusBuscar.ToDescriptionString();

            // Each key is passed as its ToString text, or as null when the column is null, to
            // match the isnull handling in the WHERE clause.
            int resultado = conexaoSql.Execute(
                sqlAtualizaIntegracao,
                new
                {
                    StatusAlterar = valorAlterado,
                    StatusBuscar = filtrar,
                    CodigoDeposito = (saldo.BS_COD_DEPOSITO == null) ? null : saldo.BS_COD_DEPOSITO.ToString(),
                    CodigoDepositante = (saldo.BS_COD_DEPOSITANTE == null) ? null : saldo.BS_COD_DEPOSITANTE.ToString(),
                    CodigoProduto = (saldo.BS_COD_PRODUTO == null) ? null : saldo.BS_COD_PRODUTO.ToString(),
                    CodigoTipoDeposito = (saldo.BS_COD_TIPO_ESTOQUE == null) ? null : saldo.BS_COD_TIPO_ESTOQUE.ToString(),
                    CodigoTipoEstoqueERP = (saldo.BS_COD_TIPO_ESTOQUE_ERP == null) ? null : saldo.BS_COD_TIPO_ESTOQUE_ERP.ToString(),
                    erroGravar
                }
            );

            // Rows are identified only by these key columns, so duplicates would all be updated
            // together; this throw stops the caller from treating that as a single claim. A claim
            // first marks the duplicates it took as failed with this message (that update matches
            // them all too, so it is the one that throws), so they are not left unsent.
            if (resultado > 1)
            {
                // Puts the row's values into the message, so the log and DESC_ERRO show which key
                // is duplicated.
                var erro = "Atualização da tabela [TB_WMSINTERF_BATIMENTO_SALDO] afetou mais de 1 linha. \n" + saldo + "\n";
                if (statusAlterar == StatusTI.ProcessadoWMS)
                    AtualizarTabelaBatimentoSaldo(conexaoSql, StatusTI.ProcessadoComErroMU, statusAlterar, erro, saldo);
                throw new Exception(erro);
            }

            // No match means the row is no longer in statusBuscar, for example because another run
            // already claimed it. The throw tells the caller it does not hold the row.
            if (resultado == 0)
            {
                throw new Exception("Atualizacao da tabela [TB_WMSINTERF_BATIMENTO_SALDO] não alterou nenhuma linha. \n" + saldo + "\n");
            }

            return resultado;
        }


    }
}
