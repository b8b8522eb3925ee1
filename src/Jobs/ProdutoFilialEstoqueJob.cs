/*
 * Copies product-per-branch stock records from a paginated HTTP API into the WMS integration
 * tables TB_WMSINTERF_PRODUTO and TB_WMSINTERF_EMBALAGENS, and sends rows the WMS has flagged as
 * errors back to integration control. Execute fixes the order of work: it reads two integration
 * parameters into static flags, reports pending error rows, then fetches every API page and
 * imports the result. The flags, the page counter and the last-execution lookup are static, so all
 * callers and all IJob instances share them. Each product is written as a delete-then-insert over
 * rows still in NaoProcesadoWMS status. A failure on one product is reported and the loop goes on,
 * while a stop request aborts with an exception.
 */
using Dapper;
using GalraRo.MonitorIntegracaoWMS.Enums;
using GalraRo.MonitorIntegracaoWMS.Helpers;
using GalraRo.MonitorIntegracaoWMS.Models;
using Newtonsoft.Json;
using Serilog;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;

namespace GalraRo.MonitorIntegracaoWMS.Jobs
{
    /// <summary>
    /// Each IJob member only forwards to a static method, so state lives in static fields that
    /// every instance and every direct static call read and change together.
    /// </summary>
    public class ProdutoFilialEstoqueJob : IJob<FilialEstoqueViewModel>
    {
        /// <summary>
        /// Valor lido do parâmetro Integração.Produto.BloquearEnvioEmbalagem.
        /// Por padrão = N, e mantém sincronização de embalagens como é hoje.
        /// </summary>
        private static volatile bool parametroBloquearEnvioEmbalagem = false;

        /// <summary>
        /// Indica se a versão do Box é a Inovatech.
        /// </summary>
        private static volatile bool versaoBoxInovatec = false;

        /// <summary>
        /// Page number read by _endPoint each time the request URL is built. ObterDadosAPI resets
        /// it to 1 and advances it after each page, so its value only means something during one
        /// fetch, and two fetches running at once would share it.
        /// </summary>
        private static int _pagina = 1;

        /// <summary>
        /// Rebuilt on every read, so each request picks up the current _pagina and a fresh
        /// last-execution date rather than values captured when paging started.
        /// </summary>
        private static string _endPoint
        {
            get
            {
                // oidFilial is always sent empty. When _ultimaAtualizacao is null the
                // interpolation yields an empty atualizadoAPartirDe. tamanhoPagina is copied
                // straight from the pageSize app setting.
                var filtro = $"{Main.EndPoint}estoqueintegracao/obterprodutofilial?token={Main.Token.Token}&oidFilial=&atualizadoAPartirDe={_ultimaAtualizacao}&numeroPagina={_pagina}&tamanhoPagina={ConfigurationManager.AppSettings["pageSize"]}";
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["filtro.produto.disponibilidades"]))
                {
                    // Each comma-separated entry becomes its own disponibilidades parameter: a
                    // setting of "1,3" appends "&disponibilidades=1&disponibilidades=3". Entries
                    // are appended exactly as split, spaces included.
                    foreach (var disponibilidade in ConfigurationManager.AppSettings["filtro.produto.disponibilidades"].Split(',').ToList())
                    {
                        filtro += $"&disponibilidades={disponibilidade}";
                    }
                }

                return filtro;
            }
        }

        private static DateTime? _ultimaAtualizacao
        {
            get
            {
                // Queried again on every access, so the request URL and the page log line each
                // read the stored execution record instead of sharing one snapshot.
                return XmlMonitorIntegracaoWmsWriter.GetLastExecution("ProdutoFilialEstoque");
            }
        }

        /// <summary>
        /// Parameter names must match the anonymous-object properties built in
        /// ImportarDadosTabelaIntegracao, because Dapper binds them by name. Renaming either side
        /// breaks the insert.
        /// </summary>
        private static readonly string _sqlInsertProduto = "INSERT INTO TB_WMSINTERF_PRODUTO (PROD_COD_DEPOSITO, PROD_COD_DEPOSITANTE, PROD_CODIGO, PROD_CODIGO_ALTERNATIVO, PROD_DESCRICAO, PROD_COD_UM,PROD_PESO_LIQ, PROD_PESO_BRUTO, PROD_CLASSE_ABC, PROD_COD_CLASSE_PRODUTO, PROD_VALIDADE_DIA, STATUS, PROD_ESTQ_MIN," +
                                                           "PROD_ESTQ_MIN_ESTANT, PROD_COD_UM_ERP, PROD_CLASSE_PRODUTO_ERP, PROD_COD_DEPOSITO_ERP, PROD_COD_DEPOSITANTE_ERP) VALUES (@PROD_COD_DEPOSITO, @PROD_COD_DEPOSITANTE, @PROD_CODIGO, @PROD_CODIGO_ALTERNATIVO, @PROD_DESCRICAO, @PROD_COD_UM,@PROD_PESO_LIQ, @PROD_PESO_BRUTO, @PROD_CLASSE_ABC, @PROD_COD_CLASSE_PRODUTO, @PROD_VALIDADE_DIA, @STATUS, @PROD_ESTQ_MIN,@PROD_ESTQ_MIN_ESTANT, @PROD_COD_UM_ERP, @PROD_CLASSE_PRODUTO_ERP, @PROD_COD_DEPOSITO_ERP, @PROD_COD_DEPOSITANTE_ERP)";

        /// <summary>
        /// One statement serves two kinds of row: the unit package row built from the product, and
        /// one row for each barcode package.
        /// </summary>
        private static readonly string _sqlInsertEmbalagem = "INSERT INTO TB_WMSINTERF_EMBALAGENS (EMBA_COD_DEPOSITO, EMBA_COD_DEPOSITANTE, EMBA_COD_PRODUTO, EMBA_COD_EMBALAGEM, EMBA_QTDE_EMBALAGEM, EMBA_COD_UC,EMBA_QTDE_UC, EMBA_COD_UA, EMBA_EMPILHAMENTO_MAX, EMBA_ALTURA, EMBA_LARGURA, EMBA_COMPRIMENTO, EMBA_CUBAGEM,EMBA_TIPO, STATUS, EMBA_COD_UC_ERP, EMBA_COD_UA_ERP, EMBA_COD_DEPOSITO_ERP, EMBA_COD_DEPOSITANTE_ERP)" +
                                                             "VALUES (@EMBA_COD_DEPOSITO, @EMBA_COD_DEPOSITANTE, @EMBA_COD_PRODUTO, @EMBA_COD_EMBALAGEM, @EMBA_QTDE_EMBALAGEM, @EMBA_COD_UC, @EMBA_QTDE_UC, @EMBA_COD_UA, @EMBA_EMPILHAMENTO_MAX, @EMBA_ALTURA, @EMBA_LARGURA, @EMBA_COMPRIMENTO, @EMBA_CUBAGEM,@EMBA_TIPO, @STATUS, @EMBA_COD_UC_ERP, @EMBA_COD_UA_ERP, @EMBA_COD_DEPOSITO_ERP, @EMBA_COD_DEPOSITANTE_ERP)";

        /// <summary>
        /// Only rows still in the given STATUS are removed. A row the WMS has already picked up, or
        /// has marked as an error, is left in place when the same product is sent again.
        /// </summary>
        private static readonly string sqlDeleteProduto = "DELETE FROM TB_WMSINTERF_PRODUTO WHERE PROD_COD_DEPOSITANTE = @PROD_COD_DEPOSITANTE AND PROD_COD_DEPOSITO = @PROD_COD_DEPOSITO AND PROD_CODIGO = @PROD_CODIGO AND STATUS = @STATUS";

        private static readonly string sqlDeleteEmbalagem = "DELETE FROM TB_WMSINTERF_EMBALAGENS WHERE EMBA_COD_DEPOSITANTE = @EMBA_COD_DEPOSITANTE AND EMBA_COD_DEPOSITO = @EMBA_COD_DEPOSITO AND EMBA_COD_PRODUTO = @EMBA_COD_PRODUTO AND STATUS = @STATUS";

        /// <summary>
        /// NOLOCK lets this read see rows that other sessions have not yet committed. It returns
        /// only the key columns and DESC_ERRO that the error pass needs.
        /// </summary>
        private static readonly string sqlSelectProduto = "SELECT PROD_COD_DEPOSITANTE, PROD_COD_DEPOSITO, PROD_COD_DEPOSITANTE_ERP, PROD_COD_DEPOSITO_ERP, PROD_CODIGO, DESC_ERRO FROM TB_WMSINTERF_PRODUTO (NOLOCK) WHERE STATUS = @STATUS";

        private static readonly string sqlSelectEmbalagem = "SELECT EMBA_COD_DEPOSITANTE, EMBA_COD_DEPOSITO, EMBA_COD_PRODUTO, EMBA_COD_UC_ERP, DESC_ERRO FROM TB_WMSINTERF_EMBALAGENS (NOLOCK) WHERE STATUS = @STATUS";

        private static readonly string sqlUpdateProduto = "UPDATE TB_WMSINTERF_PRODUTO SET STATUS = @STATUS_ERRO_MU WHERE PROD_COD_DEPOSITANTE = @PROD_COD_DEPOSITANTE " +
                                                                                                                             " AND PROD_COD_DEPOSITO = @PROD_COD_DEPOSITO " +
                                                                                                                             " AND PROD_CODIGO = @PROD_CODIGO AND STATUS = @STATUS ";

        private static readonly string sqlUpdateEmbalagem = "UPDATE TB_WMSINTERF_EMBALAGENS SET STATUS = @STATUS_ERRO_MU WHERE EMBA_COD_DEPOSITANTE = @EMBA_COD_DEPOSITANTE " +
                                                                                                                                 "AND EMBA_COD_DEPOSITO = @EMBA_COD_DEPOSITO " +
                                                                                                                                 "AND EMBA_COD_PRODUTO = @EMBA_COD_PRODUTO AND STATUS = @STATUS ";

        void IJob<FilialEstoqueViewModel>.Execute()
        {
            Execute();
        }

        List<FilialEstoqueViewModel> IJob<FilialEstoqueViewModel>.ObterDadosApi()
        {
            return ObterDadosAPI();
        }

        void IJob<FilialEstoqueViewModel>.ImportarDadosTabelaIntegracao(IEnumerable<FilialEstoqueViewModel> dados)
        {
            ImportarDadosTabelaIntegracao(dados);
        }

        void IJob<FilialEstoqueViewModel>.ConsultarDadosComErrosTabelaIntegracao()
        {
            ConsultarDadosComErrosTabelaIntegracao();
        }

        /// <summary>
        /// The two static flags set here are read later by ImportarDadosTabelaIntegracao and
        /// ConsultarDadosComErrosTabelaIntegracao. Calling those methods without Execute leaves
        /// them using the values from the last Execute, which are false before the first one.
        /// </summary>
        public static void Execute()
        {
            //Recebe o valor da parametrização para bloquear o envio de embalagens
            parametroBloquearEnvioEmbalagem = Main.ParametroIntegracaoObterCache((int)Funcionalidades.IntegracaoProduto, "INTEGRACAO_PRODUTO_BLOQUEAR_ENVIO_EMBALAGENS") == "S";
            // ToUpper and Trim make the match ignore case and surrounding spaces, so a stored
            // value of " box " turns versaoBoxInovatec on.
            versaoBoxInovatec = Main.ParametroIntegracaoObterCache((int)Funcionalidades.IntegracaoProduto, "VERSAO_WMS_INOVATECH").ToUpper().Trim() == "BOX";

            // Error rows are reported before any new data is fetched. That way rows flagged in the
            // previous cycle reach integration control before this cycle writes new pending rows.
            ConsultarDadosComErrosTabelaIntegracao();
            Log.Information($"Estoque produto e filial => Obtendo dados da API.");
            var dados = ObterDadosAPI();
            Log.Information($"Estoque produto e filial => Gravando no banco de dados.");
            ImportarDadosTabelaIntegracao(dados);
            Log.Information($"Estoque produto e filial => Fim gravação no banco de dados.");
        }

        /// <summary>
        /// Obtém dados da API
        /// </summary>
        /// <returns>Lista de produto filial estoque ViewModel</returns>
        private static List<FilialEstoqueViewModel> ObterDadosAPI()
        {
            Log.Information("ProdutoFilialEstoqueJob.ObterDadosAPI iniio");
            // Without this reset a second run would start from the page where the previous run
            // stopped.
            _pagina = 1; // sempre inicia da primeira página
            var dados = new List<FilialEstoqueViewModel>();

            lock (dados)
            {
                var executarNovamente = true;

                // Stops when a page is marked last, when a page reports zero pages or holds no
                // entities, when the response is null, or when the API returns an error. In each
                // of these cases the pages already collected are returned.
                while (executarNovamente)
                {
                    // The stop flag is read under Main.SyncProdutoFilialEstoque before every
                    // request. Throwing here discards all pages gathered so far, and Execute never
                    // reaches the import.
                    lock (Main.SyncProdutoFilialEstoque)
                    {
                        if (Main._stoppingProdutoFilialEstoque)
                            throw new Exception("Serviço parado antes de finalizar o processo da thread produto filial estoque.");
                    }

                    // Waiting on .Result makes each page request synchronous on this thread.
                    // _endPoint is evaluated at this point with the current _pagina.
                    var respostaRequisicao = JsonHttpClient.GetAsync<ResponseViewModel<PageMessageViewModel<FilialEstoqueViewModel>>>(new Uri(_endPoint)).Result;

                    // A missing response is logged but not thrown. Paging ends and the pages read
                    // before it are still imported.
                    if (respostaRequisicao is null)
                    {
                        Log.Error("Estoque produto filial: não obteve resposta do servidor");
                        break;
                    }

                    // Short-circuit evaluation keeps Data from being read when HasError is true.
                    // Without an error, zero pages or an empty entity list is treated as the
                    // normal end of the data.
                    if (respostaRequisicao.HasError || respostaRequisicao.Data.PageCount == 0 || !respostaRequisicao.Data.Entities.Any())
                    {
                        if (!respostaRequisicao.HasError) // quer dizer que bateu no fim da consulta
                            break;

                        Log.Error($"Estoque produto filial: {respostaRequisicao.Error.UserMessage}");
                        break;
                    }

                    dados.AddRange(respostaRequisicao.Data.Entities);
                    // Paging continues only while the page is not the last one and PageCount is
                    // positive. For example, with PageCount 3 and IsLastPage false on page 2, a
                    // third request is made.
                    executarNovamente = respostaRequisicao.Data.IsLastPage ? false : respostaRequisicao.Data.PageCount > 0;
                    Log.Information($"Estoque produto filial => Obteve página {_pagina} de {respostaRequisicao.Data.PageCount} data filtro {_ultimaAtualizacao}.");
                    // Incremented after the log line, so the message reports the page that was
                    // just read.
                    _pagina += 1;
                }

                Log.Information("ProdutoFilialEstoqueJob.ObterDadosAPI fim");
                return dados;
            }
        }

        /// <summary>
        /// Importar dados na tabela de integração.
        /// </summary>
        /// <param name="dados">Lista com os dados a serem importados.</param>
        private static void ImportarDadosTabelaIntegracao(IEnumerable<FilialEstoqueViewModel> dados)
        {
            lock (dados)
            {
                // No transaction is used. Each delete and insert commits on its own, so if a later
                // step for a product fails, its earlier statements remain in the tables.
                using (var conexao = new SqlConnection(Main.ConnectionString))
                {
                    // Read once per import. When WMS_CHAVE_MOVIMENTACAO is R, in any case, the
                    // trimmed Referencia becomes the product key in every delete, insert and error
                    // report. Otherwise Codigo is used.
                    var isParametroReferencia = Main.Parametrizacao.ObterValorParametroGeral("WMS_CHAVE_MOVIMENTACAO").ToUpper() == "R";
                    Log.Information($"ProdutoFilialEstoqueJob - sqlDeleteProduto: {sqlDeleteProduto}");

                    // Declared outside the loop so the catch block can read it. It is true only
                    // when the product insert reported at least one affected row.
                    var gravouProduto = false;

                    foreach (var produto in dados)
                    {
                        // This check sits outside the try. A stop request therefore ends the whole
                        // import with an exception instead of being reported as a product error.
                        lock (Main.SyncProdutoFilialEstoque)
                        {
                            if (Main._stoppingProdutoFilialEstoque)
                                throw new Exception("Serviço parado antes de finalizar o processo da thread produto filial estoque.");
                        }

                        lock (produto)
                        {
                            try
                            {
                                // Reset first so that, for this product, the catch block can tell
                                // a failure before the product row was written from one after it.
                                gravouProduto = false;
                                // The class code is sent as 0 on both paths.
                                var codigoClasse = 0;
                                Log.Information($"ProdutoFilialEstoqueJob - Novo Produto - {JsonConvert.SerializeObject(produto)}");
                                // Defaults used when versaoBoxInovatec is off: the ERP unit code
                                // is OidUnidade1, the ERP warehouse code is empty, the ERP
                                // depositor code is the stock record's Oid, and the ERP class is
                                // "0".
                                string codigoUm = produto.Produto.OidUnidade1.ToString();
                                Log.Information($"ProdutoFilialEstoqueJob - 1");
                                string parceiroCodigoEmbalagem = string.Empty;
                                Log.Information($"ProdutoFilialEstoqueJob - 2");
                                string parceiroCodigoUC = produto.Oid.ToString();
                                Log.Information($"ProdutoFilialEstoqueJob - 3");
                                string classeProdutoErp = "0";
                                // When versaoBoxInovatec is on, the ERP unit, warehouse and
                                // depositor codes are sent as null, and the ERP class comes from
                                // the product's class code.
                                if (versaoBoxInovatec)
                                {
                                    codigoUm = null;
                                    // Parceiro codigo de embalagens agora da mesma forma do código de UC para termos controle de integração para embalagens,
                                    // mas apenas exportamos embalagens se a parametrização interna de integração estiver como N.
                                    parceiroCodigoEmbalagem = null;
                                    parceiroCodigoUC = null;
                                    codigoClasse = 0;
                                    Log.Information($"ProdutoFilialEstoqueJob - 4");
                                    if (versaoBoxInovatec && produto.Produto.CodigoClasse != string.Empty)
                                    {
                                        // Dots are removed, so a class code of "01.02.003" is
                                        // stored as "0102003".
                                        classeProdutoErp = produto.Produto.CodigoClasse.Replace(".", string.Empty);
                                    }
                                    Log.Information($"ProdutoFilialEstoqueJob - 5");
                                }

                                Log.Information($"ProdutoFilialEstoqueJob - 6");
                                // Remove caso o produto ou o depósito por ventura tenha mudado
                                var produtoExcluir = new
                                {
                                    PROD_COD_DEPOSITO = produto.CodigoDepositoParceiro,
                                    PROD_COD_DEPOSITANTE = produto.CodigoDepositanteParceiro,
                                    PROD_CODIGO = isParametroReferencia ? produto.Produto.Referencia.Trim() : produto.Produto.Codigo,
                                    STATUS = StatusTI.NaoProcesadoWMS.ToDescriptionString()
                                };
                                Log.Information($"ProdutoFilialEstoqueJob - 7");
                                Log.Information($"ProdutoFilialEstoqueJob - delete Produto - {JsonConvert.SerializeObject(produtoExcluir)}");
                                // Deleting the pending row first means a re-sent product replaces
                                // its unprocessed row instead of adding a second one. Rows in
                                // other statuses are not touched by this delete.
                                conexao.Execute(sqlDeleteProduto, produtoExcluir);

                                Log.Information($"ProdutoFilialEstoqueJob - 8");
                                Log.Information("ProdutoFilialEstoqueJob -criadno objeto para gravar");

                                // PROD_COD_UM is looked up through GetCodigoParceiro for
                                // OidUnidade1. PROD_CLASSE_ABC is D when versaoBoxInovatec is on
                                // and A otherwise, with validity fixed at 999 and shelf minimum at
                                // 0. A description longer than 50 characters keeps its first 49,
                                // so 60 characters become 49, while exactly 50 is kept whole.
                                var registroProduto = new
                                {
                                    PROD_COD_DEPOSITO = produto.CodigoDepositoParceiro,
                                    PROD_COD_DEPOSITANTE = produto.CodigoDepositanteParceiro,
                                    PROD_CODIGO = isParametroReferencia ? produto.Produto.Referencia.Trim() : produto.Produto.Codigo,
                                    PROD_CODIGO_ALTERNATIVO = produto.Produto.Referencia,
                                    PROD_DESCRICAO = produto.Produto.Descricao.Length > 50 ? produto.Produto.Descricao.Substring(0, 49) : produto.Produto.Descricao, // TI LIMITA 50 CARACTERES
                                    PROD_COD_UM = Main.Integracao.GetCodigoParceiro((int)ProgramaIntegracao.Galraro, (int)IntegracaoCodigoEntidade.UnidadeMedida, produto.Produto.OidUnidade1),
                                    PROD_PESO_LIQ = produto.Produto.PesoLiquido,
                                    PROD_PESO_BRUTO = produto.Produto.PesoBruto,
                                    PROD_CLASSE_ABC = versaoBoxInovatec ? "D" : "A",
                                    PROD_COD_CLASSE_PRODUTO = codigoClasse,
                                    PROD_VALIDADE_DIA = 999,
                                    STATUS = StatusTI.NaoProcesadoWMS.ToDescriptionString(),
                                    PROD_ESTQ_MIN = produto.QuantidadeEstoqueMinimo,
                                    PROD_ESTQ_MIN_ESTANT = 0,
                                    PROD_COD_UM_ERP = codigoUm, // Como básico não exista com fração e o parceiro da filial for Box, o código da unidade básica será null para atribuir o valor do parceiro baseado na embalagem.
                                    PROD_CLASSE_PRODUTO_ERP = classeProdutoErp,
                                    PROD_COD_DEPOSITO_ERP = parceiroCodigoEmbalagem,
                                    PROD_COD_DEPOSITANTE_ERP = parceiroCodigoUC
                                };

                                Log.Information($"ProdutoFilialEstoqueJob - Gravando: {JsonConvert.SerializeObject(registroProduto)}");

                                Log.Information($"ProdutoFilialEstoqueJob - 11");
                                // Execute returns the affected row count. If the insert throws or
                                // affects zero rows, gravouProduto stays false, and any error for
                                // this product is then reported as a product error.
                                gravouProduto = conexao.Execute(_sqlInsertProduto, registroProduto) != 0;
                                Log.Information($"ProdutoFilialEstoqueJob - 12");

                                Log.Information($"ProdutoFilialEstoqueJob - gravouProduto: {gravouProduto}");

                                // When the blocking parameter is S, only the product row is
                                // written: no package rows are deleted or inserted.
                                if (!parametroBloquearEnvioEmbalagem)
                                {
                                    Log.Information($"ProdutoFilialEstoqueJob - Não deveria entrar aqui...");

                                    // Apaga a embalagem anterior, caso tenha mudado o código do produto ou quantidade etc.
                                    conexao.Execute(sqlDeleteEmbalagem, new
                                    {
                                        EMBA_COD_DEPOSITANTE = produto.CodigoDepositanteParceiro,
                                        EMBA_COD_DEPOSITO = produto.CodigoDepositoParceiro,
                                        EMBA_COD_PRODUTO = isParametroReferencia ? produto.Produto.Referencia.Trim() : produto.Produto.Codigo,
                                        STATUS = StatusTI.NaoProcesadoWMS.ToDescriptionString()
                                    });

                                    // Unit package row built from the product. Its code is the
                                    // Referencia, and its quantity falls back from the stock
                                    // record's minimum sale quantity to the product's and then to
                                    // 1. EMBA_QTDE_UC is the reciprocal of FatorConversaoUnidade3,
                                    // so a factor of 4 gives 0.25 and a factor of 0 or less gives
                                    // 0.
                                    var registroUc = new
                                    {
                                        EMBA_COD_DEPOSITO = produto.CodigoDepositoParceiro,
                                        EMBA_COD_DEPOSITANTE = produto.CodigoDepositanteParceiro,
                                        EMBA_COD_PRODUTO = isParametroReferencia ? produto.Produto.Referencia.Trim() : produto.Produto.Codigo,
                                        EMBA_COD_EMBALAGEM = produto.Produto.Referencia,
                                        EMBA_QTDE_EMBALAGEM = produto.QuantidadeMinimaVenda > 0 ? produto.QuantidadeMinimaVenda : produto.Produto.QuantidadeMinimaVenda > 0 ? produto.Produto.QuantidadeMinimaVenda : 1,
                                        EMBA_COD_UC = 0,
                                        EMBA_QTDE_UC = produto.Produto.FatorConversaoUnidade3 > 0 ? Math.Pow(produto.Produto.FatorConversaoUnidade3, -1) : 0,
                                        EMBA_COD_UA = 0,
                                        EMBA_EMPILHAMENTO_MAX = 1,
                                        EMBA_ALTURA = 1,
                                        EMBA_LARGURA = 1,
                                        EMBA_COMPRIMENTO = 1,
                                        EMBA_CUBAGEM = 1,
                                        EMBA_TIPO = 1,
                                        STATUS = StatusTI.NaoProcesadoWMS.ToDescriptionString(),
                                        EMBA_COD_UC_ERP = produto.Produto.OidUnidade3.ToString(),
                                        EMBA_COD_UA_ERP = produto.Produto.OidUnidade2.ToString(),
                                        EMBA_COD_DEPOSITO_ERP = string.Empty,
                                        EMBA_COD_DEPOSITANTE_ERP = produto.Oid.ToString() // Envia o código da filial de estoque para que o WMS possa responder qual foi o erro
                                    };

                                    // Inserted before the barcode packages. If it fails, none of
                                    // the barcode rows are written, and the error is reported
                                    // against OidUnidade2.
                                    conexao.Execute(_sqlInsertEmbalagem, registroUc);

                                    // Importa as embalagens enviadas juntamente com o produto
                                    foreach (var embalagem in produto.Produto.Embalagens)
                                    {
                                        // Each entry in Embalagens becomes its own row with its
                                        // trimmed barcode as package code. Unit fields are fixed
                                        // at 1 and ERP unit codes are empty.
                                        var registroEmbalagem = new
                                        {
                                            EMBA_COD_DEPOSITO = produto.CodigoDepositoParceiro,
                                            EMBA_COD_DEPOSITANTE = produto.CodigoDepositanteParceiro,
                                            EMBA_COD_PRODUTO = isParametroReferencia ? produto.Produto.Referencia.Trim() : produto.Produto.Codigo,
                                            EMBA_COD_EMBALAGEM = embalagem.CodigoDeBarras.Trim(),
                                            EMBA_QTDE_EMBALAGEM = embalagem.Quantidade,
                                            EMBA_COD_UC = 1,
                                            EMBA_QTDE_UC = 1,
                                            EMBA_COD_UA = 1,
                                            EMBA_EMPILHAMENTO_MAX = 1,
                                            EMBA_ALTURA = 1,
                                            EMBA_LARGURA = 1,
                                            EMBA_COMPRIMENTO = 1,
                                            EMBA_CUBAGEM = 1,
                                            EMBA_TIPO = 1,
                                            STATUS = StatusTI.NaoProcesadoWMS.ToDescriptionString(),
                                            EMBA_COD_UC_ERP = string.Empty,
                                            EMBA_COD_UA_ERP = string.Empty,
                                            EMBA_COD_DEPOSITO_ERP = string.Empty,
                                            EMBA_COD_DEPOSITANTE_ERP = produto.Oid.ToString() // Envia o código da filial de estoque para que o WMS possa responder qual foi o erro
                                        };

                                        // One statement per barcode. A failure here skips the
                                        // remaining barcodes of this product, while rows already
                                        // inserted for it stay in the table.
                                        conexao.Execute(_sqlInsertEmbalagem, registroEmbalagem);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // The exception is not rethrown, so the next product still runs.
                                // Before the product row is written, the report uses erroProduto
                                // true and the stock record's Oid. After that, it uses erroProduto
                                // false and OidUnidade2, which files it under the package entity.
                                if (!gravouProduto)
                                    EnviarErroControleIntegracao(isParametroReferencia ? produto.Produto.Referencia.Trim() : produto.Produto.Codigo, produto.Oid.ToString(), ex.Message, true);
                                else
                                    EnviarErroControleIntegracao(isParametroReferencia ? produto.Produto.Referencia.Trim() : produto.Produto.Codigo, produto.Produto.OidUnidade2.ToString(), ex.Message, false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Consultar dados com erros na tabela de integração.
        /// Chama uma function de enviar erro no controle de integração.
        /// </summary>
        public static void ConsultarDadosComErrosTabelaIntegracao()
        {
            // The whole method is wrapped in one try. A failure on any row stops the rest of this
            // pass, but it never reaches Execute, so the fetch and import still run.
            try
            {
                using (var conexao = new SqlConnection(Main.ConnectionString))
                {
                    // Rows come back as dynamic objects, so the column names selected in
                    // sqlSelectProduto are read by name below. Buffering them with ToList closes
                    // the reader before the updates run on the same connection.
                    var produtosComErros = conexao.Query(sqlSelectProduto, new { STATUS = StatusTI.ProcessadoComErroWMS.ToDescriptionString() }, buffered: true).ToList();

                    foreach (var produto in produtosComErros)
                    {
                        // Envio erro para o controle de integração
                        EnviarErroControleIntegracao(produto.PROD_CODIGO, produto.PROD_COD_DEPOSITANTE_ERP, !string.IsNullOrEmpty(produto.DESC_ERRO) ? produto.DESC_ERRO : "", true);

                        // Marca o registro da tabela temporária de integração como erro já enviado
                        conexao.Execute(sqlUpdateProduto, new
                        {
                            PROD_COD_DEPOSITANTE = produto.PROD_COD_DEPOSITANTE,
                            PROD_COD_DEPOSITO = produto.PROD_COD_DEPOSITO,
                            PROD_CODIGO = produto.PROD_CODIGO,
                            STATUS_ERRO_MU = StatusTI.ProcessadoComErroMU.ToDescriptionString(),
                            STATUS = StatusTI.ProcessadoComErroWMS.ToDescriptionString()
                        });
                    }

                    // Não envia mais as embalagens para o WMS, caso esse bloqueio esteja presente.
                    if (!parametroBloquearEnvioEmbalagem)
                    {
                        // While the blocking flag is set, package errors are not read and stay in
                        // ProcessadoComErroWMS until a later pass with the flag cleared. The flag
                        // used is the value Execute last set.
                        var embalagensComErros = conexao.Query(sqlSelectEmbalagem, new { STATUS = StatusTI.ProcessadoComErroWMS.ToDescriptionString() }, buffered: true).ToList();

                        // Each row is reported first and then marked. If the update fails, the row
                        // stays in ProcessadoComErroWMS and is reported again on the next pass.
                        foreach (var embalagem in embalagensComErros)
                        {
                            // Envio erro para o controle de integração
                            EnviarErroControleIntegracao(embalagem.EMBA_COD_PRODUTO, embalagem.EMBA_COD_UC_ERP, !string.IsNullOrEmpty(embalagem.DESC_ERRO) ? embalagem.DESC_ERRO : "", false);

                            // Marca o registro da tabela temporária de integração como erro já enviado
                            conexao.Execute(sqlUpdateEmbalagem, new
                            {
                                EMBA_COD_DEPOSITANTE = embalagem.EMBA_COD_DEPOSITANTE,
                                EMBA_COD_DEPOSITO = embalagem.EMBA_COD_DEPOSITO,
                                EMBA_COD_PRODUTO = embalagem.EMBA_COD_PRODUTO,
                                STATUS_ERRO_MU = StatusTI.ProcessadoComErroMU.ToDescriptionString(),
                                STATUS = StatusTI.ProcessadoComErroWMS.ToDescriptionString()
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged, never rethrown.
                Log.Error($"Produto/Embalagem - Erro ao coletar erros [ER] das TIs e enviar para controle integração. {ex.Message}");
                Log.Information(ex.Data.ToString());
                Log.Information(ex.ToString());
                Log.Information(ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Enviar erro para controle de integração.
        /// Chama uma PROC para que grave as alterações de forma atômica no controle de integração.
        /// </summary>
        /// <param name="chavePrimaria">Valor da chave primária - Entidade principal</param>
        /// <param name="chavePrimariaRelacionada">Valor da chave primária - Entidade relacionada</param>
        /// <param name="descricaoErro">Conteúdo da mensagem de erro</param>
        private static void EnviarErroControleIntegracao(string chavePrimaria, string chavePrimariaRelacionada, string descricaoErro, bool erroProduto)
        {
            // Failures while reporting are swallowed, so the import loop and the error pass both
            // continue after a failed Save.
            try
            {
                Log.Error($"Erro ao gravar produto/embalagem na TI - Chave: {chavePrimaria} - {chavePrimariaRelacionada} - Erro: {descricaoErro} ");

                // erroProduto picks the entity code: UnidadeMedida for product errors and
                // Embalagem for package errors. The situation is always ProcessadoComErro.
                ControleIntegracaoWriter.Save(
                        (int)Funcionalidades.IntegracaoProduto,
                        chavePrimaria,
                        chavePrimariaRelacionada,
                        erroProduto ? (int)IntegracaoCodigoEntidade.UnidadeMedida : (int)IntegracaoCodigoEntidade.Embalagem,
                        (int)SituacaoIntegracaoSistema.ProcessadoComErro,
                        0,
                        descricaoErro,
                        "",
                        "");
            }
            catch (Exception ex)
            {
                Log.Error($"Erro ao reportar erro de processo/banco de produto/embalagem: {chavePrimaria} - {chavePrimariaRelacionada} - Erro: {ex.Message}");
                Log.Information(ex.Data.ToString());
                Log.Information(ex.ToString());
                Log.Information(ex.StackTrace.ToString());
            }
        }
    }
}
