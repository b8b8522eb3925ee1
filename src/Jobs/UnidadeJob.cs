/*
 * Pulls "unidade" records from a paged HTTP API and writes them into WMS interface tables, and
 * reports back to the integration control log any rows the WMS has marked as failed. Execute runs
 * the whole cycle under a shared lock: it reads the WMS version setting, reports pending error
 * rows, fetches everything changed since the last recorded execution, then imports it. Each unit
 * can carry several types, and each type goes to its own table: carga to TB_WMSINTERF_UC,
 * acondicionamento to TB_WMSINTERF_UA, and medida to TB_WMSINTERF_UNIDADE_MEDIDA with one row per
 * deposit. Rows are replaced by deleting on their key and inserting again, with no transaction
 * around the pair.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using GalraRo.MonitorIntegracaoWMS.Enums;
using GalraRo.MonitorIntegracaoWMS.Helpers;
using GalraRo.MonitorIntegracaoWMS.Models;
using Serilog;

namespace GalraRo.MonitorIntegracaoWMS.Jobs
{
    /// <summary>
    /// The explicit IJob members only forward to the public static methods, so callers through the
    /// interface and static callers run the same code; only Execute takes Main.SyncUnidade.
    /// </summary>
    public class UnidadeJob : IJob<UnidadeViewModel>
    {
        /// <summary>
        /// Set on every Execute, under the lock, from the VERSAO_WMS_INOVATECH parameter, and read
        /// later by the medida import to choose the decimal-places value. A direct call to
        /// ImportarDadosTabelaIntegracao sees whatever the last Execute left here, or false if
        /// Execute has not run yet.
        /// </summary>
        private static volatile bool versaoBoxInovatec;

        void IJob<UnidadeViewModel>.Execute()
        {
            Execute();
        }

        List<UnidadeViewModel> IJob<UnidadeViewModel>.ObterDadosApi()
        {
            return ObterDadosApi();
        }

        void IJob<UnidadeViewModel>.ImportarDadosTabelaIntegracao(IEnumerable<UnidadeViewModel> dados)
        {
            ImportarDadosTabelaIntegracao(dados);
        }

        void IJob<UnidadeViewModel>.ConsultarDadosComErrosTabelaIntegracao()
        {
            ConsultarDadosComErrosTabelaIntegracao();
        }

        public static void Execute()
        {
            lock (Main.SyncUnidade)
            {
                // The comparison ignores case and surrounding spaces, so " box " also counts as
                // BOX.
                versaoBoxInovatec = Main.ParametroIntegracaoObterCache((int)TipoIntegracaoSistema.Wms, "VERSAO_WMS_INOVATECH").ToUpper().Trim() == "BOX";

                // Error rows are reported before the import because the import deletes UC and UA
                // rows by COD_ERP (and medida rows by their key) and inserts fresh ones with the
                // not-processed status. Running the import first could remove a failed row before
                // its error text reaches the control log.
                ConsultarDadosComErrosTabelaIntegracao();

                var dados = ObterDadosApi();

                ImportarDadosTabelaIntegracao(dados);
            }
        }

        public static List<UnidadeViewModel> ObterDadosApi()
        {
            var listEntities = new List<UnidadeViewModel>();
            // The API filters on this value, so only units changed since the last recorded
            // "Unidade" execution are requested; it goes into the query string exactly as
            // returned.
            var dtUltimaAtualizacao = XmlMonitorIntegracaoWmsWriter.GetLastExecution("Unidade");
            var pageIndex = 1;
            // Pages are requested one at a time, starting at 1, until the server gives no
            // response, reports an error, returns no entities, or flags the last page. Entities
            // from pages already read are kept and returned even if a later page fails. For
            // example, if page 1 succeeds and page 2 reports an error, the page 1 entities are
            // still imported.
            while (true)
            {
                // .Result blocks the calling thread, which is still holding the lock when Execute
                // is the caller.
                var dataResponse = JsonHttpClient
                                        .GetAsync<ResponseViewModel<PageMessageViewModel<UnidadeViewModel>>>(
                                            new Uri($"{Main.EndPoint}unidade?token={Main.Token.Token}&atualizadoAPartirDe={dtUltimaAtualizacao}&numeroPagina={pageIndex}&tamanhoPagina={ConfigurationManager.AppSettings["pageSize"]}")).Result;

                if (dataResponse == null)
                {
                    Log.Error("Unidade: não obteve resposta do servidor");
                    break;
                }

                // A PageCount of 0 or an empty entity list ends the loop without logging; only an
                // explicit error is logged.
                if (dataResponse.HasError || dataResponse.Data.PageCount == 0 || !dataResponse.Data.Entities.Any())
                {
                    if (dataResponse.HasError) Log.Error($"Unidade: {dataResponse.Error.UserMessage}");
                    break;
                }

                listEntities.AddRange(dataResponse.Data.Entities);

                // Without this check the loop relies on an empty page to stop, which costs one
                // extra request.
                if (dataResponse.Data.IsLastPage) break;

                pageIndex++;
            }

            return listEntities;
        }

        public static void ImportarDadosTabelaIntegracao(IEnumerable<UnidadeViewModel> dados)
        {
            // Units with no types are skipped. Any type value that matches none of the three cases
            // falls through the switch and does nothing.
            foreach (var unidade in dados.Where(unidade => unidade.ListaTipoUnidade.Count > 0))
                foreach (var tipoUnidade in unidade.ListaTipoUnidade)
                    switch ((TipoUnidade) tipoUnidade)
                    {
                        // The row is keyed only by the partner code that GetCodigoParceiro derives
                        // from unidade.Codigo. Deleting first leaves at most one row per code when
                        // there are no other writers, and it also clears an old error status.
                        case TipoUnidade.UnidadeCarga:
                            try
                            {
                                using (var connection = new SqlConnection(Main.ConnectionString))
                                {
                                    connection.Execute(@"DELETE FROM TB_WMSINTERF_UC
                                                    WHERE (COD_ERP = @COD_ERP)",
                                                        new
                                                        {
                                                            COD_ERP = Main.Integracao.GetCodigoParceiro((int)TipoDeIntegracao.Unidade, (int)OperacaoIntegracaoSistema.CadastroUnidadeCarga, unidade.Codigo),
                                                        });

                                    // UC_CODIGO is always inserted as 0; the unit's own code
                                    // travels only in COD_ERP.
                                    connection.Execute(@"INSERT INTO TB_WMSINTERF_UC
	                                                      (UC_CODIGO, UC_DESCRICAO, STATUS, COD_ERP)
                                                      VALUES
	                                                      (@UC_CODIGO,@UC_DESCRICAO,@STATUS,@COD_ERP)",
                                                      new
                                                      {
                                                          UC_CODIGO = 0,
                                                          UC_DESCRICAO = unidade.Nome,
                                                          STATUS = StatusTI.NaoProcesadoWMS.ToDescriptionString(),
                                                          COD_ERP = Main.Integracao.GetCodigoParceiro((int)TipoDeIntegracao.Unidade, (int)OperacaoIntegracaoSistema.CadastroUnidadeCarga, unidade.Codigo)
                                                      });
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure here is logged and recorded as processed-with-error.
                                // Other types of the same unit and later units are still
                                // processed, because the catch is inside each case.
                                Log.Error($"Unidade {unidade.Codigo} carga: " + ex.Message);
                                ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, unidade.Codigo.ToString(), "", (int)OperacaoIntegracaoSistema.CadastroUnidadeCarga, (int)SituacaoIntegracaoSistema.ProcessadoComErro, 0,
                                    ex.Message, "", "");
                            }

                            break;
                        // Same delete-then-insert pattern as carga, keyed on the acondicionamento
                        // partner code. The description goes through Left(20) here, unlike the
                        // carga and medida descriptions.
                        case TipoUnidade.UnidadeAcondicionamento:
                            try
                            {
                                using (var connection = new SqlConnection(Main.ConnectionString))
                                {
                                    connection.Execute(@"DELETE FROM TB_WMSINTERF_UA
                                                               WHERE (COD_ERP = @COD_ERP)",
                                        new
                                        {
                                            COD_ERP = Main.Integracao.GetCodigoParceiro((int)TipoDeIntegracao.Unidade, (int)OperacaoIntegracaoSistema.CadastroUnidadeAcondicionamento, unidade.Codigo)
                                        });

                                    connection.Execute(@"INSERT INTO TB_WMSINTERF_UA
	                                                                 (UA_CODIGO, UA_DESCRICAO, STATUS, COD_ERP)
                                                                 VALUES
	                                                                 (@UA_CODIGO,@UA_DESCRICAO,@STATUS,@COD_ERP)",
                                    new
                                    {
                                        UA_CODIGO = 0,
                                        UA_DESCRICAO = unidade.Nome.Left(20),
                                        STATUS = StatusTI.NaoProcesadoWMS.ToDescriptionString(),
                                        COD_ERP = Main.Integracao.GetCodigoParceiro((int)TipoDeIntegracao.Unidade, (int)OperacaoIntegracaoSistema.CadastroUnidadeAcondicionamento, unidade.Codigo)
                                    });
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Error($"Unidade {unidade.Codigo} acondicionamento: " + ex.Message);
                                ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, unidade.Codigo.ToString(), "", (int)OperacaoIntegracaoSistema.CadastroUnidadeAcondicionamento, (int)SituacaoIntegracaoSistema.ProcessadoComErro, 0,
                                    ex.Message, "", "");
                            }

                            break;
                        // One connection serves every deposit. Each deposit code returned by
                        // ObterCodigos for Filial/CadastroUnidadeMedida gets its own medida row,
                        // and the try sits inside the loop, so one failing deposit does not stop
                        // the rest.
                        case TipoUnidade.UnidadeMedida:
                            using (var con = new SqlConnection(Main.ConnectionString))
                            {
                                foreach (var codigo in Main.Integracao.ObterCodigos((int)TipoDeIntegracao.Filial, (int)OperacaoIntegracaoSistema.CadastroUnidadeMedida))
                                    try
                                    {
                                        // The unit-of-measure partner code is the same for every
                                        // deposit, although it is computed again on each pass.
                                        var codigoUM = Main.Integracao.GetCodigoParceiro((int)TipoDeIntegracao.Unidade, (int)OperacaoIntegracaoSistema.CadastroUnidadeMedida, unidade.Codigo);
                                        var casaDecimal = "";

                                        // Under the BOX version the decimal-places column is "3";
                                        // otherwise an empty string is inserted.
                                        if (versaoBoxInovatec)
                                            casaDecimal = "3";

                                        // The key is deposit, depositante (always 1) and the unit
                                        // code. decimal.Parse throws on a non-numeric
                                        // CodigoParceiro, which lands in the catch for that
                                        // deposit only.
                                        con.Execute(@"DELETE FROM TB_WMSINTERF_UNIDADE_MEDIDA
                                                     WHERE (UM_COD_DEPOSITO = @UM_COD_DEPOSITO) AND 
                                                           (UM_COD_DEPOSITANTE = @UM_COD_DEPOSITANTE) AND 
                                                           (UM_UNIDADE_MEDIDA = @UM_UNIDADE_MEDIDA)",
                                                        new
                                                        {
                                                            UM_COD_DEPOSITO =
                                                                decimal.Parse(codigo.CodigoParceiro),
                                                            UM_COD_DEPOSITANTE = 1,
                                                            UM_UNIDADE_MEDIDA = codigoUM,
                                                        });

                                        // COD_ERP stores the raw unit code here, not a partner
                                        // code as in UC and UA. UM_COD_DEPOSITO_ERP carries
                                        // CodigoMu, which the error path later sends as the second
                                        // key to the control log.
                                        con.Execute(@"INSERT INTO TB_WMSINTERF_UNIDADE_MEDIDA
	                                                       (UM_COD_DEPOSITO, UM_COD_DEPOSITANTE, UM_UNIDADE_MEDIDA, UM_DESCRICAO, STATUS, COD_ERP, UM_COD_DEPOSITO_ERP, UM_COD_DEPOSITANTE_ERP, UM_CASA_DECIMAL)
                                                       VALUES
	                                                       (@UM_COD_DEPOSITO,@UM_COD_DEPOSITANTE,@UM_UNIDADE_MEDIDA,@UM_DESCRICAO,@STATUS,@COD_ERP,@UM_COD_DEPOSITO_ERP,@UM_COD_DEPOSITANTE_ERP, @UM_CASA_DECIMAL)",
                                        new
                                        {
                                            UM_COD_DEPOSITO = decimal.Parse(codigo.CodigoParceiro),
                                            UM_COD_DEPOSITANTE = 1,
                                            UM_UNIDADE_MEDIDA = codigoUM,
                                            UM_DESCRICAO = unidade.Nome,
                                            STATUS = StatusTI.NaoProcesadoWMS.ToDescriptionString(),
                                            COD_ERP = unidade.Codigo.ToString(),
                                            UM_COD_DEPOSITO_ERP = codigo.CodigoMu.ToString(),
                                            UM_COD_DEPOSITANTE_ERP = string.Empty,
                                            UM_CASA_DECIMAL = casaDecimal
                                        });
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Error($"Unidade {unidade.Codigo} medida: " + ex.Message);
                                        // Unlike the carga and acondicionamento errors, this
                                        // record includes the deposit's CodigoMu, so the failure
                                        // can be traced to a single deposit.
                                        ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, unidade.Codigo.ToString(), codigo.CodigoMu.ToString(), (int)OperacaoIntegracaoSistema.CadastroUnidadeMedida, (int)SituacaoIntegracaoSistema.ProcessadoComErro, 0,
                                            ex.Message, "", "");
                                    }
                            }

                            break;
                    }
        }

        /// <summary>
        /// The three tables are scanned in turn for rows still marked ProcessadoComErroWMS. Each
        /// row goes to ExportarDadosComErrosTabelaIntegracao with the operation that matches its
        /// table.
        /// </summary>
        public static void ConsultarDadosComErrosTabelaIntegracao()
        {
            using (var conUC = new SqlConnection(Main.ConnectionString))
            {
                var query = @"SELECT UC_CODIGO, UC_DESCRICAO, STATUS, DESC_ERRO, COD_ERP
                                             FROM TB_WMSINTERF_UC
                                             WHERE (STATUS = @STATUS)";

                // The non-generic Dapper Query returns dynamic rows buffered by default, so the
                // loop below can open further connections while this one is still in scope.
                var listaUnidades = conUC.Query(query,
                    new
                    {
                        STATUS = StatusTI.ProcessadoComErroWMS.ToDescriptionString()
                    });

                // Each row opens its own connection inside the export method, so a table with N
                // error rows opens N more connections.
                foreach (dynamic unidade in listaUnidades)
                {
                    ExportarDadosComErrosTabelaIntegracao(unidade, OperacaoIntegracaoSistema.CadastroUnidadeCarga);
                }
            }

            using (var conUA = new SqlConnection(Main.ConnectionString))
            {
                var query = @"SELECT UA_CODIGO, UA_DESCRICAO, STATUS, DESC_ERRO, COD_ERP
                                                        FROM TB_WMSINTERF_UA
                                                        WHERE (STATUS = @STATUS)";

                var listaUnidades = conUA.Query(query,
                    new
                    {
                        STATUS = StatusTI.ProcessadoComErroWMS.ToDescriptionString()
                    });

                foreach (dynamic unidade in listaUnidades)
                {
                    ExportarDadosComErrosTabelaIntegracao(unidade, OperacaoIntegracaoSistema.CadastroUnidadeAcondicionamento);
                }
            }

            using (var conUM = new SqlConnection(Main.ConnectionString))
            {
                var query = @"SELECT UM_COD_DEPOSITO, UM_COD_DEPOSITANTE, UM_UNIDADE_MEDIDA, UM_DESCRICAO, UM_CASA_DECIMAL, STATUS, DESC_ERRO, COD_ERP, UM_COD_DEPOSITO_ERP, UM_COD_DEPOSITANTE_ERP, UM_CASA_DECIMAL
                                              FROM TB_WMSINTERF_UNIDADE_MEDIDA
                                              WHERE (STATUS = @STATUS)";

                var listaUnidades = conUM.Query(query,
                    new
                    {
                        STATUS = StatusTI.ProcessadoComErroWMS.ToDescriptionString()
                    });

                foreach (dynamic unidade in listaUnidades)
                {
                    ExportarDadosComErrosTabelaIntegracao(unidade, OperacaoIntegracaoSistema.CadastroUnidadeMedida);
                }
            }
        }

        /// <summary>
        /// Copies a failed WMS row's DESC_ERRO into the integration control log. Only when that
        /// write succeeds does it flip the row's status to ProcessadoComErroMU, which keeps the row
        /// out of the next scan. If the save reports an error or returns false, the status is left
        /// alone and the row is picked up again on the next run.
        /// </summary>
        private static void ExportarDadosComErrosTabelaIntegracao(dynamic unidade, OperacaoIntegracaoSistema operacaoIntegracaoSistema)
        {
            // The second key is UM_COD_DEPOSITO_ERP only for medida rows; carga and
            // acondicionamento rows pass an empty string.
            ResponseViewModel<bool> respostaControle = ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms,
                                    unidade.COD_ERP,
                                    operacaoIntegracaoSistema == OperacaoIntegracaoSistema.CadastroUnidadeMedida ? unidade.UM_COD_DEPOSITO_ERP : "",
                                    (int)operacaoIntegracaoSistema, (int)SituacaoIntegracaoSistema.ProcessadoComErro, 0,
                                    unidade.DESC_ERRO);

            // Returning here without updating the row lets the next run retry the report, so a
            // control-log failure delays it instead of losing it.
            if (respostaControle.HasError || !respostaControle.Data) return;

            using (var con = new SqlConnection(Main.ConnectionString))
            {
                // ReSharper disable once SwitchStatementMissingSomeCases
                switch (operacaoIntegracaoSistema)
                {
                    case OperacaoIntegracaoSistema.CadastroUnidadeCarga:
                        // This update matches on COD_ERP alone, so it changes every UC row with
                        // that code, not just the one read.
                        con.Execute(@"UPDATE TB_WMSINTERF_UC
                                             SET STATUS = @STATUS
                                             WHERE (COD_ERP = @COD_ERP)",
                            new
                            {
                                STATUS = StatusTI.ProcessadoComErroMU.ToDescriptionString(),
                                COD_ERP = unidade.COD_ERP
                            });
                        break;
                    case OperacaoIntegracaoSistema.CadastroUnidadeAcondicionamento:
                        // Like the carga branch, this changes every UA row that shares the
                        // COD_ERP.
                        con.Execute(@"UPDATE TB_WMSINTERF_UA
                                                        SET STATUS = @STATUS
                                                        WHERE (COD_ERP = @COD_ERP)",
                            new
                            {
                                STATUS = StatusTI.ProcessadoComErroMU.ToDescriptionString(),
                                COD_ERP = unidade.COD_ERP
                            });
                        break;
                    case OperacaoIntegracaoSistema.CadastroUnidadeMedida:
                        // Medida rows are updated on the same three-column key that the import
                        // uses for its delete, so only the single deposit row read in the scan
                        // changes.
                        con.Execute(@"UPDATE TB_WMSINTERF_UNIDADE_MEDIDA
                                              SET STATUS = @STATUS
                                              WHERE (UM_COD_DEPOSITO = @UM_COD_DEPOSITO) AND (UM_COD_DEPOSITANTE = @UM_COD_DEPOSITANTE) AND (UM_UNIDADE_MEDIDA = @UM_UNIDADE_MEDIDA)",
                            new
                            {
                                STATUS = StatusTI.ProcessadoComErroMU.ToDescriptionString(),
                                UM_COD_DEPOSITO = unidade.UM_COD_DEPOSITO,
                                UM_COD_DEPOSITANTE = unidade.UM_COD_DEPOSITANTE,
                                UM_UNIDADE_MEDIDA = unidade.UM_UNIDADE_MEDIDA
                            });
                        break;
                }
            }
        }
    }
}
