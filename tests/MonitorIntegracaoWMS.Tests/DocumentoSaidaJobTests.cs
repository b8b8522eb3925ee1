/*
 * Runs the outbound jobs against data served through Ambiente and checks the rows they leave in
 * the TB_WMSINTERF tables and the reports posted to controleintegracao/gravar. Item and Nota build
 * load items and invoices. Preparar serves them, empties the tables and starts the program, and
 * ConferenciaSaidaJob runs first whenever a later job needs its documents. Dados alone swaps the
 * served lists between runs without emptying anything, and the recorded posts restart with it.
 * Linhas and Gravar flatten the results into strings that the assertions compare whole.
 */
using Dapper;
using GalraRo.MonitorIntegracaoWMS.Jobs;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace GalraRo.MonitorIntegracaoWMS.Tests
{
    /// <summary>
    /// ConferenciaSaida (CFS), MontagemCargaExcluidas (MCE) and RetornoNotaVendas (RNV): MCE and
    /// RNV look up the outbound documents CFS wrote (order in DPCS_NUM_DOCUMENTO, load in
    /// DPCS_REFERENCIA).
    /// </summary>
    [Collection("Ambiente")]
    public class DocumentoSaidaJobTests
    {
        private readonly Ambiente ambiente;

        public DocumentoSaidaJobTests(Ambiente ambiente)
        {
            this.ambiente = ambiente;
        }

        private static object Item(int pedido, int codigo, string telefone = "11999990000", object[] lotes = null, string rua = null)
        {
            // Every item has quantity 3 and weight 2, so each item, and each one-item order,
            // weighs 6. A null telefone or a given rua builds an order with no phone or with a
            // delivery street.
            return new
            {
                NumeroPedido = pedido, CodigoItem = codigo, CodigoProduto = "P" + codigo, Preco = 10, Quantidade = 3, Peso = 2,
                TipoEntrega = "Expedicao", Lotes = lotes ?? new object[0], FilialRetirada = new { Oid = 7 },
                Pedido = new { Numero = pedido, TipoOperacao = "2", DataCriacao = "2025-05-10T00:00:00", Valor = 30, Telefone = telefone, EnderecoEntrega = rua == null ? null : new { Rua = rua } }
            };
        }

        private static object Nota(int ordem, int pedido, int carga, int filial = 7)
        {
            // NumeroNota is "N" plus the order number, and that text becomes the related key of
            // the invoice reports.
            return new { OidFilial = filial, NumeroOrdem = ordem, NumeroPedido = pedido, NumeroNota = "N" + ordem, Serie = "1", Modelo = "55", Itens = new[] { new { NumeroCarga = carga } } };
        }

        /// <summary>
        /// Writes the stand-in's data, empties the three jobs' tables and runs StartUp.
        /// </summary>
        private void Preparar(object[] cargas, object excluidas = null, object autorizadas = null, object canceladas = null)
        {
            Dados(cargas, excluidas, autorizadas, canceladas);
            Ambiente.LimparTabelas("TB_WMSINTERF_DOC_SAIDA", "TB_WMSINTERF_DOC_SAIDA_ITENS", "TB_WMSINTERF_SOL_CANCELAMENTO", "TB_WMSINTERF_NF_VENDA");
            ambiente.Iniciar();
        }

        /// <summary>
        /// Writes the stand-in's data (DE/PARA: branch 7 = depositor "10", stock type "01").
        /// </summary>
        private void Dados(object[] cargas, object excluidas = null, object autorizadas = null, object canceladas = null)
        {
            ambiente.Dados(new
            {
                listas = new Dictionary<string, object>
                {
                    ["codigoIntegracao"] = new[]
                    {
                        new { TipoIntegracao = 2124, CodigoMu = 7, CodigoParceiro = "10", CodigoDadoAdicional = 100001 },
                        new { TipoIntegracao = 2124, CodigoMu = 7, CodigoParceiro = "01", CodigoDadoAdicional = 38599 }
                    },
                    ["OrcamentoIntegracao/CargasAguardandoConferencia"] = cargas,
                    ["orcamentoIntegracao/montagemDeCargaExcluidas"] = excluidas ?? new object[0],
                    ["notaFiscalSaida/autorizadasPelaSefaz"] = autorizadas ?? new object[0],
                    ["notaFiscalSaida/canceladasPelaSefaz"] = canceladas ?? new object[0]
                }
            });
        }

        /// <summary>Load 501 with orders 12345 (one item) and 12346 (one item in lot L1).</summary>
        private static readonly object[] Carga501 =
        {
            new { NumeroCarga = 501, Itens = new[] { Item(12345, 900001), Item(12346, 900002, lotes: new object[] { new { Quantidade = 3, LoteInterno = "L1" } }) } }
        };

        /// <summary>The rows of a table, each as its column values joined by "|", sorted.</summary>
        private static List<string> Linhas(string tabela, string colunas)
        {
            using (var banco = Ambiente.Banco())
                return banco.Query($"SELECT {colunas} FROM {tabela}").Select(linha => string.Join("|", ((IDictionary<string, object>)linha).Values)).OrderBy(linha => linha).ToList();
        }

        private List<string> Gravar()
        {
            return ambiente.Posts("controleintegracao/gravar").Select(p => $"{p["ChavePrimaria"]}|{p["ChavePrimariaRelacionada"]}|{p["OidStatus"]}|{p["Observacao"]}").ToList();
        }

        [Fact]
        public void ConferenciaSaida_GravaUmDocumentoPorPedidoDaCarga()
        {
            Preparar(Carga501);
            ConferenciaSaidaJob.Execute();

            // Each order becomes its own document: the order number, serie 1, load 501 in both
            // reference columns, depositor 10, branch 7 as ERP deposit, and weight 6.
            Assert.Equal(new[] { "1|10|12345|1|P|501|501|E|NP|7|6", "1|10|12346|1|P|501|501|E|NP|7|6" },
                Linhas("TB_WMSINTERF_DOC_SAIDA", "DPCS_COD_DEPOSITO, DPCS_COD_DEPOSITANTE, DPCS_NUM_DOCUMENTO, DPCS_SERIE_DOCUMENTO, DPCS_TIPO_DOCUMENTO, DPCS_REFERENCIA, DPCS_REF_DOCUMENTO, DPCS_TIPO_SAIDA, STATUS, DPCS_COD_DEPOSITO_ERP, DPCS_PESO"));
            // Items keep their item code as reference, 12346 carries its lot L1, and each weighs 3
            // × 2 = 6.
            Assert.Equal(new[] { "12345|501|900001||3|6|01|NP", "12346|501|900002|L1|3|6|01|NP" },
                Linhas("TB_WMSINTERF_DOC_SAIDA_ITENS", "DPIS_NUM_DOCUMENTO, DPIS_REFERENCIA, DPIS_REF_DOCUMENTO, DPIS_LOTE, DPIS_QTDE, DPIS_PESO_ITEM, DPIS_COD_TIPO_ESTOQUE_ERP, STATUS"));
            // There is one report per order, keyed by load 501.
            Assert.Equal(new[] { "501||38619|", "501||38619|" }, Gravar());
        }

        [Fact]
        public void ConferenciaSaida_PedidoSemTelefoneEResultadoComErroDoWms_SoNoSeuDocumento()
        {
            // Order 12348 has no phone: its document is written all the same.
            Preparar(new object[] { new { NumeroCarga = 502, Itens = new[] { Item(12347, 900004), Item(12348, 900005, telefone: null) } } });
            ConferenciaSaidaJob.Execute();

            // The null phone is stored as an empty column.
            Assert.Equal(new[] { "12347|11999990000", "12348|" }, Linhas("TB_WMSINTERF_DOC_SAIDA", "DPCS_NUM_DOCUMENTO, DPCS_FONE_CLIENTE"));
            Assert.Equal(new[] { "502||38619|", "502||38619|" }, Gravar());

            // The warehouse rejects the header of 12348: the next run reports it and moves only that header to ME.
            using (var banco = Ambiente.Banco())
                banco.Execute("UPDATE TB_WMSINTERF_DOC_SAIDA SET STATUS = @status, DESC_ERRO = @erro WHERE DPCS_NUM_DOCUMENTO = '12348'", new { status = "ER", erro = "Cliente bloqueado" });
            // An empty data object serves no loads, so this run only handles the 'ER' header.
            ambiente.Dados(new { });
            ConferenciaSaidaJob.Execute();

            Assert.Equal(new[] { "12347|NP", "12348|ME" }, Linhas("TB_WMSINTERF_DOC_SAIDA", "DPCS_NUM_DOCUMENTO, STATUS"));
            // The report is keyed by the load and carries DESC_ERRO as observation.
            Assert.Equal(new[] { "502||38621|Cliente bloqueado" }, Gravar());

            // The load comes again with item 900006 in place of 900005: the rejected document is rebuilt without it.
            Dados(new object[] { new { NumeroCarga = 502, Itens = new[] { Item(12347, 900004), Item(12348, 900006, telefone: null) } } });
            ConferenciaSaidaJob.Execute();

            // The ME document goes back to NP and its items are replaced, not added to: 900005 is
            // gone.
            Assert.Equal(new[] { "12347|NP", "12348|NP" }, Linhas("TB_WMSINTERF_DOC_SAIDA", "DPCS_NUM_DOCUMENTO, STATUS"));
            Assert.Equal(new[] { "12347|900004", "12348|900006" }, Linhas("TB_WMSINTERF_DOC_SAIDA_ITENS", "DPIS_NUM_DOCUMENTO, DPIS_REF_DOCUMENTO"));
        }

        [Fact]
        public void ConferenciaSaida_PedidoEmDuasCargas_CadaCargaComSuaSerieEResultado()
        {
            // Order 12345 is in loads 601 and 602 of the same answer, with a street of 45 characters.
            var rua = new string('R', 45);
            var lote = new object[] { new { Quantidade = 3, LoteInterno = "L1" } };
            Preparar(new object[]
            {
                new { NumeroCarga = 601, Itens = new[] { Item(12345, 900001, rua: rua), Item(12345, 900003, lotes: lote, rua: rua) } },
                new { NumeroCarga = 602, Itens = new[] { Item(12345, 900001, rua: rua), Item(12345, 900003, lotes: lote, rua: rua) } }
            });

            // The second run updates the rows written by the first.
            for (var execucao = 0; execucao < 2; execucao++)
            {
                ConferenciaSaidaJob.Execute();
                // The order gets one document per load, serie 1 for 601 and 2 for 602. The
                // 45-character street is stored cut to 40.
                Assert.Equal(new[] { "12345|1|601|40", "12345|2|602|40" }, Linhas("TB_WMSINTERF_DOC_SAIDA", "DPCS_NUM_DOCUMENTO, DPCS_SERIE_DOCUMENTO, DPCS_REFERENCIA, LENGTH(DPCS_ENDERECO_CLIENTE)"));
                Assert.Equal(new[] { "1|601|900001|", "1|601|900003|L1", "2|602|900001|", "2|602|900003|L1" },
                    Linhas("TB_WMSINTERF_DOC_SAIDA_ITENS", "DPIS_SERIE_DOCUMENTO, DPIS_REFERENCIA, DPIS_REF_DOCUMENTO, DPIS_LOTE"));
            }

            // The warehouse processes the items of load 602: the next run moves only those to MP.
            using (var banco = Ambiente.Banco())
                banco.Execute("UPDATE TB_WMSINTERF_DOC_SAIDA_ITENS SET STATUS = 'P' WHERE DPIS_REFERENCIA = '602'");
            // Serving no loads leaves the status pass as the only work.
            Dados(new object[0]);
            ConferenciaSaidaJob.Execute();
            // Only the two series 2 items, of load 602, move from P to MP; the series 1 items stay
            // NP.
            Assert.Equal(new[] { "1|NP", "1|NP", "2|MP", "2|MP" }, Linhas("TB_WMSINTERF_DOC_SAIDA_ITENS", "DPIS_SERIE_DOCUMENTO, STATUS"));
        }

        [Fact]
        public void MontagemCargaExcluidas_PedeCancelamentoDosDocumentosDaConferenciaSaida()
        {
            // Both orders of load 501 are served as excluded, and CFS writes their documents
            // first.
            Preparar(Carga501, excluidas: new[] { new { OidFilial = 7, Numero = 12345, Carga = 501 }, new { OidFilial = 7, Numero = 12346, Carga = 501 } });
            ConferenciaSaidaJob.Execute();
            MontagemCargaExcluidasJob.Execute();

            // Cancellation rows take depositor, order number and serie from the CFS document, keep
            // the load as reference and branch 7 as ERP depositor.
            Assert.Equal(new[] { "1|10|12345|1|501|NP|7", "1|10|12346|1|501|NP|7" },
                Linhas("TB_WMSINTERF_SOL_CANCELAMENTO", "SLC_COD_DEPOSITO, SLC_COD_DEPOSITANTE, SLC_NUM_DOCUMENTO, SLC_SERIE_DOCUMENTO, SLC_REF_DOCUMENTO, STATUS, SLC_COD_DEPOSITANTE_ERP"));
            // Skip(2) passes over the two CFS reports, since nothing between the runs restarts the
            // recorded posts. Each cancellation is keyed by order with the load as related key.
            Assert.Equal(new[] { "12345|501|38619|", "12346|501|38619|" }, Gravar().Skip(2));
        }

        [Fact]
        public void MontagemCargaExcluidas_CancelamentoComErroDoWms_ReportaEMarcaME()
        {
            // With no loads and no exclusions, the run only handles the inserted 'ER' request.
            Preparar(new object[0]);
            using (var banco = Ambiente.Banco())
                banco.Execute("INSERT INTO TB_WMSINTERF_SOL_CANCELAMENTO (SLC_NUM_DOCUMENTO, SLC_REF_DOCUMENTO, STATUS, DESC_ERRO) VALUES (@num, @carga, @status, @erro)", new { num = "12345", carga = "501", status = "ER", erro = "Pedido separado" });
            MontagemCargaExcluidasJob.Execute();

            Assert.Equal(new[] { "ME" }, Linhas("TB_WMSINTERF_SOL_CANCELAMENTO", "STATUS"));
            Assert.Equal(new[] { "12345|501|38621|Pedido separado" }, Gravar());
        }

        [Fact]
        public void RetornoNotaVendas_GravaNotasComNumeroESerieDaConferenciaSaida()
        {
            // Order 12345's invoice is served as authorised and 12346's as cancelled, both in load
            // 501.
            Preparar(Carga501, autorizadas: new[] { Nota(4321, 12345, 501) }, canceladas: new[] { Nota(4323, 12346, 501) });
            ConferenciaSaidaJob.Execute();
            RetornoNotaVendasJob.Execute();

            // Serie 1 comes from the CFS document, and the flag is "C" only for the cancelled
            // invoice. RNV_REF_DOCUMENTO holds NumeroOrdem, and NumeroNota gives the invoice
            // number.
            Assert.Equal(new[] { "1|10|12345|1|55|N4321|1||NP|4321||7", "1|10|12346|1|55|N4323|1|C|NP|4323||7" },
                Linhas("TB_WMSINTERF_NF_VENDA", "RNV_COD_DEPOSITO, RNV_COD_DEPOSITANTE, RNV_NUM_PEDIDO, RNV_SERIE_PEDIDO, RNV_MOD_DOC_PED, RNV_NUM_NOTA_FISCAL, RNV_SERIE_NOTA_FISCAL, RNV_FLAG_CANCELAMENTO, STATUS, RNV_REF_DOCUMENTO, DESC_ERRO, RNV_COD_DEPOSITO_ERP"));
            // After the two CFS reports, each invoice is reported keyed by NumeroOrdem with its
            // invoice number as related key.
            Assert.Equal(new[] { "4321|N4321|38619|", "4323|N4323|38619|" }, Gravar().Skip(2));
        }

        [Fact]
        public void RetornoNotaVendas_PedidoSemDocumentoEFilialSemDePara_GravamErro()
        {
            // No outbound document for order 12346 in load 502; branch 8 has no DE/PARA entry.
            Preparar(new object[0], autorizadas: new[] { Nota(4324, 12346, 502), Nota(4325, 12347, 502, filial: 8) });
            RetornoNotaVendasJob.Execute();

            // The note without an outbound document is still written, with serie 0 and the lookup
            // message. The branch 8 note writes no row and is only reported, last of the posts.
            Assert.Equal(new[] { "12346|0|4324|Não encontrou pedido 12346 e carga 502 na TI de conferência" },
                Linhas("TB_WMSINTERF_NF_VENDA", "RNV_NUM_PEDIDO, RNV_SERIE_PEDIDO, RNV_REF_DOCUMENTO, DESC_ERRO"));
            Assert.Equal("4325|N4325|38621|Código do parceiro não encontrado na tabela DE/PARA. (Tipo de integração: 2124 - Código MU: 8)", Gravar().Last());
        }
    }
}
