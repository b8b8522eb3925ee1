/*
 * Reports stock-type-per-depositor interface rows that failed import (STATUS 'ER') to the
 * integration control log. Each error row is joined to its stock type and resolved to a code
 * through the integration lookup. It is then moved to status 'ME' and saved to the control log as
 * processed with error, along with its error text. A failure on one row is logged and does not
 * stop the remaining rows.
 */
using Dapper;
using GalraRo.MonitorIntegracaoWMS.Enums;
using GalraRo.MonitorIntegracaoWMS.Helpers;
using GalraRo.MonitorIntegracaoWMS.Models;
using Serilog;
using System;
using System.Data.SqlClient;
using System.Linq;

namespace GalraRo.MonitorIntegracaoWMS.Jobs
{
    public partial class TipoEstoqueJob : IJob<TipoEstoqueViewModel>
    {
        private static void ExportarErrosTipoEstoqueDepositante()
        {
            // The column holding the depositor ERP code depends on versaoBoxInovatec, and both the
            // SELECT and the UPDATE use it. The SELECT aliases it to TED_COD_DEPOSITANTE_ERP, so
            // erro.TED_COD_DEPOSITANTE_ERP works either way.
            string campoTipoEstoqueDepositanteErp = versaoBoxInovatec ? "COD_ERP" : "TED_COD_DEPOSITANTE_ERP";


            using (SqlConnection conexao = new SqlConnection(Main.ConnectionString))
            {
                string query = $@"SELECT
                       TED.TED_DEPOSITANTE, TED.{campoTipoEstoqueDepositanteErp} TED_COD_DEPOSITANTE_ERP, TE.TE_DESCRICAO, TED.DESC_ERRO, TED.TED_DEPOSITO, TED.TED_DEPOSITANTE, TED.TED_CODIGO, TED.TED_COD_DEPOSITO_ERP
                   FROM TB_WMSINTERF_TIPO_ESTOQUE_DEPOSITANTE TED
                    	JOIN TB_WMSINTERF_TIPO_ESTOQUE TE ON TED.{campoTipoEstoqueDepositanteErp} = TE.COD_ERP
                    WHERE
                        TED.STATUS = 'ER'";

                // Rows are dynamic and fully loaded into a list before the loop, so the same
                // connection is free to run the per-row UPDATEs.
                var erros = conexao.Query(query).ToList();

                foreach (var erro in erros)
                {
                    try
                    {
                        // The lookup key is the depositor ERP code and the stock type description
                        // joined by one space.
                        var codigoMu = Main.Integracao.GetCodigoMu(
                            (int)TipoDeIntegracao.Filial,
                            (int)OperacaoIntegracaoSistema.CadastroTipoEstoqueDepositante,
                            $"{erro.TED_COD_DEPOSITANTE_ERP} {erro.TE_DESCRICAO}",
                            (int)CodigoDadoAdicional.WmsTipoDeEstoqueDisponivel);

                        string codigoErp = codigoMu.ToString();
                        // When the lookup gives an empty string or "0", the depositor ERP code is
                        // logged instead.
                        if (string.IsNullOrEmpty(codigoErp) || codigoErp.Equals("0"))
                        {
                            codigoErp = erro.TED_COD_DEPOSITANTE_ERP;
                        }

                        // The row is matched on all five key columns and on STATUS still being
                        // 'ER', so only the row just read moves to 'ME'.
                        conexao.Execute($@"UPDATE TB_WMSINTERF_TIPO_ESTOQUE_DEPOSITANTE SET STATUS = 'ME' 
                        WHERE STATUS = 'ER' 
                            AND {campoTipoEstoqueDepositanteErp}=@CodDepositanteErp 
                                AND TED_DEPOSITO =@Deposito 
                                AND TED_DEPOSITANTE =@Depositante 
                                AND TED_CODIGO =@Codigo 
                                AND TED_COD_DEPOSITO_ERP =@CodDepositoErp ",
                            new
                            {
                                CodDepositanteErp = erro.TED_COD_DEPOSITANTE_ERP,
                                Deposito = erro.TED_DEPOSITO,
                                Depositante = erro.TED_DEPOSITANTE,
                                Codigo = erro.TED_CODIGO,
                                CodDepositoErp = erro.TED_COD_DEPOSITO_ERP
                            });

                        ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, codigoErp, "", (int)OperacaoIntegracaoSistema.CadastroTipoEstoqueDepositante, (int)SituacaoIntegracaoSistema.ProcessadoComErro, 0, erro.DESC_ERRO);
                    }
                    catch
                    {
                        // The error is logged and the loop continues with the next row.
                        Log.Error("Ocorreu erro ao reportar erro de importação de tipos de estoque depositante (TED_DEPOSITANTE/" + campoTipoEstoqueDepositanteErp + "): (" + erro.TED_DEPOSITANTE + "/" + erro.TED_COD_DEPOSITANTE_ERP + ") - Erro: " + erro.DESC_ERRO);
                    }
                }

                return;
            }
        }
    }
}
