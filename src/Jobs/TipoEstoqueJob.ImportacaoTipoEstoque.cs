/*
 * Copies the stock types from two input sequences into the WMS interface table and starts the
 * export of rows that came back with errors. Each item is handled on its own: pending rows with
 * the same ERP code are deleted, the newest remaining row is looked up, and a new row is inserted
 * only when that row differs. One connection serves the whole loop, and a failing item is logged
 * and recorded without stopping the rest.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using GalraRo.MonitorIntegracaoWMS.Enums;
using GalraRo.MonitorIntegracaoWMS.Models;
using Serilog;

namespace GalraRo.MonitorIntegracaoWMS.Jobs
{
    public partial class TipoEstoqueJob : IJob<TipoEstoqueViewModel>
    {
        private static void ImportarDadosTipoEstoque(IEnumerable<TipoEstoqueViewModel> dados, IEnumerable<TipoEstoqueViewModel> estoquesDisponiveisParaVenda)
        {
            // Items from dados come first, then estoquesDisponiveisParaVenda, and this order
            // decides each item's TE_CODIGO.
            var importar = new List<TipoEstoqueViewModel>();
            importar.AddRange(dados);
            importar.AddRange(estoquesDisponiveisParaVenda);

            using (var conn = new SqlConnection(Main.ConnectionString))
            {
                // cnt is the item's 1-based position in the combined list, so the third item gets
                // TE_CODIGO 3; it is raised before any SQL, so an item that fails still uses up
                // its number.
                var cnt = 0;
                foreach (var item in importar)
                {
                    try
                    {
                        cnt++;

                        // Removes this code's rows that are still in the status given by
                        // ToDescriptionString, so the lookup below sees only the rows that remain.
                        conn.Execute(@"DELETE FROM TB_WMSINTERF_TIPO_ESTOQUE WHERE COD_ERP = @COD_ERP AND STATUS = @STATUS",
                            new { COD_ERP = item.Codigo, STATUS = StatusTI.NaoProcesadoWMS.ToDescriptionString() }
                        );

                        // Takes the row with the highest TEID among status NP or P;
                        // SingleOrDefault gives null when there is none.
                        var registroAtual = conn.Query(@"SELECT TOP 1 * from TB_WMSINTERF_TIPO_ESTOQUE a WHERE  A.COD_ERP = @COD_ERP and A.STATUS in ('NP', 'P') order by a.TEID desc",
                            new { COD_ERP = item.Codigo }).SingleOrDefault();

                        var inserir = true;
                        if (registroAtual != null)
                        {
                            // The row is kept only if every field matches; a changed name or a
                            // shifted list position replaces it.
                            if (registroAtual.TE_DEPOSITO == 1 && registroAtual.TE_CODIGO == cnt && registroAtual.TE_DESCRICAO == item.Nome && registroAtual.COD_ERP == item.Codigo)
                            {
                                inserir = false;
                            }
                            else
                            {
                                conn.Execute($@"DELETE FROM TB_WMSINTERF_TIPO_ESTOQUE WHERE TEID={registroAtual.TEID}");
                            }
                        }

                        if (inserir)
                        {
                            conn.Execute(@"INSERT INTO TB_WMSINTERF_TIPO_ESTOQUE (TE_DEPOSITO, TE_CODIGO, TE_DESCRICAO, STATUS, DESC_ERRO, COD_ERP, TE_DEPOSITO_ERP) VALUES (@TE_DEPOSITO, @TE_CODIGO, @TE_DESCRICAO, @STATUS, @DESC_ERRO, @COD_ERP, null)",
                                new { TE_DEPOSITO = 1, TE_CODIGO = cnt, TE_DESCRICAO = item.Nome, STATUS = "NP", DESC_ERRO = "", COD_ERP = item.Codigo }
                            );
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error is caught per item, logged, and saved through
                        // ControleIntegracaoWriter as a failed stock-type registration.
                        Log.Error("Ocorreu erro ao gravar o tipo de estoque: " + item.Codigo + " - Erro: " + ex.Message + "\n" + ex);
                        Log.Information(ex.Data.ToString());
                        Log.Information(ex.ToString());
                        Log.Information(ex.StackTrace.ToString());

                        Helpers.ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, item.Codigo, "", (int)OperacaoIntegracaoSistema.CadastroTipoEstoque, (int)SituacaoIntegracaoSistema.ProcessadoComErro, 0, "Erro: " + ex.Message, "", "");
                    }
                }
            }
        }

        /// <summary>
        /// Runs both error exports, stock types first and then the depositor variant.
        /// </summary>
        public static void ConsultarDadosComErrosTabelaIntegracao()
        {
            ExportarErrosTipoEstoque();
            ExportarErrosTipoEstoqueDepositante();
        }
    }
}
