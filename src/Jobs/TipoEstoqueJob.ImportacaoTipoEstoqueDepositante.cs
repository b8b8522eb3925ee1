/*
 * Writes stock-type-per-depositor rows into TB_WMSINTERF_TIPO_ESTOQUE_DEPOSITANTE for each stock
 * type available for sale and for each deposit, after resolving the stock type's depositor code
 * through two integration lookups. One connection and one running TED_CODIGO counter are shared
 * across the whole run, so the codes depend on the order and count of both input sequences. When
 * versaoBoxInovatec and TemIdentityDeposito are both set, the newest pending row per COD_ERP is
 * kept if identical and replaced otherwise. Otherwise matching pending rows are deleted and a
 * fresh NP row is inserted. Failed writes are logged, recorded in integration control as processed
 * with error, and the loops carry on.
 */
using Dapper;
using GalraRo.MonitorIntegracaoWMS.Enums;
using GalraRo.MonitorIntegracaoWMS.Helpers;
using GalraRo.MonitorIntegracaoWMS.Models;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace GalraRo.MonitorIntegracaoWMS.Jobs
{
    public partial class TipoEstoqueJob : IJob<TipoEstoqueViewModel>
    {
        #region importacao
        /// <summary>
        /// Every stock type in estoquesDisponiveisParaVenda is paired with every entry in
        /// depositos, so the inner work runs stock types × deposits times. If
        /// estoquesDisponiveisParaVenda is empty, nothing is written at all, not even deposit rows.
        /// </summary>
        private static void ImportarDadosTipoEstoqueDepositante(IEnumerable<TipoEstoqueViewModel> depositos, IEnumerable<TipoEstoqueViewModel> estoquesDisponiveisParaVenda)
        {
            // The statements run without a transaction, so each DELETE and INSERT stands on its
            // own: a failure partway leaves the earlier deletes and inserts of this run in place.
            using (var conn = new SqlConnection(Main.ConnectionString))
            {
                // Running TED_CODIGO value, bumped before each row write in both loops and never
                // reset per stock type. Identity path with stock types A and B and three deposits:
                // A gets 1, the deposits get 2, 3 and 4, B gets 5, and the deposits get 6, 7 and
                // 8. Non-identity path: A's first deposit gets 1 and A gets 2, then 3/4 and 5/6,
                // and B continues from 7 to 12.
                var depositanteCodigoTedCodigo = 0;

                //disponivel para venda
                foreach (var estoqueDisponivel in estoquesDisponiveisParaVenda)
                {
                    string depositanteBox;
                    int codigoDepositoMu;
                    try
                    {
                        // Two-step resolution: the stock type's full additional data maps to
                        // codigoDepositoMu, which GetCodigoParceiro then maps to depositanteBox.
                        // The same depositanteBox goes into this stock type's row and into every
                        // deposit row written during this iteration.
                        codigoDepositoMu = Main.Integracao.GetCodigoMu((int)TipoDeIntegracao.Filial, (int)OperacaoIntegracaoSistema.CadastroTipoEstoqueDepositante, estoqueDisponivel.DadoAdicionalCompleto, (int)CodigoDadoAdicional.WmsTipoDeEstoqueDisponivel);
                        depositanteBox = Main.Integracao.GetCodigoParceiro((int)TipoDeIntegracao.Filial, (int)OperacaoIntegracaoSistema.CadastroTipoEstoqueDepositante, codigoDepositoMu);
                    }
                    catch (Exception ex)
                    {
                        // A stock type whose codes cannot be resolved is logged and skipped; a
                        // DE/PARA miss is also recorded in integration control by the lookup.
                        Serilog.Log.Error("Ocorreu erro ao obter o depositante do tipo de estoque: " + estoqueDisponivel.Codigo + " - Erro: " + ex.Message);
                        continue;
                    }

                    // With both flags set, the stock type's own row is reconciled once here,
                    // before the deposit loop. Otherwise it is written inside the deposit loop
                    // below.
                    if (versaoBoxInovatec && TemIdentityDeposito == true) //box inovatec (já tem depositar cliente na Etapa 1)
                    {
                        string depositanteStrCliente;
                        try
                        {
                            // Inside this branch versaoBoxInovatec is true, so this yields null
                            // and TED_COD_DEPOSITANTE_ERP is written as null.
                            depositanteStrCliente = versaoBoxInovatec ? null : estoqueDisponivel.Codigo;
                            // Bumped before the lookup, so the comparison below checks against the
                            // code this row would get now.
                            depositanteCodigoTedCodigo++;
                            // Takes the newest pending row (status NP or P) for this COD_ERP, by
                            // highest TEDID. TOP 1 means SingleOrDefault sees at most one row, and
                            // null means there is none.
                            var depositanteCliente = conn.Query(@"SELECT TOP 1 * from TB_WMSINTERF_TIPO_ESTOQUE_DEPOSITANTE a WHERE  A.COD_ERP = @COD_ERP and A.STATUS in ('NP', 'P') order by a.TEDID desc", new { COD_ERP = estoqueDisponivel.Codigo }).SingleOrDefault();

                            // The row is kept only if every field equals what would be inserted
                            // now. Any difference replaces it, including a shifted TED_CODIGO
                            // caused by a change in input order or count.
                            bool inserir = true;
                            if (depositanteCliente != null)
                            {
                                // Trailing spaces are trimmed before comparing the codes, as in
                                // the depot branch.
                                if (depositanteCliente.TED_DEPOSITO == 1 &&
                                    depositanteCliente.TED_DEPOSITANTE?.ToString() == depositanteBox?.TrimEnd() &&
                                    depositanteCliente.TED_CODIGO == depositanteCodigoTedCodigo &&
                                    depositanteCliente.TED_COD_DEPOSITANTE_ERP?.TrimEnd() == depositanteStrCliente?.TrimEnd() &&
                                    depositanteCliente.COD_ERP?.TrimEnd() == estoqueDisponivel.Codigo?.TrimEnd())
                                {
                                    // Nothing is written when the existing row already matches, so
                                    // a rerun with unchanged input leaves this row as it is.
                                    inserir = false;
                                }
                                else
                                {
                                    // Only the newest matching row is removed; older pending rows
                                    // for the same COD_ERP stay untouched.
                                    conn.Execute("DELETE FROM TB_WMSINTERF_TIPO_ESTOQUE_DEPOSITANTE WHERE TEDID=@TEDID", new { TEDID = depositanteCliente.TEDID });
                                }
                            }

                            if (inserir)
                            {
                                // Every insert in this method writes STATUS NP, an empty DESC_ERRO
                                // and TED_DEPOSITO 1. TED_COD_DEPOSITO_ERP is null for the box
                                // variant and empty otherwise.
                                conn.Execute(@"INSERT INTO TB_WMSINTERF_TIPO_ESTOQUE_DEPOSITANTE (TED_DEPOSITO, TED_DEPOSITANTE, TED_CODIGO, STATUS, DESC_ERRO, TED_COD_DEPOSITO_ERP, TED_COD_DEPOSITANTE_ERP, COD_ERP) 
                                             VALUES (@TED_DEPOSITO, @TED_DEPOSITANTE, @TED_CODIGO, @STATUS, @DESC_ERRO, @TED_COD_DEPOSITO_ERP, @TED_COD_DEPOSITANTE_ERP, @COD_ERP)",
                                            new
                                            {
                                                TED_DEPOSITO = 1,
                                                TED_DEPOSITANTE = depositanteBox,
                                                TED_CODIGO = depositanteCodigoTedCodigo,
                                                STATUS = "NP",
                                                DESC_ERRO = "",
                                                TED_COD_DEPOSITO_ERP = (versaoBoxInovatec ? null : ""),
                                                TED_COD_DEPOSITANTE_ERP = depositanteStrCliente,
                                                COD_ERP = estoqueDisponivel.Codigo
                                            });
                            }
                        }
                        catch (Exception ex)
                        {
                            // Picks the field name shown in the log message alongside
                            // depositanteBox and the stock type code.
                            var nomeCampoCarga = versaoBoxInovatec ? "TED_COD_DEPOSITANTE_ERP" : "COD_ERP";
                            Serilog.Log.Error("Ocorreu erro ao gravar o tipo de estoque depositante (TED_DEPOSITANTE/" + nomeCampoCarga + "): (" + depositanteBox + "/" + estoqueDisponivel.Codigo + ") - Erro:" + ex.Message + "\n" + ex);
                            // Integration control gets a processed-with-error entry keyed by
                            // depositanteBox and the stock type code. The iteration then continues
                            // with the deposits for this stock type.
                            ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, depositanteBox, estoqueDisponivel.Codigo, (int)OperacaoIntegracaoSistema.CadastroTipoEstoqueDepositante, (int)SituacaoIntegracaoSistema.ProcessadoComErro, EnumLogTipo.Info, "Erro: " + ex.Message, "", "");
                        }
                    }

                    //todos depósitos
                    foreach (var deposito in depositos)
                    {
                        // For the box variant the deposit code is not stored as the depositor ERP
                        // code; the lote1 layout stores the deposit code there.
                        var depositanteStr = versaoBoxInovatec ? null : deposito.Codigo; //box inovatec (já tem depositar cliente na Etapa 1)

                        // Same keep-or-replace reconciliation as the stock type branch, keyed by
                        // the deposit's COD_ERP. It runs again for each stock type, so each pass
                        // compares the deposit's row against a new TED_CODIGO and possibly a
                        // different depositanteBox.
                        if (versaoBoxInovatec && TemIdentityDeposito == true) //box inovatec (já tem depositar cliente na Etapa 1)
                        {
                            try
                            {
                                var depositanteCliente = conn.Query(@"SELECT TOP 1 * from TB_WMSINTERF_TIPO_ESTOQUE_DEPOSITANTE a WHERE  A.COD_ERP = @COD_ERP and A.STATUS in ('NP', 'P') order by a.TEDID desc", new { COD_ERP = deposito.Codigo }).SingleOrDefault();

                                // Bumped after the lookup here, which changes nothing because the
                                // query does not use it; the comparison still sees the code this
                                // row would get.
                                depositanteCodigoTedCodigo++;
                                bool inserir = true;
                                if (depositanteCliente != null)
                                {
                                    if (depositanteCliente.TED_DEPOSITO == 1 &&
                                        depositanteCliente.TED_DEPOSITANTE?.ToString() == depositanteBox?.TrimEnd() &&
                                        depositanteCliente.TED_CODIGO == depositanteCodigoTedCodigo &&
                                        depositanteCliente.TED_COD_DEPOSITANTE_ERP?.TrimEnd() == depositanteStr?.TrimEnd() &&
                                        depositanteCliente.COD_ERP?.TrimEnd() == deposito.Codigo?.TrimEnd())
                                    {
                                        inserir = false;
                                    }
                                    else
                                    {
                                        conn.Execute("DELETE FROM TB_WMSINTERF_TIPO_ESTOQUE_DEPOSITANTE WHERE TEDID=@TEDID", new { TEDID = depositanteCliente.TEDID });
                                    }
                                }
                                if (inserir)
                                {
                                    conn.Execute(@"INSERT INTO TB_WMSINTERF_TIPO_ESTOQUE_DEPOSITANTE (TED_DEPOSITO, TED_DEPOSITANTE, TED_CODIGO, STATUS, DESC_ERRO, TED_COD_DEPOSITO_ERP, TED_COD_DEPOSITANTE_ERP, COD_ERP) 
                                             VALUES (@TED_DEPOSITO, @TED_DEPOSITANTE, @TED_CODIGO, @STATUS, @DESC_ERRO, @TED_COD_DEPOSITO_ERP, @TED_COD_DEPOSITANTE_ERP, @COD_ERP)",
                                                new
                                                {
                                                    TED_DEPOSITO = 1,
                                                    TED_DEPOSITANTE = depositanteBox,
                                                    TED_CODIGO = depositanteCodigoTedCodigo,
                                                    STATUS = "NP",
                                                    DESC_ERRO = "",
                                                    TED_COD_DEPOSITO_ERP = (versaoBoxInovatec ? null : ""),
                                                    TED_COD_DEPOSITANTE_ERP = depositanteStr,
                                                    COD_ERP = deposito.Codigo
                                                });
                                }
                            }
                            catch (Exception ex)
                            {
                                // The "[1]" tag marks the identity path. This integration-control
                                // entry has an empty second key, unlike the stock type failures,
                                // which pass the stock type code.
                                Serilog.Log.Error("Ocorreu erro ao gravar o tipo de estoque depositante: " + depositanteBox + " [1] - Erro: " + ex.Message + "\n" + ex);
                                ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, depositanteBox, "", (int)OperacaoIntegracaoSistema.CadastroTipoEstoqueDepositante, (int)SituacaoIntegracaoSistema.ProcessadoComErro, EnumLogTipo.Info, "Erro: " + ex.Message, "", "");
                            }
                        }

                        // Taken whenever TemIdentityDeposito is anything but true, so this block
                        // and the identity block above never both run for the same deposit.
                        if (TemIdentityDeposito != true)
                        {
                            try
                            {
                                // Clears pending rows before inserting, so repeated runs do not
                                // stack pending rows for the same pair. The box variant matches on
                                // COD_ERP and lote1 on TED_COD_DEPOSITANTE_ERP, each together with
                                // depositanteBox and the NaoProcesadoWMS status; rows in other
                                // states are kept.
                                if (versaoBoxInovatec) //box inovatec
                                    conn.Execute(@"DELETE FROM TB_WMSINTERF_TIPO_ESTOQUE_DEPOSITANTE WHERE COD_ERP = @COD_ERP AND TED_DEPOSITANTE = @TED_DEPOSITANTE AND STATUS = @STATUS",
                                        new { COD_ERP = deposito.Codigo, TED_DEPOSITANTE = depositanteBox, STATUS = StatusTI.NaoProcesadoWMS.ToDescriptionString() });
                                else //lote1
                                    conn.Execute(@"DELETE FROM TB_WMSINTERF_TIPO_ESTOQUE_DEPOSITANTE WHERE TED_COD_DEPOSITANTE_ERP = @TED_COD_DEPOSITANTE_ERP AND TED_DEPOSITANTE = @TED_DEPOSITANTE AND STATUS = @STATUS",
                                        new { TED_COD_DEPOSITANTE_ERP = depositanteStr, TED_DEPOSITANTE = depositanteBox, STATUS = StatusTI.NaoProcesadoWMS.ToDescriptionString() });

                                // Bumped only after the delete succeeds. A failed delete therefore
                                // leaves no gap in TED_CODIGO, while a failed insert does.
                                depositanteCodigoTedCodigo++;
                                conn.Execute(@"INSERT INTO TB_WMSINTERF_TIPO_ESTOQUE_DEPOSITANTE (TED_DEPOSITO, TED_DEPOSITANTE, TED_CODIGO, STATUS, DESC_ERRO, TED_COD_DEPOSITO_ERP, TED_COD_DEPOSITANTE_ERP, COD_ERP) 
                                             VALUES (@TED_DEPOSITO, @TED_DEPOSITANTE, @TED_CODIGO, @STATUS, @DESC_ERRO, @TED_COD_DEPOSITO_ERP, @TED_COD_DEPOSITANTE_ERP, @COD_ERP)",
                                            new
                                            {
                                                TED_DEPOSITO = 1,
                                                TED_DEPOSITANTE = depositanteBox,
                                                TED_CODIGO = depositanteCodigoTedCodigo,
                                                STATUS = "NP",
                                                DESC_ERRO = "",
                                                TED_COD_DEPOSITO_ERP = (versaoBoxInovatec ? null : ""),
                                                TED_COD_DEPOSITANTE_ERP = depositanteStr,
                                                COD_ERP = deposito.Codigo
                                            });
                            }
                            catch (Exception ex)
                            {
                                // The "[2]" tag marks the non-identity path. After the failure is
                                // recorded, control falls through to the stock type write below,
                                // which runs in its own try.
                                Serilog.Log.Error("Ocorreu erro ao gravar o tipo de estoque depositante: " + depositanteBox + " [2] - Erro: " + ex.Message + "\n" + ex);
                                Serilog.Log.Information(ex.Data.ToString());
                                Serilog.Log.Information(ex.ToString());
                                Serilog.Log.Information(ex.StackTrace.ToString());


                                ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, depositanteBox, "", (int)OperacaoIntegracaoSistema.CadastroTipoEstoqueDepositante, (int)SituacaoIntegracaoSistema.ProcessadoComErro, EnumLogTipo.Info, "Erro: " + ex.Message, "", "");
                            }

                            //disponivel para venda
                            try
                            {
                                // This stock type write sits inside the deposit loop, so its
                                // delete and insert run once per deposit, each insert taking the
                                // next TED_CODIGO. With no deposits, the stock type gets no row on
                                // this path.
                                var depositanteStrCliente = versaoBoxInovatec ? null : estoqueDisponivel.Codigo;
                                if (versaoBoxInovatec) //box inovatec
                                    conn.Execute(@"DELETE FROM TB_WMSINTERF_TIPO_ESTOQUE_DEPOSITANTE WHERE COD_ERP = @COD_ERP AND TED_DEPOSITANTE = @TED_DEPOSITANTE AND STATUS = @STATUS",
                                        new { COD_ERP = estoqueDisponivel.Codigo, TED_DEPOSITANTE = depositanteBox, STATUS = StatusTI.NaoProcesadoWMS.ToDescriptionString() });
                                else //lote1
                                    conn.Execute(@"DELETE FROM TB_WMSINTERF_TIPO_ESTOQUE_DEPOSITANTE WHERE TED_COD_DEPOSITANTE_ERP = @TED_COD_DEPOSITANTE_ERP AND TED_DEPOSITANTE = @TED_DEPOSITANTE AND STATUS = @STATUS",
                                        new { TED_COD_DEPOSITANTE_ERP = estoqueDisponivel.Codigo, TED_DEPOSITANTE = depositanteBox, STATUS = StatusTI.NaoProcesadoWMS.ToDescriptionString() });

                                // Incremented after the delete, as in the deposit write, so only a
                                // failed insert leaves a gap.
                                depositanteCodigoTedCodigo++;
                                conn.Execute(@"INSERT INTO TB_WMSINTERF_TIPO_ESTOQUE_DEPOSITANTE (TED_DEPOSITO, TED_DEPOSITANTE, TED_CODIGO, STATUS, DESC_ERRO, TED_COD_DEPOSITO_ERP, TED_COD_DEPOSITANTE_ERP, COD_ERP) 
                                             VALUES (@TED_DEPOSITO, @TED_DEPOSITANTE, @TED_CODIGO, @STATUS, @DESC_ERRO, @TED_COD_DEPOSITO_ERP, @TED_COD_DEPOSITANTE_ERP, @COD_ERP)",
                                            new
                                            {
                                                TED_DEPOSITO = 1,
                                                TED_DEPOSITANTE = depositanteBox,
                                                TED_CODIGO = depositanteCodigoTedCodigo,
                                                STATUS = "NP",
                                                DESC_ERRO = "",
                                                TED_COD_DEPOSITO_ERP = (versaoBoxInovatec ? null : ""),
                                                TED_COD_DEPOSITANTE_ERP = depositanteStrCliente,
                                                COD_ERP = estoqueDisponivel.Codigo
                                            });
                            }
                            catch (Exception ex)
                            {
                                // The label and message match the identity-path stock type
                                // failure, so both paths log this case the same way.
                                var nomeCampoCarga = versaoBoxInovatec ? "TED_COD_DEPOSITANTE_ERP" : "COD_ERP";
                                Serilog.Log.Error("Ocorreu erro ao gravar o tipo de estoque depositante (TED_DEPOSITANTE/" + nomeCampoCarga + "): (" + depositanteBox + "/" + estoqueDisponivel.Codigo + ") - Erro:" + ex.Message + "\n" + ex);
                                Serilog.Log.Information(ex.Data.ToString());
                                Serilog.Log.Information(ex.ToString());
                                Serilog.Log.Information(ex.StackTrace.ToString());
                                // Recorded with the stock type code as the second key, then the
                                // loop moves on to the next deposit, which repeats this same stock
                                // type write.
                                ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, depositanteBox, estoqueDisponivel.Codigo, (int)OperacaoIntegracaoSistema.CadastroTipoEstoqueDepositante, (int)SituacaoIntegracaoSistema.ProcessadoComErro, EnumLogTipo.Info, "Erro: " + ex.Message, "", "");
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
