/*
 * Pulls inbound fiscal documents from a web API and stages them, with their items, in the WMS
 * interface tables. It also reports back to the integration control the results written to those
 * tables. Execute drives one cycle under a shared lock: it caches two integration parameters in
 * static fields, then collects processed rows with ConsultarDadosComErrosTabelaIntegracao. After
 * that it pages through the API with ObterDadosApi and writes each document in its own transaction
 * with ImportarDadosTabelaIntegracao and InserirItem. The cached fields change how number, series,
 * model, document type and the ERP warehouse code are formatted, so the import depends on Execute
 * having set them first. Outcomes are recorded through EnviarControleIntegracao, which logs
 * failures instead of throwing.
 */
using Dapper;
using GalraRo.MonitorIntegracaoWMS.Enums;
using GalraRo.MonitorIntegracaoWMS.Helpers;
using GalraRo.MonitorIntegracaoWMS.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;


namespace GalraRo.MonitorIntegracaoWMS.Jobs
{
    /// <summary>
    /// Instances only forward the IJob members to the static methods, so all state lives in static
    /// fields shared by every caller.
    /// </summary>
    public class DocumentoEntradaJob : IJob<DocumentoEntradaViewModel>
    {
        /// <summary>
        /// Value of the "other entries" document type parameter, reread at the start of each
        /// Execute. When it is not empty, it overrides the mapping of type code 7 in
        /// ObterTipoDocumentoEntrada. It stays empty until Execute first runs.
        /// </summary>
        private static volatile string parametroTipoDocOutrasEntradas = "";
        /// <summary>
        /// True when the WMS version parameter equals BOX after upper-casing and trimming, so " box
        /// " also matches. It switches on zero padding of number, series and model, the 01 model
        /// fallback, type F for code 1, and a null instead of an empty ERP warehouse code.
        /// </summary>
        private static volatile bool versaoBoxInovatec = false;

        /// <summary>
        /// Read and written only inside the lock in Execute. Since lock makes other threads wait
        /// rather than return, the early exit fires only when the same thread re-enters Execute
        /// during a cycle. Threads that waited run a full cycle after the flag is reset.
        /// </summary>
        private static bool Processando = false;

        public static void Execute()
        {
            lock (Main.SyncDocumentoEntrada)
            {
                if (Processando) return;

                try
                {
                    Processando = true;

                    // Parameters are refreshed before any other step, because the import,
                    // InserirItem and the type mapping all read these static fields.
                    parametroTipoDocOutrasEntradas = Main.ParametroIntegracaoObterCache(IntegracaoEnum.DocumentoEntrada, "INTEGRACAO_NF_ENTRADA_TIPO_DOCUMENTO_OUTRAS_ENTRADAS");

                    versaoBoxInovatec = Main.ParametroIntegracaoObterCache(IntegracaoEnum.DocumentoEntrada, "VERSAO_WMS_INOVATECH").ToUpper().Trim() == "BOX";

                    // Runs before the API is queried. If it throws, the exception leaves Execute
                    // and the import below never starts.
                    ConsultarDadosComErrosTabelaIntegracao();

                    // ObterDadosApi finishes all its paging before any row is written, so an API
                    // failure midway still imports the pages fetched before it.
                    ImportarDadosTabelaIntegracao(ObterDadosApi());
                }
                catch
                {
                    throw;
                }
                finally
                {
                    // Reset in finally so that a thrown exception does not leave the static flag
                    // set and make every later cycle return at once.
                    Processando = false;
                }
            }

        }

        /// <summary>
        /// Explicit interface members forward to the static implementations, so calling through
        /// IJob or calling statically has the same effect.
        /// </summary>
        void IJob<DocumentoEntradaViewModel>.Execute()
        {
            DocumentoEntradaJob.Execute();
        }

        List<DocumentoEntradaViewModel> IJob<DocumentoEntradaViewModel>.ObterDadosApi()
        {
            return ObterDadosApi();
        }

        /// <summary>
        /// Always returns the accumulated list. It is empty when the first request fails, and it
        /// holds the pages gathered so far when a later request fails.
        /// </summary>
        public static List<DocumentoEntradaViewModel> ObterDadosApi()
        {
            var DocumentosEntrada = new List<DocumentoEntradaViewModel>();

            var pageNumber = 1;

            while (true)
            {
                // .Result blocks the calling thread, which during Execute holds the sync lock,
                // until the request finishes. The page size comes from the pageSize app setting
                // and is appended as read.
                var response = Helpers.JsonHttpClient.GetAsync<ResponseViewModel<PageMessageViewModel<DocumentoEntradaViewModel>>>(
                    new Uri($"{Main.EndPoint}notafiscalentradaintegracao/ListarNotaComIntegracao?token={Main.Token.Token}&OidIntegracao=" + (int)IntegracaoEnum.DocumentoEntrada + "&numeroPagina=" + pageNumber + "&tamanhoPagina=" + ConfigurationManager.AppSettings["pageSize"])).Result;

                // A null response ends paging and keeps what was collected so far.
                if (response == null)
                {
                    Log.Error($"Documento de entrada: não obteve resposta do servidor");
                    break;
                }

                // A page counts only when it has no error, the response reports at least one page,
                // and it carries entities. An empty page ends the loop without logging anything.
                if (!response.HasError && response.Data.PageCount > 0 && response.Data.Entities.Any())
                {
                    DocumentosEntrada.AddRange(response.Data.Entities);

                    // IsLastPage is the only way a run of successful pages ends; otherwise the
                    // next page number is requested.
                    if (response.Data.IsLastPage) break;

                    pageNumber++;
                    continue;
                }

                // Only flagged errors are logged; the loop ends either way.
                if (response.HasError)
                    Log.Error($"Documento de entrada: {response.Error.UserMessage}");

                break;
            }

            return DocumentosEntrada;
        }

        void IJob<DocumentoEntradaViewModel>.ImportarDadosTabelaIntegracao(IEnumerable<DocumentoEntradaViewModel> dados)
        {
            ImportarDadosTabelaIntegracao(dados);
        }

        /// <summary>
        /// Writes each document as one header row plus its item rows, using one transaction per
        /// document on a single open connection. A failure therefore rolls back only that document,
        /// and the loop goes on to the next.
        /// </summary>
        public static void ImportarDadosTabelaIntegracao(IEnumerable<DocumentoEntradaViewModel> dados)
        {
            // When the general parameter is R in any case, item rows carry the product's trimmed
            // Referencia instead of its Codigo.
            var wmsChaveMovimentacao = Main.Parametrizacao.ObterValorParametroGeral("WMS_CHAVE_MOVIMENTACAO").ToUpper() == "R";
            using (var conexaoSql = new SqlConnection(Main.ConnectionString))
            {
                conexaoSql.Open();

                foreach (var doc in dados)
                {
                    using (var transacao = conexaoSql.BeginTransaction())
                    {
                        try
                        {
                            // The delete and re-insert replace any earlier staging of the same
                            // document inside the transaction, so a rollback restores the previous
                            // rows. Only the presence of the row is checked; its STATUS is not
                            // used.
                            var statusDocEntrada = conexaoSql.QueryFirstOrDefault("SELECT DPCE_REF_DOCUMENTO, STATUS FROM TB_WMSINTERF_DOC_ENTRADA WHERE DPCE_REF_DOCUMENTO = @DPCE_REF_DOCUMENTO", new { DPCE_REF_DOCUMENTO = doc.Codigo.ToString() }, transacao);
                            if (statusDocEntrada != null)
                                conexaoSql.Execute("DELETE TB_WMSINTERF_DOC_ENTRADA WHERE DPCE_REF_DOCUMENTO = @DPCE_REF_DOCUMENTO", new { DPCE_REF_DOCUMENTO = doc.Codigo.ToString() }, transacao);

                            // Numbers longer than 10 characters are cut to their first 9, so the
                            // 11-character 12345678901 becomes 123456789, while a 10-character
                            // number is kept whole. In BOX mode the result is trimmed and
                            // zero-padded to 10, so 123 becomes 0000000123.
                            var numDocumento = doc.Numero.Length > 10 ? doc.Numero.Substring(0, 9) : doc.Numero;
                            if (versaoBoxInovatec) numDocumento = numDocumento.Trim().PadLeft(10, '0');

                            // A blank series becomes 0. BOX mode pads it to three digits, so 1
                            // becomes 001 and a blank becomes 000.
                            var serieDoc = string.IsNullOrEmpty(doc.Serie.Trim()) ? "0" : doc.Serie.Trim();

                            if (versaoBoxInovatec) serieDoc = serieDoc.Trim().PadLeft(3, '0');

                            // In BOX mode any model other than 55 becomes 01, and both are then
                            // padded to four digits, giving 0055 or 0001. Outside BOX the trimmed
                            // model passes through unchanged.
                            var modeloDoc = versaoBoxInovatec && doc.Modelo.Trim() != "55" ? "01" : doc.Modelo.Trim();

                            if (versaoBoxInovatec) modeloDoc = modeloDoc.Trim().PadLeft(4, '0');

                            // The corporate name is preferred. The client name fills in when the
                            // corporate name is null or empty after trailing whitespace is
                            // removed.
                            var descricaoFornecedor = doc.RazaoSocialFornecedor?.TrimEnd((char[])null);
                            if (descricaoFornecedor == null || String.IsNullOrEmpty(descricaoFornecedor))
                                descricaoFornecedor = doc.NomeCliente?.TrimEnd((char[])null);

                            // Names over 40 characters keep their first 39 and then lose trailing
                            // whitespace, so a 45-character name is stored with at most 39.
                            if (descricaoFornecedor?.Length > 40)
                                descricaoFornecedor = descricaoFornecedor.Substring(0, 39).TrimEnd((char[])null);

                            // Columns with no source value are written as literal nulls. The
                            // emission date is the arrival date as dd/MM/yyyy text. The weight
                            // sums net weight times quantity over all items, e.g. items of 2 kg x
                            // 3 and 0.5 kg x 4 give 8. The CNPJ falls back to the client document
                            // only when the supplier one is null.
                            conexaoSql.Execute($"INSERT INTO TB_WMSINTERF_DOC_ENTRADA " +
                                "(DPCE_COD_DEPOSITO, DPCE_COD_DEPOSITANTE, DPCE_NUM_DOCUMENTO, DPCE_SERIE_DOCUMENTO, DPCE_TIPO_DOCUMENTO, " +
                                "DPCE_DATA_EMISSAO, DPCE_PESO, DPCE_VALOR, DPCE_COD_FORNECEDOR, DPCE_CNPJ_FORNECEDOR, DPCE_DESCRICAO_FORNECEDOR, " +
                                "DPCE_PLACA_VEICULO, STATUS, DESC_ERRO, DPCE_CHAVE_ACESSO, DPCE_MOD_DOC, DPCE_COD_FORNECEDOR_ERP, DPCE_DI, " +
                                "DPCE_PROCESSO, DPCE_COD_DEPOSITO_ERP, DPCE_COD_DEPOSITANTE_ERP, DPCE_REF_DOCUMENTO, DPCE_CFOP) " +
                                "VALUES " +
                                "(@DPCE_COD_DEPOSITO, @DPCE_COD_DEPOSITANTE, @DPCE_NUM_DOCUMENTO, @DPCE_SERIE_DOCUMENTO, @DPCE_TIPO_DOCUMENTO, " +
                                "@DPCE_DATA_EMISSAO, @DPCE_PESO, @DPCE_VALOR, null, @DPCE_CNPJ_FORNECEDOR, @DPCE_DESCRICAO_FORNECEDOR, " +
                                "null, @STATUS, null, @DPCE_CHAVE_ACESSO, @DPCE_MOD_DOC, null, null, " +
                                "null, @DPCE_COD_DEPOSITO_ERP, @DPCE_COD_DEPOSITANTE_ERP, @DPCE_REF_DOCUMENTO, @DPCE_CFOP)",
                                new
                                {
                                    DPCE_COD_DEPOSITO = doc.CodigoDepositoParceiro,
                                    DPCE_COD_DEPOSITANTE = doc.CodigoDepositanteParceiro,
                                    DPCE_NUM_DOCUMENTO = numDocumento,
                                    DPCE_SERIE_DOCUMENTO = serieDoc,
                                    DPCE_TIPO_DOCUMENTO = ObterTipoDocumentoEntrada(doc.Tpo),
                                    DPCE_DATA_EMISSAO = doc.DataChegada.ToString("dd/MM/yyyy"),
                                    DPCE_PESO = doc.Itens.Sum(n => n.Produto.PesoLiquido * n.Quantidade),
                                    DPCE_VALOR = doc.ValorTotal,
                                    DPCE_CNPJ_FORNECEDOR = doc.CnpjCpfFornecedor != null ? doc.CnpjCpfFornecedor : doc.CpfCnpjCliente,
                                    DPCE_DESCRICAO_FORNECEDOR = descricaoFornecedor,
                                    STATUS = StatusTI.NaoProcesadoWMS.ToDescriptionString(),
                                    DPCE_CHAVE_ACESSO = doc.ChaveNFe ?? string.Empty,
                                    DPCE_MOD_DOC = modeloDoc,
                                    DPCE_COD_DEPOSITO_ERP = versaoBoxInovatec ? null : string.Empty,
                                    DPCE_COD_DEPOSITANTE_ERP = doc.OidFilial.ToString(),
                                    DPCE_REF_DOCUMENTO = doc.Codigo.ToString(),
                                    DPCE_CFOP = doc.CFOP.Trim()
                                }, transacao);



                            // The status written here is the not-processed one.
                            // ConsultarDadosComErrosTabelaIntegracao only selects rows that later
                            // carry a processed or processed-with-error status.
                            foreach (var item in doc.Itens)
                            {
                                // Item rows are keyed by item.Id. Deleting them before the lot
                                // loop removes every earlier row of that item, including one per
                                // lot, so reprocessing does not duplicate them.
                                var statusDocEntradaItens = conexaoSql.QueryFirstOrDefault("SELECT DPIE_REF_DOCUMENTO, STATUS FROM TB_WMSINTERF_DOC_ENTRADA_ITENS WHERE DPIE_REF_DOCUMENTO = @DPIE_REF_DOCUMENTO", new { DPIE_REF_DOCUMENTO = item.Id }, transacao);
                                if (statusDocEntradaItens != null)
                                    conexaoSql.Execute("DELETE TB_WMSINTERF_DOC_ENTRADA_ITENS WHERE DPIE_REF_DOCUMENTO = @DPIE_REF_DOCUMENTO", new { DPIE_REF_DOCUMENTO = item.Id }, transacao);

                                // Each lot gets its own row with the lot quantity, so an item with
                                // lots of 3 and 5 yields two rows. Without lots, a single row with
                                // the item quantity and a null lot is written.
                                if (item.Lotes.Count > 0)
                                {
                                    foreach (var lote in item.Lotes)
                                    {
                                        InserirItem(conexaoSql, transacao, "INSERT INTO TB_WMSINTERF_DOC_ENTRADA_ITENS" +
                                                "(DPIE_COD_DEPOSITO, DPIE_COD_DEPOSITANTE, DPIE_NUM_DOCUMENTO, DPIE_SERIE_DOCUMENTO, DPIE_DATA_EMISSAO," +
                                                "DPIE_PESO_ITEM, DPIE_VALOR_ITEM, DPIE_ICMS_ALIQUOTA, DPIE_COD_PRODUTO, DPIE_LOTE, DPIE_COD_TIPO_ESTOQUE, " +
                                                "DPIE_QTDE, STATUS, DESC_ERRO, DPIE_MOD_DOC, DIPIE_CHAVE_ACESSO, DPIE_COD_TIPO_ESTOQUE_ERP, DPIE_COD_DEPOSITO_ERP, DPIE_COD_DEPOSITANTE_ERP, DPIE_REF_DOCUMENTO ) VALUES " +
                                                "(@DPIE_COD_DEPOSITO, @DPIE_COD_DEPOSITANTE, @DPIE_NUM_DOCUMENTO, @DPIE_SERIE_DOCUMENTO, @DPIE_DATA_EMISSAO, " +
                                                "@DPIE_PESO_ITEM, @DPIE_VALOR_ITEM, @DPIE_ICMS_ALIQUOTA, @DPIE_COD_PRODUTO, @DPIE_LOTE, null, " +
                                                "@DPIE_QTDE, @STATUS, null, @DPIE_MOD_DOC,@DIPIE_CHAVE_ACESSO, @DPIE_COD_TIPO_ESTOQUE_ERP, @DPIE_COD_DEPOSITO_ERP, @DPIE_COD_DEPOSITANTE_ERP, @DPIE_REF_DOCUMENTO) "
                                                , doc, item, lote, wmsChaveMovimentacao);
                                    }
                                }
                                else
                                {
                                    InserirItem(conexaoSql, transacao, "INSERT INTO TB_WMSINTERF_DOC_ENTRADA_ITENS " +
                                            "(DPIE_COD_DEPOSITO, DPIE_COD_DEPOSITANTE, DPIE_NUM_DOCUMENTO, DPIE_SERIE_DOCUMENTO, DPIE_DATA_EMISSAO," +
                                            "DPIE_PESO_ITEM, DPIE_VALOR_ITEM, DPIE_ICMS_ALIQUOTA, DPIE_COD_PRODUTO, DPIE_LOTE, DPIE_COD_TIPO_ESTOQUE, " +
                                            "DPIE_QTDE, STATUS, DESC_ERRO, DPIE_MOD_DOC, DIPIE_CHAVE_ACESSO, DPIE_COD_TIPO_ESTOQUE_ERP, DPIE_COD_DEPOSITO_ERP, DPIE_COD_DEPOSITANTE_ERP, DPIE_REF_DOCUMENTO ) VALUES " +
                                            "(@DPIE_COD_DEPOSITO, @DPIE_COD_DEPOSITANTE, @DPIE_NUM_DOCUMENTO, @DPIE_SERIE_DOCUMENTO, @DPIE_DATA_EMISSAO, " +
                                            "@DPIE_PESO_ITEM, @DPIE_VALOR_ITEM, @DPIE_ICMS_ALIQUOTA, @DPIE_COD_PRODUTO, @DPIE_LOTE, null, " +
                                            "@DPIE_QTDE, @STATUS, null, @DPIE_MOD_DOC,@DIPIE_CHAVE_ACESSO, @DPIE_COD_TIPO_ESTOQUE_ERP, @DPIE_COD_DEPOSITO_ERP, @DPIE_COD_DEPOSITANTE_ERP, @DPIE_REF_DOCUMENTO) "
                                            , doc, item, null, wmsChaveMovimentacao);
                                }
                            }

                            // The commit comes before the success report, so the control record
                            // says Enviado only after the rows are committed.
                            transacao.Commit();

                            // The related key is the raw doc.Numero, not the truncated or padded
                            // number stored in the table.
                            EnviarControleIntegracao(doc.Codigo.ToString(), doc.Numero, "Enviado", SituacaoIntegracaoSistema.Enviado);

                        }
                        catch (Exception Err)
                        {
                            Log.Error("Ocorreu erro ao gravar o documento de entrada: " + doc.Codigo.ToString() + " - Erro: " + Err.Message);

                            // On failure the error is logged before the rollback.
                            // EnviarControleIntegracao swallows its own errors, so a logging
                            // failure cannot skip the rollback or the documents that follow.
                            EnviarControleIntegracao(doc.Codigo.ToString(), doc.Numero, "Erro: " + Err.Message, SituacaoIntegracaoSistema.ProcessadoComErro);

                            transacao.Rollback();
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Inserts one item row with the caller's SQL. It uses the lot quantity when a lot is given
        /// and the item quantity otherwise, and usarReferencia chooses which product key is
        /// written.
        /// </summary>
        private static void InserirItem(SqlConnection conexaoSql, SqlTransaction transacao, string sqlInsertItem
                                        , DocumentoEntradaViewModel nota, ItemDocumentoEntradaViewModel item
                                        , LoteItemViewModel lote, bool usarReferencia)
        {
            // Recomputes the header's number, series and model with the same rules. They must stay
            // identical, because the result collection joins items to headers on number, series,
            // access key and emission date.
            var numDocumento = nota.Numero.Length > 10 ? nota.Numero.Substring(0, 9) : nota.Numero;
            if (versaoBoxInovatec) numDocumento = numDocumento.Trim().PadLeft(10, '0');

            var serieDoc = string.IsNullOrEmpty(nota.Serie.Trim()) ? "0" : nota.Serie.Trim();

            if (versaoBoxInovatec) serieDoc = serieDoc.Trim().PadLeft(3, '0');

            var modeloDoc = versaoBoxInovatec && nota.Modelo.Trim() != "55" ? "01" : nota.Modelo.Trim();

            if (versaoBoxInovatec) modeloDoc = modeloDoc.Trim().PadLeft(4, '0');

            // The weight is net weight times the row's quantity, so 0.5 with a lot of 4 gives 2.
            // The ICMS rate is always 0. The stock type code is the document's CodigoDeposito when
            // it is not blank, passed untrimmed. Otherwise it is the first two characters of the
            // partner code looked up for the branch, and a code shorter than two characters makes
            // Substring throw, which rolls back the document.
            conexaoSql.Execute(sqlInsertItem, new
            {
                DPIE_COD_DEPOSITO = nota.CodigoDepositoParceiro,
                DPIE_COD_DEPOSITANTE = nota.CodigoDepositanteParceiro,
                DPIE_NUM_DOCUMENTO = numDocumento,
                DPIE_SERIE_DOCUMENTO = serieDoc,
                DPIE_DATA_EMISSAO = nota.DataChegada.ToString("dd/MM/yyyy"),
                DPIE_PESO_ITEM = item.Produto.PesoLiquido * (lote != null ? lote.Quantidade : item.Quantidade),
                DPIE_VALOR_ITEM = item.Preco,
                DPIE_ICMS_ALIQUOTA = 0,
                DPIE_COD_PRODUTO = usarReferencia ? item.Produto.Referencia.Trim() : item.Produto.Codigo,
                DPIE_LOTE = lote != null ? lote.LoteInterno : null,
                DPIE_QTDE = lote != null ? lote.Quantidade : item.Quantidade,
                STATUS = StatusTI.NaoProcesadoWMS.ToDescriptionString(),
                DPIE_MOD_DOC = modeloDoc,
                DIPIE_CHAVE_ACESSO = nota.ChaveNFe ?? string.Empty,
                DPIE_COD_TIPO_ESTOQUE_ERP = !string.IsNullOrEmpty(nota.CodigoDeposito?.Trim()) ? nota.CodigoDeposito : Main.Integracao.GetCodigoParceiro((int)TipoDeIntegracao.Filial, (int)OperacaoIntegracaoSistema.CadastroTipoEstoqueDepositante, nota.OidFilial, (int)CodigoDadoAdicional.WmsTipoDeEstoqueDisponivel).Substring(0, 2),
                DPIE_COD_DEPOSITO_ERP = versaoBoxInovatec ? null : string.Empty,
                DPIE_COD_DEPOSITANTE_ERP = nota.OidFilial.ToString(),
                DPIE_REF_DOCUMENTO = item.Id
            }, transacao);
        }


        /// <summary>
        /// Maps the first character of the operation code to a WMS document type. Code 7 returns
        /// the cached parameter when it is not empty. Otherwise 1 gives F in BOX mode and E
        /// elsewhere, 7 and 9 give E, 6 gives D, and anything else gives an empty string; for
        /// example 1102 becomes E outside BOX. An empty tpo makes Substring throw, which fails that
        /// document's transaction.
        /// </summary>
        private static string ObterTipoDocumentoEntrada(string tpo)
        {
            var tipoDocumentoEntrada = tpo.Substring(0, 1);

            if (tipoDocumentoEntrada == "7" && parametroTipoDocOutrasEntradas != string.Empty)
                return parametroTipoDocOutrasEntradas;

            switch (tipoDocumentoEntrada)
            {
                case "1":
                    if (versaoBoxInovatec) tipoDocumentoEntrada = "F";
                    else tipoDocumentoEntrada = "E";
                    break;
                case "9":
                case "7":
                    tipoDocumentoEntrada = "E";
                    break;
                case "6":
                    tipoDocumentoEntrada = "D";
                    break;
                default:
                    tipoDocumentoEntrada = "";
                    break;
            }

            return tipoDocumentoEntrada;
        }

        void IJob<DocumentoEntradaViewModel>.ConsultarDadosComErrosTabelaIntegracao()
        {
            ConsultarDadosComErrosTabelaIntegracao();
        }

        /// <summary>
        /// Reports to the integration control every header and item row marked processed or
        /// processed with error. It then moves each row to the matching MU status.
        /// </summary>
        public static void ConsultarDadosComErrosTabelaIntegracao()
        {
            try
            {
                // Consultar se alguma nota com status [ER] existe, caso exista alterar o ER para [ERM]
                var sqlConsultaEntrada = "SELECT DPCE_REF_DOCUMENTO, STATUS, DESC_ERRO, DPCE_NUM_DOCUMENTO " +
                                          "FROM TB_WMSINTERF_DOC_ENTRADA (NOLOCK) " +
                                          "WHERE STATUS IN (@STATUS_PROCESSADO, @STATUS_COM_ERRO)";

                // Items are tied to headers by number, series, access key and emission date rather
                // than by reference. NOLOCK lets these reads see rows that are not yet committed.
                var sqlConsultaItens = "SELECT " +
                    "ITEM.DPIE_REF_DOCUMENTO, " +
                    "DOC.DPCE_REF_DOCUMENTO, " +
                    "ITEM.DPIE_COD_PRODUTO, " +
                    "ITEM.DPIE_LOTE, " +
                    "ITEM.STATUS, " +
                    "ITEM.DESC_ERRO " +
                    "FROM " +
                    "TB_WMSINTERF_DOC_ENTRADA DOC (NOLOCK) " +
                    "JOIN TB_WMSINTERF_DOC_ENTRADA_ITENS ITEM (NOLOCK) ON DOC.DPCE_NUM_DOCUMENTO = ITEM.DPIE_NUM_DOCUMENTO AND " +
                                                                       "DOC.DPCE_SERIE_DOCUMENTO = ITEM.DPIE_SERIE_DOCUMENTO AND " +
                                                                       "DOC.DPCE_CHAVE_ACESSO = ITEM.DIPIE_CHAVE_ACESSO AND " +
                                                                       "DOC.DPCE_DATA_EMISSAO = ITEM.DPIE_DATA_EMISSAO " +
                    "WHERE ITEM.STATUS IN (@STATUS_PROCESSADO, @STATUS_COM_ERRO) ORDER BY DOC.DPCE_REF_DOCUMENTO";

                // Both updates repeat the status that was read in their WHERE clause, so a row
                // whose status changed after the read is left alone. The item update also matches
                // on the product code.
                var sqlUpdateEntrada = "UPDATE TB_WMSINTERF_DOC_ENTRADA SET STATUS = @STATUS_ERRO_MU WHERE DPCE_REF_DOCUMENTO = @DPCE_REF_DOCUMENTO AND STATUS = @STATUS ";
                var sqlUpdateItem = "UPDATE TB_WMSINTERF_DOC_ENTRADA_ITENS SET STATUS = @STATUS_ERRO_MU WHERE DPIE_REF_DOCUMENTO = @DPIE_REF_DOCUMENTO AND DPIE_COD_PRODUTO = @DPIE_COD_PRODUTO AND STATUS = @STATUS ";

                // The connection is never opened explicitly; Dapper opens and closes it around
                // each call.
                using (var conn = new SqlConnection(Main.ConnectionString))
                {
                    var dadoEntrada = conn.Query(sqlConsultaEntrada, new
                    {
                        STATUS_PROCESSADO = StatusTI.ProcessadoWMS.ToDescriptionString(),
                        STATUS_COM_ERRO = StatusTI.ProcessadoComErroWMS.ToDescriptionString()
                    }).ToList();

                    var dadoEntradaItem = conn.Query(sqlConsultaItens, new
                    {
                        STATUS_PROCESSADO = StatusTI.ProcessadoWMS.ToDescriptionString(),
                        STATUS_COM_ERRO = StatusTI.ProcessadoComErroWMS.ToDescriptionString()
                    }).ToList();

                    foreach (var dados in dadoEntrada)
                    {
                        // The header reference is the key and the stored, formatted document
                        // number is the related key. Any status other than processed with error is
                        // reported as processed. Reporting never throws, so the status update
                        // still runs when the report fails.
                        EnviarControleIntegracao(dados.DPCE_REF_DOCUMENTO, dados.DPCE_NUM_DOCUMENTO, !string.IsNullOrEmpty(dados.DESC_ERRO) ? dados.DESC_ERRO : ""
                                               , dados.STATUS == StatusTI.ProcessadoComErroWMS.ToDescriptionString()
                                               ? SituacaoIntegracaoSistema.ProcessadoComErro : SituacaoIntegracaoSistema.Processado);

                        conn.Execute(sqlUpdateEntrada, new
                        {
                            STATUS_ERRO_MU = dados.STATUS == StatusTI.ProcessadoComErroWMS.ToDescriptionString() ? StatusTI.ProcessadoComErroMU.ToDescriptionString() : StatusTI.ProcessadoMU.ToDescriptionString(),
                            DPCE_REF_DOCUMENTO = dados.DPCE_REF_DOCUMENTO,
                            STATUS = dados.STATUS
                        });
                    }

                    foreach (var dados in dadoEntradaItem)
                    {
                        // Item reports use the product code as key, the lot or an empty string as
                        // related key, and the header reference as master key.
                        EnviarControleIntegracao(dados.DPIE_COD_PRODUTO, dados.DPIE_LOTE ?? string.Empty, !string.IsNullOrEmpty(dados.DESC_ERRO) ? dados.DESC_ERRO : ""
                                               , dados.STATUS == StatusTI.ProcessadoComErroWMS.ToDescriptionString()
                                               ? SituacaoIntegracaoSistema.ProcessadoComErro : SituacaoIntegracaoSistema.Processado, dados.DPCE_REF_DOCUMENTO, "");

                        conn.Execute(sqlUpdateItem, new
                        {
                            STATUS_ERRO_MU = dados.STATUS == StatusTI.ProcessadoComErroWMS.ToDescriptionString() ? StatusTI.ProcessadoComErroMU.ToDescriptionString() : StatusTI.ProcessadoMU.ToDescriptionString(),
                            DPIE_REF_DOCUMENTO = dados.DPIE_REF_DOCUMENTO,
                            DPIE_COD_PRODUTO = dados.DPIE_COD_PRODUTO,
                            STATUS = dados.STATUS
                        });
                    }
                }
            }
            catch (Exception Err)
            {
                Log.Error("Documento de entrada. Erro ao coletar erros [ER] das TIs e enviar para controle integração. " + Err.Message);
                // The import must not run after a failed collection, or it would delete headers
                // whose results were never collected.
                throw;
            }
        }

        /// <summary>
        /// Sends one record to the integration control for the inbound document operation. Any
        /// exception is logged with both keys and swallowed, so callers continue whether or not the
        /// record was saved.
        /// </summary>
        private static void EnviarControleIntegracao(string chavePrimaria, string chavePrimariaRelacionada, string descricaoErro,
                                                     SituacaoIntegracaoSistema situacao, string ChaveMestre = "", string ChaveRelacionadaMestre = "")
        {
            try
            {
                ControleIntegracaoWriter.Save((int)IntegracaoEnum.DocumentoEntrada, chavePrimaria, chavePrimariaRelacionada, (int)OperacaoIntegracaoSistema.RegistroDocumentoEntrada
                                              , (int)situacao, 0, descricaoErro
                                              , ChaveMestre, ChaveRelacionadaMestre);
            }
            catch (Exception Err)
            {
                Log.Error("Erro ao reportar erro de processo/banco de Documento de entrada: " + chavePrimaria + " - " + chavePrimariaRelacionada + " - Erro: " + Err.Message);
            }
        }

    }
}
