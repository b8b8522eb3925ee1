/*
 * Reports stock-type interface rows that are in error status 'ER'. Each row gets an ERP code from
 * the integration mapping or, failing that, its own COD_ERP, is switched to status 'ME', and is
 * saved as processed with error along with its DESC_ERRO. One connection serves the read and every
 * update, and a failure on one row is logged without stopping the rest.
 */
using System;
using System.Data.SqlClient;
using Dapper;
using Serilog;
using GalraRo.MonitorIntegracaoWMS.Models;
using System.Linq;
using GalraRo.MonitorIntegracaoWMS.Enums;
using GalraRo.MonitorIntegracaoWMS.Helpers;

namespace GalraRo.MonitorIntegracaoWMS.Jobs
{
    public partial class TipoEstoqueJob : IJob<TipoEstoqueViewModel>
    {
        private static void ExportarErrosTipoEstoque()
        {
            using (SqlConnection cnn = new SqlConnection(Main.ConnectionString))
            {
                // The rows are read into a list before the loop starts, so the updates below do
                // not change the rows being iterated.
                var erros = cnn.Query(@"SELECT COD_ERP, DESC_ERRO, TE_DESCRICAO, TE_CODIGO, COD_ERP, TE_DEPOSITO_ERP
                    FROM  TB_WMSINTERF_TIPO_ESTOQUE
                    WHERE STATUS = 'ER'").ToList();

                foreach (var erro in erros)
                {
                    try
                    {
                        var codigoMu = Main.Integracao.GetCodigoMu(
                            (int)TipoDeIntegracao.Filial, (int)OperacaoIntegracaoSistema.CadastroTipoEstoqueDepositante, 
                            erro.COD_ERP + " " + erro.TE_DESCRICAO, (int)CodigoDadoAdicional.WmsTipoDeEstoqueDisponivel);
                        var codErp = codigoMu.ToString();
                        // An empty or "0" mapping result counts as no mapped code, so the row's
                        // own COD_ERP is reported instead.
                        if(string.IsNullOrEmpty(codErp) || codErp.Equals("0"))
                        {
                            codErp = erro.COD_ERP;
                        }
                        // The row is matched by its original COD_ERP, not the mapped one. Keeping
                        // STATUS = 'ER' in the filter leaves rows that have already moved
                        // untouched.
                        cnn.Execute(@"UPDATE TB_WMSINTERF_TIPO_ESTOQUE SET STATUS = 'ME' 
                            WHERE STATUS = 'ER'
                                AND TE_CODIGO = @TeCodigo
                                AND COD_ERP = @CodErp
                                AND TE_DEPOSITO_ERP = @TeDepositoErp",
                            new { TeCodigo = erro.TE_CODIGO, CodErp = erro.COD_ERP, TeDepositoErp = erro.TE_DEPOSITO_ERP });
                        // This runs after the status change, so if saving fails the row is already
                        // 'ME' and a later run will not pick it up again.
                        ControleIntegracaoWriter.Save(
                            (int)TipoIntegracaoSistema.Wms, 
                            codErp, 
                            "", 
                            (int)OperacaoIntegracaoSistema.CadastroTipoEstoque, 
                            (int)SituacaoIntegracaoSistema.ProcessadoComErro, 
                            0,
                            erro.DESC_ERRO
                        );
                    }
                    catch (System.Exception ex)
                    {
                        Log.Error("Ocorreu erro ao reportar erro de importação de tipos de estoque (COD_ERP): (" + erro.COD_ERP + ") - Erro: " + erro.DESC_ERRO + ". Erro sitema " + ex.Message);
                        Log.Information(ex.Data.ToString());
                        Log.Information(ex.ToString());
                        Log.Information(ex.StackTrace.ToString());
                    }
                }
            }
        }
    }
}
