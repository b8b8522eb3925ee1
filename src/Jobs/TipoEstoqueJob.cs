/*
 * Fetches stock types page by page from an HTTP API and passes them, together with entries built
 * from integration codes, to two import steps. Execute is the entry point. Under a shared lock and
 * a busy flag, it first probes the table schema if a flag asks for it. It then reads the WMS
 * version parameter, processes error rows, and finally fetches and imports. Static fields carry
 * the busy flag, the schema flags and the version result between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using System.Configuration;
using Serilog;
using System.Data.SqlClient;
using GalraRo.MonitorIntegracaoWMS.Enums;
using GalraRo.MonitorIntegracaoWMS.Helpers;
using GalraRo.MonitorIntegracaoWMS.Models;

namespace GalraRo.MonitorIntegracaoWMS.Jobs
{
    public partial class TipoEstoqueJob : IJob<TipoEstoqueViewModel>
    {
        /// <summary>
        /// These interface members only forward to the static methods, so calls through IJob and
        /// static calls share the same static state.
        /// </summary>
        void IJob<TipoEstoqueViewModel>.Execute()
        {
            Execute();
        }

        List<TipoEstoqueViewModel> IJob<TipoEstoqueViewModel>.ObterDadosApi()
        {
            return ObterDadosApi();
        }

        void IJob<TipoEstoqueViewModel>.ImportarDadosTabelaIntegracao(IEnumerable<TipoEstoqueViewModel> dados)
        {
            ImportarDadosTabelaIntegracao(dados);
        }

        void IJob<TipoEstoqueViewModel>.ConsultarDadosComErrosTabelaIntegracao()
        {
            ConsultarDadosComErrosTabelaIntegracao();
        }


        public static void Execute()
        {
            // The lock is reentrant on one thread, so the Processando check makes a nested call on
            // that thread return at once. A call from another thread waits and then runs after the
            // first finishes.
            lock (Main.SyncTipoEstoque)
            {
                if (Processando)
                    return;

                try
                {
                    Processando = true;


                    if (ValidarIndiceTabela)
                    {
                        // The flag is cleared before probing, so the schema checks run once each
                        // time the flag is set, even when a probe fails.
                        ValidarIndiceTabela = false;

                        using (SqlConnection connection = new SqlConnection(Main.ConnectionString))
                        {
                            try
                            {
                                // If this query throws, TEID is taken as missing. Rows are then
                                // copied into a backup table before the table is truncated and the
                                // identity column is added. The truncate sits in the same try as
                                // the copy, so it is skipped when the copy fails.
                                connection.Query("select top 1 TEID from TB_WMSINTERF_TIPO_ESTOQUE");
                            }
                            catch
                            {
                                string nomeTabelaBackup = "TB_WMSINTERF_TIPO_ESTOQUE_BKP_MU";
                                try
                                {
                                    var sql = "SELECT * INTO " + nomeTabelaBackup + " FROM TB_WMSINTERF_TIPO_ESTOQUE";
                                    connection.Execute(sql);
                                    connection.Execute("truncate table TB_WMSINTERF_TIPO_ESTOQUE");
                                }
                                catch (Exception)
                                {
                                }

                                try
                                {
                                    // This runs whether or not the backup step succeeded, and its
                                    // own errors are ignored.
                                    connection.Execute("ALTER TABLE TB_WMSINTERF_TIPO_ESTOQUE ADD TEID INT IDENTITY");
                                }
                                catch { }
                            }

                            try
                            {
                                connection.Query("select top 1 TEDID from TB_WMSINTERF_TIPO_ESTOQUE_DEPOSITANTE");
                                // The flag records only whether the probe query on the depositante
                                // table succeeded.
                                TemIdentityDeposito = true;
                            }
                            catch
                            {
                                TemIdentityDeposito = false;
                            }
                        }
                    }

                    // The result is true only when the parameter, trimmed and upper-cased, equals
                    // BOX; for example, " box " gives true.
                    versaoBoxInovatec = Main.ParametroIntegracaoObterCache((int)TipoIntegracaoSistema.Wms, "VERSAO_WMS_INOVATECH").ToUpper().Trim() == "BOX";

                    ConsultarDadosComErrosTabelaIntegracao();

                    ImportarDadosTabelaIntegracao(ObterDadosApi());

                }
                catch
                {
                    throw;
                }
                finally
                {
                    // This resets the flag even after an exception, so later runs are not blocked.
                    Processando = false;
                }
            }
        }

        /// <summary>
        /// Pages are requested from 1 upward, with the page size taken from the pageSize app
        /// setting. The loop stops on a null response, an error, a zero page count, an empty page
        /// or the last page. Anything gathered before the stop is still returned, so three pages
        /// ending with IsLastPage give three requests.
        /// </summary>
        public static List<TipoEstoqueViewModel> ObterDadosApi()
        {
            List<TipoEstoqueViewModel> dados = new List<TipoEstoqueViewModel>();

            int pageNumber = 1;

            while (true)
            {
                string urlRequest = Main.EndPoint + "TipoEstoque?" +
                     "token=" + Main.Token.Token +
                     "&numeroPagina=" + pageNumber +
                     "&tamanhoPagina=" + ConfigurationManager.AppSettings["pageSize"];

                var response = JsonHttpClient.GetAsync<ResponseViewModel<PageMessageViewModel<TipoEstoqueViewModel>>>(new Uri(urlRequest)).Result;

                if (response == null)
                {
                    Log.Error("Tipo estoque: não obteve resposta do servidor");

                    break;
                }
                else if (response.HasError ||
                        response.Data.PageCount == 0 ||
                        !response.Data.Entities.Any())
                {
                    if (response.HasError)
                    {
                        Log.Error("Tipo estoque: " + response.Error.UserMessage);
                    }

                    break;
                }

                dados.AddRange(response.Data.Entities);

                if (response.Data.IsLastPage)
                    break;

                pageNumber++;
            }

            return dados;
        }


        public static void ImportarDadosTabelaIntegracao(IEnumerable<TipoEstoqueViewModel> dados)
        {
            List<TipoEstoqueViewModel> tipoEstoques = new List<TipoEstoqueViewModel>();

            foreach (var item in Main.Integracao.ObterCodigos((int)TipoDeIntegracao.Filial, (int)OperacaoIntegracaoSistema.CadastroTipoEstoqueDepositante, (int)CodigoDadoAdicional.WmsTipoDeEstoqueDisponivel))
            {
                // The first two characters, trimmed, become Codigo and the rest, trimmed, becomes
                // Nome, so "01 DISPONIVEL" gives "01" and "DISPONIVEL". A code of two characters
                // or fewer, such as "AB", is used whole for both.
                TipoEstoqueViewModel registro = new TipoEstoqueViewModel
                {
                    Codigo = item.CodigoParceiro.Length > 2 ? item.CodigoParceiro.Substring(0, 2).Trim() : item.CodigoParceiro,
                    Nome = item.CodigoParceiro.Length > 2 ? item.CodigoParceiro.Substring(2).Trim() : item.CodigoParceiro,
                    DadoAdicionalCompleto = item.CodigoParceiro
                };
                tipoEstoques.Add(registro);
            }

            // Both imports receive the same API data and the same locally built list, in this
            // order.
            ImportarDadosTipoEstoque(dados, tipoEstoques);
            ImportarDadosTipoEstoqueDepositante(dados, tipoEstoques);
        }
    }
}
