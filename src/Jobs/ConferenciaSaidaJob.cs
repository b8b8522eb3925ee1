/*
 * Fetches loads from an HTTP endpoint, turns each distinct order in a load into an outbound
 * document with its own series number, and writes header and item rows into TB_WMSINTERF_DOC_SAIDA
 * and TB_WMSINTERF_DOC_SAIDA_ITENS. Execute drives each pass. It refreshes two static settings,
 * the BOX version flag and the endpoint name, and then moves WMS result statuses into the control
 * log and into MU statuses. Only after that does it fetch and import the loads. Headers that the
 * status step flags with the MU error status are deleted and reinserted by the import. Every
 * static field is shared by all instances, so those settings are only current after Execute has
 * run.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Dynamic;
using System.Linq;
using Dapper;
using GalraRo.MonitorIntegracaoWMS.Enums;
using GalraRo.MonitorIntegracaoWMS.Helpers;
using GalraRo.MonitorIntegracaoWMS.Models;
using Newtonsoft.Json;
using Serilog;

namespace GalraRo.MonitorIntegracaoWMS.Jobs
{

    /// <summary>
    /// All work is done in static members, and an instance only routes the IJob calls to them. Two
    /// instances therefore share the same flag, endpoint name and version setting.
    /// </summary>
    public class ConferenciaSaidaJob : IJob<DocumentoSaidaViewModel>
    {
        /// <summary>
        /// Set for the duration of Execute and reset in its finally. The lock in Execute is held
        /// for the whole pass, and C# locks are reentrant, so this flag only stops a nested call on
        /// the same thread. A second thread waits on the lock and then runs its own pass.
        /// </summary>
        static bool Processando = false;
        /// <summary>
        /// Written by Execute and read by ObterCargasAguardandoConferencia when it builds the URL.
        /// Until Execute has run once it is empty, so calling ObterDadosApi on its own requests a
        /// path with no endpoint name.
        /// </summary>
        static volatile string parametroEndPointObterPedidoAguardConferencia = "";
        /// <summary>
        /// True when the WMS version parameter, upper-cased and trimmed, equals "BOX". Set by
        /// Execute and read by ObterDadosApi for zero padding. ImportarDadosTabelaIntegracao reads
        /// it for the header value, the sales channel and the null columns.
        /// ObterCargasAguardandoConferencia reads it to decide on the date filter.
        /// </summary>
        static volatile bool versaoBoxInovatec = false;

        /// <summary>
        /// The explicit interface members only forward to the static methods below. Calling them
        /// through the interface uses whatever settings the last Execute left in the static fields.
        /// </summary>
        void IJob<DocumentoSaidaViewModel>.Execute()
        {
            Execute();
        }

        List<DocumentoSaidaViewModel> IJob<DocumentoSaidaViewModel>.ObterDadosApi()
        {
            return ObterDadosApi();
        }

        void IJob<DocumentoSaidaViewModel>.ImportarDadosTabelaIntegracao(IEnumerable<DocumentoSaidaViewModel> dados)
        {
            ImportarDadosTabelaIntegracao(dados);
        }

        void IJob<DocumentoSaidaViewModel>.ConsultarDadosComErrosTabelaIntegracao()
        {
            ConsultarDadosComErrosTabelaIntegracao();
        }

        public static void Execute()
        {
            // The lock is held for the whole pass, including the HTTP call and every database
            // write. Concurrent callers are therefore serialized rather than skipped.
            lock (Main.SyncConferenciaSaida)
                if (!Processando)
                    try
                    {
                        Processando = true;

                        // Read again on every pass. The comparison ignores case and surrounding
                        // spaces, so " box " also turns the flag on.
                        versaoBoxInovatec = Main.ParametroIntegracaoObterCache((int)TipoIntegracaoSistema.Wms, "VERSAO_WMS_INOVATECH").ToUpper().Trim() == "BOX";

                        parametroEndPointObterPedidoAguardConferencia = Main.ParametroIntegracaoObterCache((int)TipoIntegracaoSistema.Wms, "INTEGRACAO_NF_SAIDA_NOME_ENDPOINT_PARA_OBTER_PEDIDOS_AG_CONFERENCIA").Trim();
                        if (parametroEndPointObterPedidoAguardConferencia != string.Empty)
                            Serilog.Log.Information($"[Integração documento de saída] Nome do EndPoint para obter os pedidos aguardando conferência: [{parametroEndPointObterPedidoAguardConferencia}]");
                        if (parametroEndPointObterPedidoAguardConferencia == string.Empty)
                            parametroEndPointObterPedidoAguardConferencia = "CargasAguardandoConferencia";
                        // Only the text after the last slash is kept, because
                        // ObterCargasAguardandoConferencia already prefixes OrcamentoIntegracao/
                        // to it. For example, "api/OrcamentoIntegracao/Pedidos" becomes "Pedidos",
                        // and a value without a slash is left unchanged.
                        var posic = parametroEndPointObterPedidoAguardConferencia.LastIndexOf("/");
                        if (posic > -1)
                        {
                            parametroEndPointObterPedidoAguardConferencia = parametroEndPointObterPedidoAguardConferencia.Substring(posic + 1);
                            Serilog.Log.Information("Ajustado para [" + parametroEndPointObterPedidoAguardConferencia + "]");
                        }

                        // Statuses returned by the WMS are handled before new loads are imported.
                        // That step gives WMS error headers the MU error status. The import then
                        // detects that status and deletes and rewrites those documents when the
                        // same load comes back.
                        ConsultarDadosComErrosTabelaIntegracao();
                        ImportarDadosTabelaIntegracao(ObterDadosApi());
                        return;
                    }
                    catch { throw; }
                    finally {
                        // Reset even when a step throws, so the next pass is not blocked. The
                        // exception itself still reaches the caller.
                        Processando = false;
                    }
        }

        /// <summary>
        /// Builds one DocumentoSaidaViewModel per distinct order in each load. It only reads the
        /// integration table, to find series numbers. An error in one load is logged and recorded
        /// in the control log against the load number, and the remaining loads are still processed.
        /// </summary>
        public static List<DocumentoSaidaViewModel> ObterDadosApi()
        {
            var documentosSaidaAguardandoConferencia = new List<DocumentoSaidaViewModel>();

            var listaCargas = ObterCargasAguardandoConferencia();

            #region Converter documentos para modelo DocumentoSaidaViewModel

            Serilog.Log.Information("Conferencia Saida -listaCargas= " + JsonConvert.SerializeObject(listaCargas));

            var i = 1;
            foreach (var carga in listaCargas)
            {
                Serilog.Log.Information($"Conferencia Saida - {i} - carga= {JsonConvert.SerializeObject(carga)}");

                // The try covers a single load. A failure in any of its orders abandons the rest
                // of that load, but orders already added to the result list stay there and are
                // still imported.
                try
                {
                    //Obter lista de pedidos unicos encontrados dentro dos itens da carga
                    var listaPedidosDaCarga = carga.Itens.Select(p => p.Pedido).GroupBy(n => n.Numero).Select(f => f.First());

                    Serilog.Log.Information($"Conferencia Saida - {i} - listaPedidosDaCarga= {JsonConvert.SerializeObject(listaPedidosDaCarga)}");

                    // Orders are deduplicated by Numero, keeping the first Pedido object seen.
                    // When several items carry the same order number, the client, value and
                    // address data come from the first of those items.
                    foreach (var pedido in listaPedidosDaCarga)
                    {

                        // The order number becomes the document number. In BOX mode it is
                        // left-padded to ten digits, so order 12345 becomes "0000012345". The
                        // padded value is then used for the series lookups and for matching
                        // documents already built in this run.
                        var codigoDocumento = pedido.Numero.ToString().Trim();

                        if (versaoBoxInovatec)
                            codigoDocumento = codigoDocumento.Trim().PadLeft(10, '0');

                        // This is the highest series already used by this document number in any
                        // load, stored or given to an earlier load of this run. It is the starting
                        // point for the accumulator.
                        var numeroRemessaAcumulada = Math.Max(ObterNumeroRemessaAtual(codigoDocumento), documentosSaidaAguardandoConferencia.Where(d => d.NumeroDocumento == codigoDocumento).Select(d => int.Parse(d.SerieDocumento)).DefaultIfEmpty().Max());

                        // The delivery type comes from the first item of this order, and the other
                        // items of the order are not consulted. A null result falls to the "?"
                        // branch of ObterTipoSaidaPedido when the operation type starts with '2'.
                        var tipoEntrega = carga.Itens.Where(p => p.NumeroPedido == pedido.Numero).Select(e => e.TipoEntrega).FirstOrDefault();

                        // ObterNumeroRemessa reuses the series this load already has for the
                        // document, or else takes the accumulator plus one. Example: the document
                        // is stored with series 2 for load 100 and has no row for load 200. The
                        // accumulator starts at 2, so load 200 gets series 3, while load 100 gets
                        // 2 again. With no earlier series anywhere, the start is 0 and the first
                        // series is 1. If the query throws, the series is 0.
                        var serieDocumento = ObterNumeroRemessa(codigoDocumento, carga.NumeroCarga, ref numeroRemessaAcumulada).ToString().Trim();
                        
                        // In BOX mode the series is padded to three digits, so "3" becomes "003".
                        // The int.Parse in the accumulator step still reads it back as 3 for later
                        // orders with the same document number.
                        if (versaoBoxInovatec)
                            serieDocumento = serieDocumento.Trim().PadLeft(3, '0');

                        //Incluir um novo pedido para ser importado na tabela de integracao
                        var novoPedido = new DocumentoSaidaViewModel();
                        // The branch is taken from the first item of the whole load, not of this
                        // order, so every document of a load gets the same deposit and depositor
                        // codes. Itens cannot be empty here, because the order was taken from it.
                        var oidFilial = carga.Itens.FirstOrDefault().FilialRetirada.Oid;
                        novoPedido.CodigoDeposito = ObterCodigoDepositoParceiro(oidFilial);
                        novoPedido.CodigoDepositante = ObterCodigoDepositanteParceiro(oidFilial);
                        novoPedido.NumeroDocumento = codigoDocumento;
                        // The load number is the key under which this document is recorded in the
                        // control log. Through ReferenciaDocumento it is also the reference used
                        // to find, match and delete the header and item rows.
                        novoPedido.ChavePrimariaControleIntegracao = carga.NumeroCarga;
                        novoPedido.SerieDocumento = serieDocumento;
                        novoPedido.TipoDocumento = "P"; // Pedido
                        // The exit-type rules live in ObterTipoSaidaPedido. It throws on an empty
                        // or null TipoOperacao, which sends the whole load to the catch below.
                        novoPedido.TipoSaida = ObterTipoSaidaPedido(pedido.TipoOperacao, tipoEntrega, carga.NumeroCarga);
                        novoPedido.ReferenciaDocumento = carga.NumeroCarga;// numero carga
                        novoPedido.DataEmissao = pedido.DataCriacao;
                        // The weight is summed over the items of this order. For example, items of
                        // 2 kg × 3 and 5 kg × 1 give 11.
                        novoPedido.Peso = carga.Itens.Where(p => p.NumeroPedido == pedido.Numero).Sum(p => p.Peso * p.Quantidade);
                        // ValorTotal is the order value from the API. In BOX mode
                        // ImportarDadosTabelaIntegracao ignores it and writes the sum of item
                        // prices to the header instead.
                        novoPedido.ValorTotal = pedido.Valor;
                        novoPedido.CpfCnpjCliente = pedido.CpfCnpj;
                        novoPedido.NomeCliente = pedido.Nome;
                        // A missing delivery address gives empty strings rather than nulls.
                        // ImportarDadosTabelaIntegracao relies on this when it reads the Length of
                        // the district and city.
                        novoPedido.RuaCliente = pedido.EnderecoEntrega?.Rua ?? string.Empty;
                        novoPedido.NumeroCliente = pedido.EnderecoEntrega?.Numero ?? string.Empty;
                        novoPedido.CepCliente = pedido.EnderecoEntrega?.Cep ?? string.Empty;
                        novoPedido.BairroCliente = pedido.EnderecoEntrega?.Bairro ?? string.Empty;
                        novoPedido.MunicipioCliente = pedido.EnderecoEntrega?.NomeCidade ?? string.Empty;
                        novoPedido.ComplementoCliente = pedido.EnderecoEntrega?.Complemento ?? string.Empty;
                        novoPedido.InscricaoEstadualCliente = pedido.InscricaoEstadual;
                        // This field is not given a null default. Its length is checked only when
                        // it has a value, so a missing phone is stored as NULL.
                        novoPedido.TelefoneCliente = pedido.Telefone;
                        novoPedido.ContatoCliente = pedido.Contato;
                        novoPedido.InscricaoSuframaCliente = pedido.InscricaoSuframa;
                        // Carrier data comes from the first item of this order. A missing item or
                        // carrier yields empty strings.
                        novoPedido.CnpjTransportadora = carga.Itens.Where(p => p.NumeroPedido == pedido.Numero).FirstOrDefault()?.Transportadora?.CpfCnpj ?? string.Empty;
                        novoPedido.NomeTransportadora = carga.Itens.Where(p => p.NumeroPedido == pedido.Numero).FirstOrDefault()?.Transportadora?.Nome ?? string.Empty;
                        // New documents start as NP. ConsultarDadosComErrosTabelaIntegracao later
                        // reads the WMS result statuses from these rows.
                        novoPedido.Status = "NP"; // Nao Processado;
                        novoPedido.DescricaoErro = string.Empty;
                        novoPedido.ModeloNotaFiscal = "0055"; // Modelo documento fiscal
                        // Only this order's items are attached. ImportarDadosTabelaIntegracao
                        // writes one item row per lot, or a single row for an item that has no
                        // lots.
                        novoPedido.Itens = carga.Itens.Where(p => p.NumeroPedido == pedido.Numero).ToList();

                        Serilog.Log.Information($"Conferencia Saida - {i} - novoPedido= {JsonConvert.SerializeObject(novoPedido)}");

                        //Adicionar novo pedido na lista para ser importada para tabela de integracao
                        documentosSaidaAguardandoConferencia.Add(novoPedido);
                    }
                }
                catch (Exception ex)
                {
                    // The error is recorded in the control log against the load number with the
                    // initial-integration type. It is therefore tied to the whole load rather than
                    // to the order that failed.
                    Serilog.Log.Error("Ocorreu erro na obtenção dos dados da carga para conferência de saída : " + carga.NumeroCarga.ToString() + " - Erro: " + ex.Message);
                    Serilog.Log.Information(ex.Data.ToString());
                    Serilog.Log.Information(ex.ToString());
                    Serilog.Log.Information(ex.StackTrace.ToString());

                    ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, carga.NumeroCarga.ToString().Trim(), string.Empty, (int)TipoIntegracaoEnum.IntegracaoInicial, (int)SituacaoIntegracaoSistema.ProcessadoComErro, 0, ex.Message.Trim(), "", "");
                }



            }
            #endregion

            Serilog.Log.Information("Conferencia Saida - documentosSaidaAguardandoConferencia= " + JsonConvert.SerializeObject(documentosSaidaAguardandoConferencia));

            return documentosSaidaAguardandoConferencia;
        }


        /// <summary>
        /// Maps the first character of the operation type, and for '2' also the delivery type, to a
        /// one-letter exit type. For example, "2102" gives "F" with "Futura" and "E" with
        /// "Expedicao", "3202" gives "D", "9999" gives "O", and "5102" gives "?". The delivery text
        /// is compared case-sensitively. An empty operation string throws IndexOutOfRangeException
        /// and a null one throws NullReferenceException, and both are rethrown.
        /// </summary>
        public static string ObterTipoSaidaPedido(string tipoOperacao, string tipoEntrega, int numeroCarga)
        {
            string tipoSaida = string.Empty;

            try
            {
                switch (tipoOperacao[0])
                {
                    case '2':
                        switch (tipoEntrega)
                        {
                            case "Futura":
                                tipoSaida = "F"; //Separação Futura
                                break;

                            case "Expedicao":
                                tipoSaida = "E"; //Antecipada
                                break;

                            default:
                                tipoSaida = "?"; //Não imputado será rejeitado na P0047
                                break;
                        }
                        break;

                    case '3':
                        tipoSaida = "D"; //Devolução
                        break;

                    case '8':
                    case '9':
                        tipoSaida = "O"; //Outras Sáidas
                        break;

                    default:
                        tipoSaida = "?"; //Não imputado será rejeitado na P0047
                        break;
                }
            }
            catch (Exception)
            {
                throw;
            }

            return tipoSaida;

        }

        /// <summary>
        /// Writes each document as a header row plus item rows, inside one transaction per
        /// document, on a single connection opened for the whole batch. The existence, error and
        /// delete helpers use their own connections outside that transaction. A document that
        /// commits is recorded as sent under its load number. One that fails is recorded with the
        /// error message and rolled back, and the loop goes on to the next document.
        /// </summary>
        public static void ImportarDadosTabelaIntegracao(IEnumerable<DocumentoSaidaViewModel> dados)
        {
            Serilog.Log.Information("Conferencia Saida ImportarDadosTabelaIntegracao ");

            // When the general parameter is "R" in any case, DPIS_COD_PRODUTO receives the trimmed
            // product reference instead of the product code.
            var usarReferenciaProduto = Main.Parametrizacao.ObterValorParametroGeral("WMS_CHAVE_MOVIMENTACAO").ToUpper() == "R";

            using (var connection = new SqlConnection(Main.ConnectionString))
            {
                connection.Open();

                foreach (var dado in dados)
                {
                    //Obtém o código do erp para realizar gravação na coluna codigo equivalente da tabela de integração. Envia o codigo equivalente a cada item da tabela de integração
                    int codigoEquivalenteEntidadeTipoDocumento = dado.TipoDocumento.Trim().Equals(nameof(Enums.TipoSaidaEnum.P)) ? (int)Enums.EntidadeEnum.DocumentoSaida : (int)Enums.EntidadeEnum.DocumentoSaidaItens;
                    // This lookup and the one above run before the try. An exception from either
                    // is not handled per document and ends the whole import.
                    int codigoEquivalente = Main.Integracao.GetCodigoMu((int)Enums.EntidadeEnum.Deposito, codigoEquivalenteEntidadeTipoDocumento, dado.CodigoDepositante);

                    using (var transacao = connection.BeginTransaction())
                    {
                        try
                        {
                            // Both checks run on their own connections and return false if their
                            // query throws. A false existence check leads to an INSERT.
                            var documentoJaExiste = ConsultarDocumentoSaida(dado.NumeroDocumento, dado.SerieDocumento, dado.ReferenciaDocumento);
                            var possuiErroCapa = ConsultarErroCapaDocumentoSaida(dado.NumeroDocumento, dado.SerieDocumento, dado.ReferenciaDocumento);

                            string modDoc = null;
                            var valorTotalDoc = dado.ValorTotal;

                            // In BOX mode the header value is the sum of the items' unit prices,
                            // not quantity times price. For example, prices 10 and 15 give 25
                            // whatever the quantities. The sales-channel column also gets "S".
                            // Outside BOX mode that column is NULL and the order value is kept.
                            if (versaoBoxInovatec)
                            {
                                modDoc = "S";
                                valorTotalDoc = dado.Itens.Sum(x => x.Preco);
                            }

                            // A header already marked with the MU error status is removed together
                            // with its items and then inserted again, because the choice below
                            // takes the INSERT whenever possuiErroCapa is true. The delete commits
                            // on its own connection, so a later rollback does not bring the
                            // removed rows back.
                            if (possuiErroCapa)
                                ExcluirDocumentoSaidaItensELotes(dado.NumeroDocumento, dado.SerieDocumento, dado.ReferenciaDocumento);

                            // UPDATE is chosen only when the header exists and is not in error.
                            // Its WHERE matches the document number and load reference but not the
                            // series, so the series column is overwritten with the new value. The
                            // INSERT sets the client code and carrier code to 0 and several
                            // optional columns to NULL.
                            var sqlICapa = documentoJaExiste && !possuiErroCapa ?
                            @"UPDATE TB_WMSINTERF_DOC_SAIDA SET
	                DPCS_COD_DEPOSITO = @DPCS_COD_DEPOSITO, DPCS_COD_DEPOSITANTE = @DPCS_COD_DEPOSITANTE, DPCS_SERIE_DOCUMENTO = @DPCS_SERIE_DOCUMENTO, 
	                DPCS_TIPO_DOCUMENTO = @DPCS_TIPO_DOCUMENTO, DPCS_REFERENCIA = @DPCS_REFERENCIA, DPCS_DATA_EMISSAO = @DPCS_DATA_EMISSAO, 
                    DPCS_PESO = @DPCS_PESO, DPCS_VALOR = @DPCS_VALOR, DPCS_CNPJ_CLIENTE = LEFT(@DPCS_CNPJ_CLIENTE,18), DPCS_DESCRICAO_CLIENTE = LEFT(@DPCS_DESCRICAO_CLIENTE,100),
                    DPCS_ENDERECO_CLIENTE = LEFT(@DPCS_ENDERECO_CLIENTE,40), DPCS_CEP_CLIENTE = LEFT(@DPCS_CEP_CLIENTE,8), DPCS_BAIRRO_CLIENTE = @DPCS_BAIRRO_CLIENTE,
                    DPCS_MUNICIPIO_CLIENTE = @DPCS_MUNICIPIO_CLIENTE, DPCS_NUMERO_CLIENTE = LEFT(@DPCS_NUMERO_CLIENTE,10), 
	                DPCS_COMPLEMENTO_CLIENTE = LEFT(@DPCS_COMPLEMENTO_CLIENTE,50), DPCS_IE_CLIENTE = @DPCS_IE_CLIENTE, DPCS_FONE_CLIENTE = @DPCS_FONE_CLIENTE, 
                    DPCS_CONTATO_CLIENTE = @DPCS_CONTATO_CLIENTE, DPCS_IS_CLIENTE = @DPCS_IS_CLIENTE, DPCS_CNPJ_TRANSPORTADOR = @DPCS_CNPJ_TRANSPORTADOR,  
                    DPCS_DESC_TRANSPORTADOR = @DPCS_DESC_TRANSPORTADOR, STATUS = @STATUS, DESC_ERRO = @DESC_ERRO, DPCS_MOD_DOC = @DPCS_MOD_DOC,  
	                DPCS_COD_DEPOSITO_ERP = @DPCS_COD_DEPOSITO_ERP, DPCS_COD_DEPOSITANTE_ERP = @DPCS_COD_DEPOSITANTE_ERP, DPCS_CANAIS_VENDA = @DPCS_CANAIS_VENDA, DPCS_TIPO_SAIDA = @DPCS_TIPO_SAIDA,
                    DPCS_ATENDE_PARCIAL = @DPCS_ATENDE_PARCIAL
                WHERE
	                DPCS_NUM_DOCUMENTO = @DPCS_NUM_DOCUMENTO AND DPCS_REF_DOCUMENTO = @DPCS_REF_DOCUMENTO"
                : @"INSERT INTO TB_WMSINTERF_DOC_SAIDA 
	                (DPCS_COD_DEPOSITO, DPCS_COD_DEPOSITANTE, DPCS_NUM_DOCUMENTO, DPCS_SERIE_DOCUMENTO, DPCS_TIPO_DOCUMENTO, DPCS_REFERENCIA, DPCS_DATA_EMISSAO, 
	                DPCS_PESO, DPCS_VALOR, DPCS_COD_CLIENTE, DPCS_CNPJ_CLIENTE, DPCS_DESCRICAO_CLIENTE, DPCS_ENDERECO_CLIENTE, DPCS_CEP_CLIENTE, DPCS_BAIRRO_CLIENTE, 
	                DPCS_MUNICIPIO_CLIENTE, DPCS_NUMERO_CLIENTE, DPCS_COMPLEMENTO_CLIENTE, 
                    DPCS_IE_CLIENTE, DPCS_FONE_CLIENTE, DPCS_CONTATO_CLIENTE, DPCS_IS_CLIENTE, 
	                DPCS_COD_TRANSPORTADOR, DPCS_CNPJ_TRANSPORTADOR, DPCS_DESC_TRANSPORTADOR, STATUS, 
                    DESC_ERRO, DPCS_MOD_DOC, DPCS_ATENDE_PARCIAL, DPCS_TIPO_ENVIO, 
	                DPCS_COD_DEPOSITO_ERP, DPCS_COD_DEPOSITANTE_ERP, DPCS_CANAIS_VENDA, DPCS_TIPO_SAIDA, DPCS_PREV_ENTREGA, DPCS_REF_DOCUMENTO, 
                    DPCS_AGRUPADOR, DPCS_DIAS_ENTREGA)
                VALUES
	                (@DPCS_COD_DEPOSITO, @DPCS_COD_DEPOSITANTE, @DPCS_NUM_DOCUMENTO, @DPCS_SERIE_DOCUMENTO, @DPCS_TIPO_DOCUMENTO, @DPCS_REFERENCIA, @DPCS_DATA_EMISSAO,
	                @DPCS_PESO, @DPCS_VALOR, 0, LEFT(@DPCS_CNPJ_CLIENTE,18), LEFT(@DPCS_DESCRICAO_CLIENTE,100), LEFT(@DPCS_ENDERECO_CLIENTE,40), LEFT(@DPCS_CEP_CLIENTE,8), LEFT(@DPCS_BAIRRO_CLIENTE,15), 
                    LEFT(@DPCS_MUNICIPIO_CLIENTE,20), LEFT(@DPCS_NUMERO_CLIENTE,10), LEFT(@DPCS_COMPLEMENTO_CLIENTE,50), 
                    @DPCS_IE_CLIENTE, @DPCS_FONE_CLIENTE, @DPCS_CONTATO_CLIENTE, @DPCS_IS_CLIENTE, 
                    0, @DPCS_CNPJ_TRANSPORTADOR, @DPCS_DESC_TRANSPORTADOR, @STATUS, 
                    @DESC_ERRO, @DPCS_MOD_DOC, @DPCS_ATENDE_PARCIAL, null, 
                    @DPCS_COD_DEPOSITO_ERP, @DPCS_COD_DEPOSITANTE_ERP, @DPCS_CANAIS_VENDA, @DPCS_TIPO_SAIDA, null, @DPCS_REF_DOCUMENTO, 
                    null, null)";

                            // Both the insert and the UPDATE truncate the text columns with LEFT.
                            // District and city are cut here as well.
                            var novoRegistroCapaDocumento = new
                            {
                                DPCS_COD_DEPOSITO = dado.CodigoDeposito,
                                DPCS_COD_DEPOSITANTE = dado.CodigoDepositante,
                                DPCS_NUM_DOCUMENTO = dado.NumeroDocumento,
                                DPCS_SERIE_DOCUMENTO = dado.SerieDocumento,
                                DPCS_TIPO_DOCUMENTO = dado.TipoDocumento,
                                DPCS_REFERENCIA = dado.ReferenciaDocumento,
                                DPCS_DATA_EMISSAO = dado.DataEmissao.ToString("dd/MM/yyyy"),
                                DPCS_PESO = dado.Peso,
                                DPCS_VALOR = valorTotalDoc,
                                DPCS_COD_CLIENTE = 0,
                                DPCS_CNPJ_CLIENTE = dado.CpfCnpjCliente,
                                DPCS_DESCRICAO_CLIENTE = dado.NomeCliente,
                                DPCS_ENDERECO_CLIENTE = dado.RuaCliente,
                                DPCS_CEP_CLIENTE = dado.CepCliente,
                                DPCS_BAIRRO_CLIENTE = dado.BairroCliente.Length > 15 ? dado.BairroCliente.Substring(0, 15) : dado.BairroCliente,
                                DPCS_MUNICIPIO_CLIENTE = dado.MunicipioCliente.Length > 20 ? dado.MunicipioCliente.Substring(0, 20) : dado.MunicipioCliente,
                                DPCS_NUMERO_CLIENTE = dado.NumeroCliente,
                                DPCS_COMPLEMENTO_CLIENTE = dado.ComplementoCliente,
                                DPCS_IE_CLIENTE = dado.InscricaoEstadualCliente,
                                DPCS_FONE_CLIENTE = dado.TelefoneCliente?.Trim().Length > 15 ? dado.TelefoneCliente.Substring(0, 15) : dado.TelefoneCliente,
                                DPCS_CONTATO_CLIENTE = dado.ContatoCliente,
                                DPCS_IS_CLIENTE = dado.InscricaoSuframaCliente,
                                DPCS_COD_TRANSPORTADOR = 0,
                                DPCS_CNPJ_TRANSPORTADOR = dado.CnpjTransportadora,
                                DPCS_DESC_TRANSPORTADOR = dado.NomeTransportadora,
                                STATUS = dado.Status,
                                DESC_ERRO = dado.DescricaoErro,
                                DPCS_MOD_DOC = dado.ModeloNotaFiscal,
                                DPCS_CANAIS_VENDA = modDoc,
                                DPCS_ATENDE_PARCIAL = versaoBoxInovatec ? null : string.Empty,
                                DPCS_COD_DEPOSITO_ERP = codigoEquivalente,
                                DPCS_COD_DEPOSITANTE_ERP = "",
                                DPCS_TIPO_SAIDA = dado.TipoSaida,
                                DPCS_REF_DOCUMENTO = dado.ReferenciaDocumento
                            };

                            // The emission date is sent as text in day/month/year order, and in
                            // .NET the '/' in that format is the current culture's date separator.
                            // DPCS_ATENDE_PARCIAL is NULL in BOX mode and an empty string
                            // otherwise.
                            Serilog.Log.Information($"Conferencia Saida ImportarDadosTabelaIntegracao  - sqlCapa={sqlICapa}-dados={novoRegistroCapaDocumento}");

                            // The header is written before the items. Items are matched by
                            // document, series and reference, so a header failure aborts the document
                            // before any item is written.
                            connection.Execute(sqlICapa, novoRegistroCapaDocumento, transacao);

                            // Every item row of the document goes through the same transaction. A
                            // failure on any item or lot rolls back the header and all earlier
                            // items of that document.
                            foreach (var item in dado.Itens)
                            {
                                // An item with lots produces one row per lot, each keyed by its
                                // lot code. An item without lots produces a single row with a NULL
                                // lot. Example: an item of 5 kg per unit with lots of 2 and 3
                                // units gives rows of 10 and 15 kg, while quantity 5 with no lots
                                // gives one row of 25 kg.
                                if (item.Lotes.Count > 0)
                                {
                                    //Consultar se o item já foi importado na tabela de integração.
                                    //Se sim, realizar um update
                                    //Se não, realizar um insert.
                                    foreach (var lote in item.Lotes)
                                    {
                                        // The lookup uses the item code as the reference and
                                        // includes the series, as does the UPDATE below.
                                        var itemJaExiste = ConsultarItemDocumentoSaida(dado.NumeroDocumento, dado.SerieDocumento, item.CodigoItem, lote.LoteInterno);

                                        // The UPDATE matches document, series, item code and lot,
                                        // the same keys as the lookup, so it rewrites only this
                                        // lot's row. DPIS_COD_TIPO_ESTOQUE is left out of the
                                        // UPDATE and set to NULL by the INSERT.
                                        var sqlIItem = itemJaExiste ?
                                        @"UPDATE TB_WMSINTERF_DOC_SAIDA_ITENS SET 
	               DPIS_COD_DEPOSITO = @DPIS_COD_DEPOSITO, DPIS_COD_DEPOSITANTE = @DPIS_COD_DEPOSITANTE, DPIS_NUM_DOCUMENTO = @DPIS_NUM_DOCUMENTO, 
                   DPIS_SERIE_DOCUMENTO = @DPIS_SERIE_DOCUMENTO, DPIS_REFERENCIA = @DPIS_REFERENCIA, DPIS_DATA_EMISSAO = @DPIS_DATA_EMISSAO, 
                   DPIS_PESO_ITEM = @DPIS_PESO_ITEM, DPIS_VALOR_ITEM = @DPIS_VALOR_ITEM, DPIS_ICMS_ALIQUOTA = @DPIS_ICMS_ALIQUOTA, 
                   DPIS_COD_PRODUTO = @DPIS_COD_PRODUTO, DPIS_LOTE = @DPIS_LOTE, DPIS_COD_TIPO_ESTOQUE_ERP = @DPIS_COD_TIPO_ESTOQUE_ERP,
	               DPIS_QTDE = @DPIS_QTDE, STATUS = @STATUS, DESC_ERRO = @DESC_ERRO, DPIS_MOD_DOC = @DPIS_MOD_DOC,
                   DPIS_COD_DEPOSITO_ERP = @DPIS_COD_DEPOSITO_ERP, DPIS_REF_DOCUMENTO = @DPIS_REF_DOCUMENTO
                WHERE 
                   DPIS_NUM_DOCUMENTO = @DPIS_NUM_DOCUMENTO AND DPIS_SERIE_DOCUMENTO = @DPIS_SERIE_DOCUMENTO AND DPIS_REF_DOCUMENTO = @DPIS_REF_DOCUMENTO AND DPIS_LOTE = @DPIS_LOTE"
                                        : $@"INSERT INTO TB_WMSINTERF_DOC_SAIDA_ITENS 
                    (DPIS_COD_DEPOSITO,DPIS_COD_DEPOSITANTE,DPIS_NUM_DOCUMENTO,DPIS_SERIE_DOCUMENTO,DPIS_REFERENCIA,DPIS_DATA_EMISSAO,DPIS_PESO_ITEM,
                    DPIS_VALOR_ITEM,DPIS_ICMS_ALIQUOTA,DPIS_COD_PRODUTO,DPIS_LOTE,DPIS_COD_TIPO_ESTOQUE,DPIS_COD_TIPO_ESTOQUE_ERP,DPIS_QTDE,STATUS,DESC_ERRO,
                    DPIS_MOD_DOC,DPIS_COD_DEPOSITO_ERP,DPIS_COD_DEPOSITANTE_ERP,DPIS_REF_DOCUMENTO,DPIS_AGRUPADOR)
                VALUES
                    (@DPIS_COD_DEPOSITO, @DPIS_COD_DEPOSITANTE, @DPIS_NUM_DOCUMENTO, @DPIS_SERIE_DOCUMENTO, @DPIS_REFERENCIA, @DPIS_DATA_EMISSAO, @DPIS_PESO_ITEM,
                    @DPIS_VALOR_ITEM, @DPIS_ICMS_ALIQUOTA, @DPIS_COD_PRODUTO, @DPIS_LOTE, null, @DPIS_COD_TIPO_ESTOQUE_ERP, @DPIS_QTDE, @STATUS, @DESC_ERRO,
                    @DPIS_MOD_DOC, @DPIS_COD_DEPOSITO_ERP, @DPIS_COD_DEPOSITANTE_ERP, @DPIS_REF_DOCUMENTO, null)";

                                        // DPIS_VALOR_ITEM carries the full unit price on every lot
                                        // row; only weight and quantity are split by lot. The
                                        // stock-type code is the first two characters of the
                                        // partner code. A null code, or one shorter than two
                                        // characters, throws and rolls back the whole document.
                                        var novoRegistroItensDocumento = new
                                        {
                                            DPIS_COD_DEPOSITO = dado.CodigoDeposito,
                                            DPIS_COD_DEPOSITANTE = dado.CodigoDepositante,
                                            DPIS_NUM_DOCUMENTO = dado.NumeroDocumento,
                                            DPIS_SERIE_DOCUMENTO = dado.SerieDocumento,
                                            DPIS_REFERENCIA = dado.ReferenciaDocumento,
                                            DPIS_DATA_EMISSAO = dado.DataEmissao.ToString("dd/MM/yyyy"),
                                            DPIS_PESO_ITEM = item.Peso * lote.Quantidade,
                                            DPIS_VALOR_ITEM = item.Preco,
                                            DPIS_ICMS_ALIQUOTA = 0,
                                            DPIS_COD_PRODUTO = usarReferenciaProduto ? item.ReferenciaProduto.Trim() : item.CodigoProduto,
                                            DPIS_LOTE = lote.LoteInterno, /*A cada registro lote adiciona um novo lote*/
                                            DPIS_COD_TIPO_ESTOQUE_ERP = Main.Integracao.GetCodigoParceiro((int)Enums.EntidadeEnum.Deposito, codigoEquivalenteEntidadeTipoDocumento, codigoEquivalente, (int)Enums.EntidadeEnum.TipoEstoque).Substring(0, 2),
                                            DPIS_QTDE = lote.Quantidade,
                                            STATUS = "NP",
                                            DESC_ERRO = "",
                                            DPIS_MOD_DOC = dado.ModeloNotaFiscal,
                                            DPIS_COD_DEPOSITO_ERP = versaoBoxInovatec ? null : string.Empty,
                                            DPIS_COD_DEPOSITANTE_ERP = codigoEquivalente,
                                            DPIS_REF_DOCUMENTO = item.CodigoItem
                                        };

                                        connection.Execute(sqlIItem, novoRegistroItensDocumento, transacao);
                                    }
                                }
                                else
                                {
                                    // An empty lot makes ConsultarItemDocumentoSaida test
                                    // DPIS_LOTE IS NULL. This matches the rows this branch
                                    // inserts, because its INSERT leaves the lot column out.
                                    var itemJaExiste = ConsultarItemDocumentoSaida(dado.NumeroDocumento, dado.SerieDocumento, item.CodigoItem, string.Empty);

                                    var sqlIItem = itemJaExiste ?
                                    @"UPDATE TB_WMSINTERF_DOC_SAIDA_ITENS SET 
	               DPIS_COD_DEPOSITO = @DPIS_COD_DEPOSITO, DPIS_COD_DEPOSITANTE = @DPIS_COD_DEPOSITANTE, DPIS_NUM_DOCUMENTO = @DPIS_NUM_DOCUMENTO, 
                   DPIS_SERIE_DOCUMENTO = @DPIS_SERIE_DOCUMENTO, DPIS_REFERENCIA = @DPIS_REFERENCIA, DPIS_DATA_EMISSAO = @DPIS_DATA_EMISSAO, 
                   DPIS_PESO_ITEM = @DPIS_PESO_ITEM, DPIS_VALOR_ITEM = @DPIS_VALOR_ITEM, DPIS_ICMS_ALIQUOTA = @DPIS_ICMS_ALIQUOTA, 
                   DPIS_COD_PRODUTO = @DPIS_COD_PRODUTO, DPIS_COD_TIPO_ESTOQUE_ERP = @DPIS_COD_TIPO_ESTOQUE_ERP,
	               DPIS_QTDE = @DPIS_QTDE, STATUS = @STATUS, DESC_ERRO = @DESC_ERRO, DPIS_MOD_DOC = @DPIS_MOD_DOC,
                   DPIS_COD_DEPOSITO_ERP = @DPIS_COD_DEPOSITO_ERP, DPIS_REF_DOCUMENTO = @DPIS_REF_DOCUMENTO
                WHERE 
                   DPIS_NUM_DOCUMENTO = @DPIS_NUM_DOCUMENTO AND DPIS_SERIE_DOCUMENTO = @DPIS_SERIE_DOCUMENTO AND DPIS_REF_DOCUMENTO = @DPIS_REF_DOCUMENTO AND DPIS_LOTE IS NULL" : 
                                    $@"INSERT INTO TB_WMSINTERF_DOC_SAIDA_ITENS 
                    (DPIS_COD_DEPOSITO,DPIS_COD_DEPOSITANTE,DPIS_NUM_DOCUMENTO,DPIS_SERIE_DOCUMENTO,DPIS_REFERENCIA,DPIS_DATA_EMISSAO,DPIS_PESO_ITEM,
                    DPIS_VALOR_ITEM,DPIS_ICMS_ALIQUOTA,DPIS_COD_PRODUTO,DPIS_COD_TIPO_ESTOQUE,DPIS_COD_TIPO_ESTOQUE_ERP,DPIS_QTDE,STATUS,DESC_ERRO,
                    DPIS_MOD_DOC,DPIS_COD_DEPOSITO_ERP,DPIS_COD_DEPOSITANTE_ERP,DPIS_REF_DOCUMENTO,DPIS_AGRUPADOR)
                VALUES
                    (@DPIS_COD_DEPOSITO, @DPIS_COD_DEPOSITANTE, @DPIS_NUM_DOCUMENTO, @DPIS_SERIE_DOCUMENTO, @DPIS_REFERENCIA, @DPIS_DATA_EMISSAO, @DPIS_PESO_ITEM,
                    @DPIS_VALOR_ITEM, @DPIS_ICMS_ALIQUOTA, @DPIS_COD_PRODUTO, null, @DPIS_COD_TIPO_ESTOQUE_ERP, @DPIS_QTDE, @STATUS, @DESC_ERRO,
                    @DPIS_MOD_DOC, @DPIS_COD_DEPOSITO_ERP, @DPIS_COD_DEPOSITANTE_ERP, @DPIS_REF_DOCUMENTO, null)";

                                    // Weight here uses the item quantity, so 2 units of 4 kg give
                                    // 8 kg. The stock-type code is derived as in the lot branch
                                    // and fails the same way on a short code.
                                    var novoRegistroItensDocumento = new
                                    {
                                        DPIS_COD_DEPOSITO = dado.CodigoDeposito,
                                        DPIS_COD_DEPOSITANTE = dado.CodigoDepositante,
                                        DPIS_NUM_DOCUMENTO = dado.NumeroDocumento,
                                        DPIS_SERIE_DOCUMENTO = dado.SerieDocumento,
                                        DPIS_REFERENCIA = dado.ReferenciaDocumento,
                                        DPIS_DATA_EMISSAO = dado.DataEmissao.ToString("dd/MM/yyyy"),
                                        DPIS_PESO_ITEM = item.Peso * item.Quantidade,
                                        DPIS_VALOR_ITEM = item.Preco,
                                        DPIS_ICMS_ALIQUOTA = 0,
                                        DPIS_COD_PRODUTO = usarReferenciaProduto ? item.ReferenciaProduto.Trim() : item.CodigoProduto,
                                        DPIS_COD_TIPO_ESTOQUE_ERP = Main.Integracao.GetCodigoParceiro((int)Enums.EntidadeEnum.Deposito, codigoEquivalenteEntidadeTipoDocumento, codigoEquivalente, (int)Enums.EntidadeEnum.TipoEstoque).Substring(0, 2),
                                        DPIS_QTDE = item.Quantidade,
                                        STATUS = "NP",
                                        DESC_ERRO = "",
                                        DPIS_MOD_DOC = dado.ModeloNotaFiscal,
                                        DPIS_COD_DEPOSITO_ERP = versaoBoxInovatec ? null : string.Empty,
                                        DPIS_COD_DEPOSITANTE_ERP = codigoEquivalente,
                                        DPIS_REF_DOCUMENTO = item.CodigoItem
                                    };

                                    connection.Execute(sqlIItem, novoRegistroItensDocumento, transacao);
                                }
                            }

                            transacao.Commit();

                            // The control log is written only after the commit and is keyed by the
                            // load number. All documents of one load therefore report under the
                            // same key.
                            ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, dado.ChavePrimariaControleIntegracao.ToString(), string.Empty, codigoEquivalenteEntidadeTipoDocumento, (int)SituacaoIntegracaoSistema.Enviado, 0, "", "", "");

                        }
                        catch (Exception ex)
                        {
                            // The failure is logged and saved to the control log before the
                            // rollback. The loop then continues with the next document on the same
                            // connection.
                            Serilog.Log.Error("Ocorreu erro ao gravar a nota/pedido para conferência de saída : " + dado.ChavePrimariaControleIntegracao.ToString() + " - Erro: " + ex.Message);
                            Serilog.Log.Information(ex.Data.ToString());
                            Serilog.Log.Information(ex.ToString());
                            Serilog.Log.Information(ex.StackTrace.ToString());

                            ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, dado.ChavePrimariaControleIntegracao.ToString(), string.Empty, codigoEquivalenteEntidadeTipoDocumento, (int)SituacaoIntegracaoSistema.ProcessadoComErro, 0, ex.Message.Trim(), "", "");

                            transacao.Rollback();
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Looks for a header with the given document, series and load reference, which is passed
        /// as text. It uses a fresh connection and a NOLOCK read. Any exception is logged and the
        /// method returns false.
        /// </summary>
        public static bool ConsultarDocumentoSaida(string numeroDocumento, string serieDocumento, int referenciaDocumento)
        {
            var possuiDocumento = false;
            try
            {
                using (var connection = new SqlConnection(Main.ConnectionString))
                {
                    possuiDocumento = connection.Query(@"SELECT
                                            1
                                        FROM
                                            TB_WMSINTERF_DOC_SAIDA (NOLOCK)
                                        WHERE
                                            DPCS_NUM_DOCUMENTO = @DPCS_NUM_DOCUMENTO
                                            AND DPCS_SERIE_DOCUMENTO = @DPCS_SERIE_DOCUMENTO
                                            AND DPCS_REF_DOCUMENTO = @DPCS_REF_DOCUMENTO",
                       new
                       {
                           DPCS_NUM_DOCUMENTO = numeroDocumento.Trim(),
                           DPCS_SERIE_DOCUMENTO = serieDocumento.Trim(),
                           DPCS_REF_DOCUMENTO = referenciaDocumento.ToString().Trim(),
                       }).ToList().HasItems();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Conferência de saída. Erro ao obter o número da remessa. " + ex.Message);
                Serilog.Log.Information(ex.Data.ToString());
                Serilog.Log.Information(ex.ToString());
                Serilog.Log.Information(ex.StackTrace.ToString());
            }

            return possuiDocumento;
        }

        /// <summary>
        /// Same lookup as ConsultarDocumentoSaida, limited to headers whose STATUS is the
        /// description of ProcessadoComErroMU. That is the value
        /// ConsultarDadosComErrosTabelaIntegracao writes after a WMS error. Returns false if the
        /// query throws.
        /// </summary>
        public static bool ConsultarErroCapaDocumentoSaida(string numeroDocumento, string serieDocumento, int referenciaDocumento)
        {
            var possuiErroNaCapa = false;
            try
            {
                using (var connection = new SqlConnection(Main.ConnectionString))
                {
                    possuiErroNaCapa = connection.Query(@"SELECT
                                            1
                                        FROM
                                            TB_WMSINTERF_DOC_SAIDA (NOLOCK)
                                        WHERE
                                            DPCS_NUM_DOCUMENTO = @DPCS_NUM_DOCUMENTO 
                                            AND DPCS_SERIE_DOCUMENTO  = @DPCS_SERIE_DOCUMENTO
                                            AND DPCS_REF_DOCUMENTO = @DPCS_REF_DOCUMENTO
                                            AND STATUS = @STATUS_ERRO_MU",
                       new
                       {
                           DPCS_NUM_DOCUMENTO = numeroDocumento.Trim(),
                           DPCS_SERIE_DOCUMENTO = serieDocumento.Trim(),
                           DPCS_REF_DOCUMENTO = referenciaDocumento.ToString().Trim(),
                           STATUS_ERRO_MU = Enums.StatusTI.ProcessadoComErroMU.ToDescriptionString()
                       }).ToList().Count > 0;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Conferência de saída. Erro ao consultar se o documento tem erro na capa. " + ex.Message);
                Serilog.Log.Information(ex.Data.ToString());
                Serilog.Log.Information(ex.ToString());
                Serilog.Log.Information(ex.StackTrace.ToString());
            }

            return possuiErroNaCapa;
        }

        /// <summary>
        /// Looks up an item row by document, series, item code (compared with DPIS_REF_DOCUMENTO)
        /// and lot. A null or empty lot switches the test to DPIS_LOTE IS NULL, so only rows
        /// without a lot match. Unlike the header checks, the inputs are not trimmed. Any exception
        /// returns false, which makes the caller insert.
        /// </summary>
        public static bool ConsultarItemDocumentoSaida(string numeroDocumento, string serieDocumento, int codigoItem, string loteItem)
        {
            bool existe = false;

            try
            {
                string queryStringCount = @"SELECT 
	                            1
                            FROM 
	                            TB_WMSINTERF_DOC_SAIDA_ITENS (NOLOCK)
                            WHERE
	                            DPIS_NUM_DOCUMENTO = @DPIS_NUM_DOCUMENTO
	                            AND DPIS_SERIE_DOCUMENTO = @DPIS_SERIE_DOCUMENTO
                                AND DPIS_REF_DOCUMENTO = @DPIS_REF_DOCUMENTO";

                if (string.IsNullOrEmpty(loteItem))
                {
                    queryStringCount += @" AND DPIS_LOTE IS NULL";
                }
                else
                {
                    queryStringCount += @" AND DPIS_LOTE = @DPIS_LOTE";
                }

                using (var connection = new SqlConnection(Main.ConnectionString))
                {
                    existe = connection.Query(queryStringCount, new { DPIS_NUM_DOCUMENTO = numeroDocumento, DPIS_SERIE_DOCUMENTO = serieDocumento, DPIS_REF_DOCUMENTO = codigoItem, DPIS_LOTE = loteItem }).ToList().Count > 0;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Conferência de saída. Erro ao consultar existência de um item. " + ex.Message);
            }

            return existe;
        }

        /// <summary>
        /// Deletes a document's header first and then its items. The header is matched on
        /// DPCS_REF_DOCUMENTO and the items on DPIS_REFERENCIA, and both hold the load number for
        /// documents built by this job. The two statements run separately, with no transaction. If
        /// the second one fails, the header is already gone, and the error is only logged.
        /// </summary>
        public static void ExcluirDocumentoSaidaItensELotes(string numeroDocumento, string serieDocumento, int referenciaDocumento)
        {
            try
            {
                using (var connection = new SqlConnection(Main.ConnectionString))
                {
                    connection.Query(@"DELETE FROM TB_WMSINTERF_DOC_SAIDA 
                    WHERE DPCS_NUM_DOCUMENTO = @DPCS_NUM_DOCUMENTO AND DPCS_SERIE_DOCUMENTO = @DPCS_SERIE_DOCUMENTO AND DPCS_REF_DOCUMENTO = @DPCS_REF_DOCUMENTO",
                       new
                       {
                           DPCS_NUM_DOCUMENTO = numeroDocumento.Trim(),
                           DPCS_SERIE_DOCUMENTO = serieDocumento.Trim(),
                           DPCS_REF_DOCUMENTO = referenciaDocumento.ToString().Trim()
                       });

                    connection.Query(@"DELETE FROM TB_WMSINTERF_DOC_SAIDA_ITENS 
                    WHERE DPIS_NUM_DOCUMENTO = @DPIS_NUM_DOCUMENTO AND DPIS_SERIE_DOCUMENTO = @DPIS_SERIE_DOCUMENTO AND DPIS_REFERENCIA = @DPIS_REFERENCIA",
                       new
                       {
                           DPIS_NUM_DOCUMENTO = numeroDocumento.Trim(),
                           DPIS_SERIE_DOCUMENTO = serieDocumento.Trim(),
                           DPIS_REFERENCIA = referenciaDocumento.ToString().Trim()
                       });
                }
            }
            catch (Exception ex)
            {
                Log.Error("Conferência de saída. Deletar capa e itens do documento de saída com erro na TI. " + ex.Message);
            }
        }

        /// <summary>
        /// Reads headers and items whose STATUS is one of the two WMS result values and records
        /// each one in the control log as a success or an error. It then moves the row to the
        /// matching MU status, so later passes do not select it again. Everything runs on one
        /// connection without a transaction. The first exception stops the remaining rows and is
        /// only logged.
        /// </summary>
        public static void ConsultarDadosComErrosTabelaIntegracao()
        {
            // Items are matched by item code, series and lot, but not by document number. ISNULL
            // turns a NULL lot into '', so rows without a lot match the empty string sent for
            // them.
            string atualizarItens = @"UPDATE 
                                        TB_WMSINTERF_DOC_SAIDA_ITENS 
                                    SET
                                        STATUS = ISNULL(@STATUS_PROCESSADO_MU, @STATUS_ERRO_MU)
                                    WHERE
                                        DPIS_REF_DOCUMENTO = @DPIS_REF_DOCUMENTO
                                        AND DPIS_SERIE_DOCUMENTO = @DPIS_SERIE_DOCUMENTO
                                        AND ISNULL(DPIS_LOTE, '') = @DPIS_LOTE";

            try
            {
                using (var connection = new SqlConnection(Main.ConnectionString))
                {
                    var dados = connection.Query(@"SELECT 
                                            DPCS_REF_DOCUMENTO, STATUS, DESC_ERRO, 
                                            DPCS_NUM_DOCUMENTO, DPCS_SERIE_DOCUMENTO, DPCS_TIPO_DOCUMENTO
                                        FROM 
                                            TB_WMSINTERF_DOC_SAIDA (NOLOCK)
                                        WHERE
                                            STATUS IN (@STATUS_PROCESSADO, @STATUS_COM_ERRO)",
                       new
                       {
                           STATUS_PROCESSADO = Enums.StatusTI.ProcessadoWMS.ToDescriptionString(),
                           STATUS_COM_ERRO = Enums.StatusTI.ProcessadoComErroWMS.ToDescriptionString()
                       }).ToList();

                    // Items are joined to their own header by load number, document and series,
                    // so each item row is read once, with its header's document type.
                    var dadosItens = connection.Query(@"SELECT 
                                            I.DPIS_REF_DOCUMENTO, I.DPIS_LOTE, I.DPIS_NUM_DOCUMENTO, I.DPIS_REFERENCIA,
                                            I.DPIS_SERIE_DOCUMENTO, I.DPIS_COD_PRODUTO, I.STATUS, I.DESC_ERRO, C.DPCS_TIPO_DOCUMENTO
                                        FROM
                                            TB_WMSINTERF_DOC_SAIDA_ITENS I (NOLOCK)
                                            JOIN TB_WMSINTERF_DOC_SAIDA C (NOLOCK) ON C.DPCS_REFERENCIA = I.DPIS_REFERENCIA AND C.DPCS_NUM_DOCUMENTO = I.DPIS_NUM_DOCUMENTO AND C.DPCS_SERIE_DOCUMENTO = I.DPIS_SERIE_DOCUMENTO
                                        WHERE 
                                            I.STATUS IN (@STATUS_PROCESSADO, @STATUS_COM_ERRO)",
                      new
                      {
                          STATUS_PROCESSADO = Enums.StatusTI.ProcessadoWMS.ToDescriptionString(),
                          STATUS_COM_ERRO = Enums.StatusTI.ProcessadoComErroWMS.ToDescriptionString()
                      }).ToList();

                    // Headers are handled before items. Each selected row has exactly one of the
                    // two WMS statuses, so exactly one parameter of the header UPDATE below is
                    // non-null and ISNULL picks it. ProcessadoWMS becomes ProcessadoMU, and
                    // ProcessadoComErroWMS becomes ProcessadoComErroMU.
                    foreach (var item in dados)
                    {
                        int codigoEquivalenteEntidadeTipoDocumento = item.DPCS_TIPO_DOCUMENTO.Trim().Equals(nameof(Enums.TipoSaidaEnum.P)) ? (int)Enums.EntidadeEnum.DocumentoSaida : (int)Enums.EntidadeEnum.DocumentoSaidaItens;

                        var chaveDocumento = item.DPCS_REF_DOCUMENTO.Trim();
                        if (codigoEquivalenteEntidadeTipoDocumento == (int)Enums.EntidadeEnum.DocumentoSaida && chaveDocumento != null)
                            chaveDocumento = item.DPCS_NUM_DOCUMENTO.Trim();

                        // The control-log key is the load reference for type P documents and an
                        // empty string for any other type. ProcessadoWMS is recorded as a success
                        // and the other selected status as an error, with a null error text stored
                        // as empty.
                        ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, item.DPCS_TIPO_DOCUMENTO.Trim().Equals(nameof(Enums.TipoSaidaEnum.P)) ? item.DPCS_REF_DOCUMENTO : string.Empty, string.Empty, codigoEquivalenteEntidadeTipoDocumento, Enums.StatusTI.ProcessadoWMS.ToDescriptionString().Equals(item.STATUS) ? (int)SituacaoIntegracaoSistema.ProcessadoComSucesso : (int)SituacaoIntegracaoSistema.ProcessadoComErro, 0, item.DESC_ERRO ?? string.Empty);

                        // Only this document's header in the load is updated.
                        connection.Execute(@"UPDATE 
                                            TB_WMSINTERF_DOC_SAIDA 
                                        SET 
                                            STATUS = ISNULL(@STATUS_PROCESSADO_MU, @STATUS_ERRO_MU)
                                        WHERE 
                                            DPCS_REF_DOCUMENTO = @DPCS_REF_DOCUMENTO AND DPCS_NUM_DOCUMENTO = @DPCS_NUM_DOCUMENTO AND DPCS_SERIE_DOCUMENTO = @DPCS_SERIE_DOCUMENTO",
                             new
                             {
                                 STATUS_PROCESSADO_MU = Enums.StatusTI.ProcessadoWMS.ToDescriptionString().Equals(item.STATUS) ? Enums.StatusTI.ProcessadoMU.ToDescriptionString() : null,
                                 STATUS_ERRO_MU = Enums.StatusTI.ProcessadoComErroWMS.ToDescriptionString().Equals(item.STATUS) ? Enums.StatusTI.ProcessadoComErroMU.ToDescriptionString() : null,
                                 DPCS_REF_DOCUMENTO = item.DPCS_REF_DOCUMENTO.Trim(),
                                 DPCS_NUM_DOCUMENTO = item.DPCS_NUM_DOCUMENTO,
                                 DPCS_SERIE_DOCUMENTO = item.DPCS_SERIE_DOCUMENTO
                             });
                    }

                    // The entity for each item comes from its header's document type, taken from
                    // the join. The control log records the product code, the lot (empty when
                    // NULL), the document number and the load reference.
                    foreach (var item in dadosItens)
                    {
                        int codigoEquivalenteEntidadeTipoDocumento = item.DPCS_TIPO_DOCUMENTO.Trim().Equals(nameof(Enums.TipoSaidaEnum.P)) ? (int)Enums.EntidadeEnum.DocumentoSaida : (int)Enums.EntidadeEnum.DocumentoSaidaItens;

                        var numeroDocumento = item.DPIS_NUM_DOCUMENTO.Trim();
                        if (codigoEquivalenteEntidadeTipoDocumento == (int)Enums.EntidadeEnum.DocumentoSaida && numeroDocumento != null)
                            numeroDocumento = numeroDocumento.Trim();

                        ControleIntegracaoWriter.Save((int)TipoIntegracaoSistema.Wms, item.DPIS_COD_PRODUTO, item.DPIS_LOTE ?? string.Empty, codigoEquivalenteEntidadeTipoDocumento, Enums.StatusTI.ProcessadoWMS.ToDescriptionString().Equals(item.STATUS) ? (int)SituacaoIntegracaoSistema.ProcessadoComSucesso : (int)SituacaoIntegracaoSistema.ProcessadoComErro, 0, item.DESC_ERRO ?? string.Empty, numeroDocumento, item.DPIS_REFERENCIA);

                        // A NULL lot is sent as '' to match the ISNULL in atualizarItens. The
                        // status mapping is the same as for the headers.
                        connection.Execute(atualizarItens,
                            new
                            {
                                STATUS_PROCESSADO_MU = Enums.StatusTI.ProcessadoWMS.ToDescriptionString().Equals(item.STATUS) ? Enums.StatusTI.ProcessadoMU.ToDescriptionString() : null,
                                STATUS_ERRO_MU = Enums.StatusTI.ProcessadoComErroWMS.ToDescriptionString().Equals(item.STATUS) ? Enums.StatusTI.ProcessadoComErroMU.ToDescriptionString() : null,
                                DPIS_REF_DOCUMENTO = item.DPIS_REF_DOCUMENTO,
                                DPIS_SERIE_DOCUMENTO = item.DPIS_SERIE_DOCUMENTO,
                                DPIS_LOTE = item.DPIS_LOTE != null ? item.DPIS_LOTE.ToString() : string.Empty
                            });
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Conferência de Saída. Erro ao coletar erros [ER] das TIs e enviar para controle integração. " + ex.Message);
            }
        }

        /// <summary>
        /// The aggregate query always returns exactly one row, holding 0 when the document has no
        /// type P header in this load. A positive value is reused as the series and raises the
        /// accumulator to it if it is higher. Zero means the load is new for this document, so the
        /// accumulator is incremented and its new value is returned. For example, accumulator 4 and
        /// no row gives 5. On an exception, 0 is returned and the accumulator is unchanged.
        /// </summary>
        public static int ObterNumeroRemessa(string codigoDocumento, int numeroCarga, ref int acumulador)
        {
            var serieDocumento = 0;
            try
            {
                using (var connection = new SqlConnection(Main.ConnectionString))
                {
                    var numeroSerie = connection.Query(@"SELECT
                CAST(ISNULL(MAX(DPCS_SERIE_DOCUMENTO),0) as INT) as NumeroRemessa
            FROM
                TB_WMSINTERF_DOC_SAIDA (NOLOCK)
            WHERE
                DPCS_NUM_DOCUMENTO = @DPCS_NUM_DOCUMENTO
                AND DPCS_REF_DOCUMENTO = @DPCS_REF_DOCUMENTO
	            AND DPCS_TIPO_DOCUMENTO = 'P'",
                       new
                       {
                           DPCS_NUM_DOCUMENTO = codigoDocumento.Trim(),
                           DPCS_REF_DOCUMENTO = numeroCarga.ToString().Trim()
                       }).ToList();

                    var numeroRemessaCapa = (int)numeroSerie[0].NumeroRemessa;

                    if (numeroRemessaCapa > 0)
                    {
                        serieDocumento = (int)numeroSerie[0].NumeroRemessa;

                        if (serieDocumento > acumulador)
                            acumulador = serieDocumento;
                    }
                    else
                    {
                        acumulador++;
                        serieDocumento = acumulador;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Conferência de saída. Erro ao obter o número da remessa. " + ex.Message);
            }

            return serieDocumento;
        }

        /// <summary>
        /// Returns the document's highest series across all loads among type P headers, or 0 when
        /// there is none or the query throws. ObterDadosApi starts the accumulator from this value,
        /// so a new load does not reuse a series already stored for the document.
        /// </summary>
        public static int ObterNumeroRemessaAtual(string codigoDocumento)
        {
            var serieDocumento = 0;
            try
            {
                using (var connection = new SqlConnection(Main.ConnectionString))
                {
                    var numeroSerie = connection.Query(@"SELECT
	                CAST(ISNULL((MAX(DPCS_SERIE_DOCUMENTO)), 0) as INT) as NumeroRemessa
                FROM
	                TB_WMSINTERF_DOC_SAIDA (NOLOCK)
                WHERE
	                DPCS_NUM_DOCUMENTO = @DPCS_NUM_DOCUMENTO
                    AND DPCS_TIPO_DOCUMENTO = 'P'",
                       new
                       {
                           DPCS_NUM_DOCUMENTO = codigoDocumento.Trim()
                       }).ToList();

                    serieDocumento = (int)numeroSerie[0].NumeroRemessa;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Conferência de saída. Erro ao obter o número da remessa. " + ex.Message);
            }

            return serieDocumento;
        }

        /// <summary>
        /// Fetches the first page of loads from the endpoint named in
        /// parametroEndPointObterPedidoAguardConferencia, so Execute must set that field first. The
        /// page size comes from the pageSize app setting. Returns an empty list when there is no
        /// response, when the response reports an error, or when it has no entities.
        /// </summary>
        public static List<CargaViewModel> ObterCargasAguardandoConferencia()
        {
            var cargas = new List<CargaViewModel>();

            // The same calendar day one month before today, with the time dropped. It is sent as
            // dataInicial in year-month-day form, and only outside BOX mode.
            var dtUmMesAntes = DateTime.Now.Date.AddMonths(-1);

            var endPoint = $"{Main.EndPoint}OrcamentoIntegracao/{parametroEndPointObterPedidoAguardConferencia}?" +
                $"token={Main.Token.Token}&oidIntegracao={(int)Enums.IntegracaoEnum.Saida}&numeroPagina=1&" +
                $"tamanhoPagina={ConfigurationManager.AppSettings["pageSize"]}";

            if (!versaoBoxInovatec)
                endPoint += $"&dataInicial={dtUmMesAntes.ToString("yyyy-MM-dd")}";

            Serilog.Log.Information("ConferenciaSaidaJob - " + endPoint.Replace("token=" + Main.Token.Token, "token=***"));
            // .Result blocks the calling thread, which holds the job lock, until the request
            // finishes. A failure inside the request surfaces wrapped in an AggregateException.
            var response = JsonHttpClient.GetAsync<ResponseViewModel<PageMessageViewModel<CargaViewModel>>>(new Uri(endPoint), "application/json", null).Result;

            if (response == null)
            {
                Log.Error("Conferência de saída: não obteve resposta do servidor");
                return cargas;
            }

            // An error response is logged, not thrown. The empty list returned below makes
            // ObterDadosApi build no documents in this pass.
            if (response.HasError)
                Log.Error("Conferência de saída: " + response.Error.UserMessage);

            if (!response.HasError && response.Data?.Entities != null)
                cargas.AddRange(response.Data.Entities);

            return cargas;

        }

        /// <summary>
        /// Returns the depositor code for the branch, looked up as a partner code for the deposit
        /// and outbound-document entities.
        /// </summary>
        static string ObterCodigoDepositanteParceiro(int OidFilial)
        {
            return Main.Integracao.GetCodigoParceiro((int)EntidadeEnum.Deposito, (int)EntidadeEnum.DocumentoSaida, OidFilial);
        }

        /// <summary>
        /// The deposit code is the constant "1" for every branch.
        /// </summary>
        static string ObterCodigoDepositoParceiro(int OidFilial)
        {
            return "1";
        }
    }
}
