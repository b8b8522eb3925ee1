/*
 * Caches integration code mappings fetched page by page from a remote HTTP endpoint and answers
 * lookups between an MU code and a partner code. Each lookup searches the cached list first. On a
 * miss it reloads every page, adding only entries not already held, and searches again. If the
 * entry is still missing, it records an error control entry through ControleIntegracaoWriter and
 * throws. Every access to the shared list happens under a lock on the instance. The list starts
 * empty, so the first lookup on a new instance always triggers a load.
 */
using GalraRo.MonitorIntegracaoWMS.Helpers;
using Serilog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class CodigoIntegracaoModel
    {
        public CodigoIntegracaoModel()
        {
            Codigos = new List<CodigoIntegracaoViewModel>();
        }

        /// <summary>
        /// Only grows: entries are added by Load and never removed or replaced, so a row that
        /// changes remotely stays cached in its old form alongside the new one.
        /// </summary>
        private List<CodigoIntegracaoViewModel> Codigos { get; }

        /// <summary>
        /// Requests pages from 1 upward and appends unseen rows. It is only called from lookup
        /// methods that already hold the lock.
        /// </summary>
        private void Load()
        {
            // Monitor locks are re-entrant, so taking the lock again here while the calling lookup
            // holds it does not block.
            lock (this)
            {
                Log.Information("Carregando dados para a tabela DE/PARA. Aguarde...");

                // There is no loop condition; the exit checks at the end of the body stop the
                // loop.
                for (var pageNumber = 1;; pageNumber++)
                {
                    // .Result blocks until the request finishes. The page size comes from the
                    // "pageSize" app setting, and the token is read from Main.Token on each page
                    // request.
                    var response = JsonHttpClient
                        .GetAsync<ResponseViewModel<PageMessageViewModel<CodigoIntegracaoViewModel>>>(new Uri(Main.EndPoint +
                            $"codigoIntegracao?token={Main.Token.Token}&" +
                            $"tipoDadoAdicionalIntegracao={(int) TipoDadoAdicionalIntegracaoEnum.CodigoParceiro}&" +
                            $"numeroPagina={pageNumber}&" +
                            $"tamanhoPagina={ConfigurationManager.AppSettings["pageSize"]}")).Result;

                    // An error aborts the load partway through. Rows added from earlier pages stay
                    // in the list, and the exception propagates out of the calling lookup.
                    if (response.HasError) throw new Exception(response.Error.UserMessage);

                    // A row is skipped when all four fields match one already held. Because the
                    // query is evaluated lazily while rows are added, a duplicate later in the
                    // same page is skipped too.
                    foreach (var codigoIntegracao in from ci in response.Data.Entities
                        where !Codigos.Any(c =>
                            c.TipoIntegracao == ci.TipoIntegracao &&
                            c.CodigoMu == ci.CodigoMu &&
                            c.CodigoParceiro == ci.CodigoParceiro &&
                            c.CodigoDadoAdicional == ci.CodigoDadoAdicional)
                        select ci)
                    {
                        Codigos.Add(codigoIntegracao);

                        Log.Information($"Tipo de integração: {codigoIntegracao.TipoIntegracao} - " +
                                        $"Código MU: {codigoIntegracao.CodigoMu} - " +
                                        $"Código parceiro: {codigoIntegracao.CodigoParceiro} - " +
                                        $"Código dado adicional: {codigoIntegracao.CodigoDadoAdicional}");
                    }

                    // Stops when the page says it is the last one, when the page count is reached
                    // (for example, after page 3 of 3), or when the count is 0 and there is no
                    // data.
                    if (response.Data.IsLastPage || response.Data.PageCount == pageNumber || response.Data.PageCount == 0) break;
                }
            }
        }

        /// <summary>
        /// Maps a partner code to an MU code, matching only rows whose additional-data code is
        /// above 100000. If several match, the first in insertion order wins.
        /// </summary>
        public int GetCodigoMu(int tipoIntegracao, int oidOperacao, string codigoParceiro)
        {
            lock (this)
            {
                var codigoMu = Codigos
                    .FirstOrDefault(c =>
                        c.TipoIntegracao == tipoIntegracao &&
                        c.CodigoParceiro == codigoParceiro &&
                        c.CodigoDadoAdicional > 100000)?.CodigoMu;
                if (codigoMu.HasValue) return codigoMu.Value;

                // Reloads only on a miss, so an unknown code costs a full paged download on every
                // call.
                Load();

                codigoMu = Codigos
                    .FirstOrDefault(c =>
                        c.TipoIntegracao == tipoIntegracao &&
                        c.CodigoParceiro == codigoParceiro &&
                        c.CodigoDadoAdicional > 100000)?.CodigoMu;
                if (codigoMu.HasValue) return codigoMu.Value;

                var observacao =
                    $"Código MU não encontrado na tabela DE/PARA. (Tipo de integração: {tipoIntegracao} - Código do parceiro: {codigoParceiro})";

                // Records the failure with the partner code as the key before throwing, so the
                // caller still sees an exception after it is logged.
                ControleIntegracao(codigoParceiro, oidOperacao, observacao);

                throw new Exception(observacao);
            }
        }

        /// <summary>
        /// Same lookup as the overload above, but matches one exact additional-data code instead of
        /// the above-100000 range.
        /// </summary>
        public int GetCodigoMu(int tipoIntegracao, int oidOperacao, string codigoParceiro, int codigoDadoAdicional)
        {
            lock (this)
            {
                var codigoMu = Codigos
                    .FirstOrDefault(c =>
                        c.TipoIntegracao == tipoIntegracao &&
                        c.CodigoParceiro == codigoParceiro &&
                        c.CodigoDadoAdicional == codigoDadoAdicional)?.CodigoMu;
                if (codigoMu.HasValue) return codigoMu.Value;

                Load();

                codigoMu = Codigos
                    .FirstOrDefault(c =>
                        c.TipoIntegracao == tipoIntegracao &&
                        c.CodigoParceiro == codigoParceiro &&
                        c.CodigoDadoAdicional == codigoDadoAdicional)?.CodigoMu;
                if (codigoMu.HasValue) return codigoMu.Value;

                var observacao =
                    $"Código MU não encontrado na tabela DE/PARA. (Tipo de integração: {tipoIntegracao} - Código do parceiro: {codigoParceiro} - Código dado adicional: {codigoDadoAdicional})";

                ControleIntegracao(codigoParceiro, oidOperacao, observacao);

                throw new Exception(observacao);
            }
        }

        /// <summary>
        /// Reverse lookup from an MU code to a partner code, limited to rows whose additional-data
        /// code is above 100000. A row whose partner code is null is treated as a miss.
        /// </summary>
        public string GetCodigoParceiro(int tipoIntegracao, int oidOperacao, int codigoMu)
        {
            lock (this)
            {
                var codigoParceiro = Codigos
                    .FirstOrDefault(c =>
                        c.TipoIntegracao == tipoIntegracao &&
                        c.CodigoMu == codigoMu &&
                        c.CodigoDadoAdicional > 100000)?.CodigoParceiro;
                if (codigoParceiro != null) return codigoParceiro;

                Load();

                codigoParceiro = Codigos
                    .FirstOrDefault(c =>
                        c.TipoIntegracao == tipoIntegracao &&
                        c.CodigoMu == codigoMu &&
                        c.CodigoDadoAdicional > 100000)?.CodigoParceiro;
                if (codigoParceiro != null) return codigoParceiro;

                var observacao =
                    $"Código do parceiro não encontrado na tabela DE/PARA. (Tipo de integração: {tipoIntegracao} - Código MU: {codigoMu})";

                // Only this overload also writes an error log line before recording the control
                // entry.
                Log.Error($"GetCodigoParceiro - tipoIntegracao={tipoIntegracao} - oidOperacao={oidOperacao} - codigoMu={codigoMu} ---> {observacao}");

                // The MU code, as text, serves as the key of the error record.
                ControleIntegracao(codigoMu.ToString(), oidOperacao, observacao);

                throw new Exception(observacao);
            }
        }

        public string GetCodigoParceiro(int tipoIntegracao, int oidOperacao, int codigoMu, int codigoDadoAdicional)
        {
            lock (this)
            {
                var codigoParceiro = Codigos
                    .FirstOrDefault(c =>
                        c.TipoIntegracao == tipoIntegracao &&
                        c.CodigoMu == codigoMu &&
                        c.CodigoDadoAdicional == codigoDadoAdicional)?.CodigoParceiro;
                if (codigoParceiro != null) return codigoParceiro;

                Load();

                codigoParceiro = Codigos
                    .FirstOrDefault(c =>
                        c.TipoIntegracao == tipoIntegracao &&
                        c.CodigoMu == codigoMu &&
                        c.CodigoDadoAdicional == codigoDadoAdicional)?.CodigoParceiro;
                if (codigoParceiro != null) return codigoParceiro;

                var observacao =
                    $"Código do parceiro não encontrado na tabela DE/PARA. (Tipo de integração: {tipoIntegracao} - Código MU: {codigoMu} - Código dado adicional: {codigoDadoAdicional})";

                ControleIntegracao(codigoMu.ToString(), oidOperacao, observacao);

                throw new Exception(observacao);
            }
        }

        /// <summary>
        /// Returns every row of the integration type with an additional-data code above 100000.
        /// ToList hands the caller a copy rather than the shared list.
        /// </summary>
        public IEnumerable<CodigoIntegracaoViewModel> ObterCodigos(int tipoIntegracao, int oidOperacao)
        {
            lock (this)
            {
                var list = Codigos
                    .Where(c =>
                        c.TipoIntegracao == tipoIntegracao &&
                        c.CodigoDadoAdicional > 100000)
                    .ToList();
                // An empty result counts as a miss, the same as a failed single lookup.
                if (list.Any()) return list;

                Load();

                list = Codigos
                    .Where(c =>
                        c.TipoIntegracao == tipoIntegracao &&
                        c.CodigoDadoAdicional > 100000)
                    .ToList();
                if (list.Any()) return list;

                var observacao = $"Códigos do tipo de integração ({tipoIntegracao}) não encontrado na tabela DE/PARA.";

                ControleIntegracao(tipoIntegracao.ToString(), oidOperacao, observacao);

                throw new Exception(observacao);
            }
        }

        /// <summary>
        /// Same as the overload above, but filters on one exact additional-data code.
        /// </summary>
        public IEnumerable<CodigoIntegracaoViewModel> ObterCodigos(int tipoIntegracao, int oidOperacao, int codigoDadoAdicional)
        {
            lock (this)
            {
                var list = Codigos
                    .Where(c =>
                        c.TipoIntegracao == tipoIntegracao &&
                        c.CodigoDadoAdicional == codigoDadoAdicional)
                    .ToList();
                if (list.Any()) return list;

                Load();

                list = Codigos
                    .Where(c =>
                        c.TipoIntegracao == tipoIntegracao &&
                        c.CodigoDadoAdicional == codigoDadoAdicional)
                    .ToList();
                if (list.Any()) return list;

                var observacao = $"Códigos do tipo de integração ({tipoIntegracao}) não encontrado na tabela DE/PARA.";

                // The integration type, as text, is the key of the error record.
                ControleIntegracao(tipoIntegracao.ToString(), oidOperacao, observacao);

                throw new Exception(observacao);
            }
        }

        /// <summary>
        /// Writes a DE_PARA control record with EM_ERRO status, an empty second key and 0, carrying
        /// the message as its note.
        /// </summary>
        private static void ControleIntegracao(string chavePrimaria, int oidOperacao, string observacao)
        {
            ControleIntegracaoWriter.Save(
                TipoIntegracaoOidEnum.DE_PARA,
                chavePrimaria,
                string.Empty,
                oidOperacao,
                StatusIntegracaoOidEnum.EM_ERRO,
                0,
                observacao);
        }
    }
}
