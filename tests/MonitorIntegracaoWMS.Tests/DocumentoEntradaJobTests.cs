/*
 * Exercises DocumentoEntradaJob, which writes served incoming notes and their items into
 * TB_WMSINTERF_DOC_ENTRADA and its item table, and ConferenciaEntradaJob, which posts the counts
 * in TB_WMSINTERF_CONF_ENTRADA for those items. Nota and Item build the note list, which Dados
 * serves together with DE/PARA entries for branch 5 only. RodarDce empties the three tables,
 * serves the notes, starts the program and runs the first job; RodarCfe builds on it and runs the
 * second. Calling Dados again replaces the served data and, as the assertions show, restarts the
 * recorded posts, so each check sees only the latest run.
 */
using Dapper;
using GalraRo.MonitorIntegracaoWMS.Jobs;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace GalraRo.MonitorIntegracaoWMS.Tests
{
    [Collection("Ambiente")]
    public class DocumentoEntradaJobTests
    {
        private readonly Ambiente ambiente;

        public DocumentoEntradaJobTests(Ambiente ambiente)
        {
            this.ambiente = ambiente;
        }

        private static object Nota(int codigo, int filial, string numero, string chave, string deposito, params object[] itens)
        {
            // Serie is a single blank, which the test expects stored as 0; CodigoDeposito decides
            // each item's stock type.
            return new { Codigo = codigo, OidFilial = filial, Numero = numero, Serie = " ", Tpo = "1", DataChegada = "2024-05-02T00:00:00", ValorTotal = 50,
                         CnpjCpfFornecedor = "123", RazaoSocialFornecedor = "Forn", ChaveNFe = chave, Modelo = "55", CodigoDeposito = deposito, CFOP = "1102", Itens = itens };
        }

        private static object Item(int id, string produto, double quantidade, params object[] lotes)
        {
            // With no lots the item gives one row with no lot; with lots, it gives one row per lot
            // with that lot's quantity.
            return new { Id = id, Quantidade = quantidade, Preco = 5, Produto = new { Codigo = produto, Referencia = "R", PesoLiquido = 0.5 }, Lotes = lotes };
        }

        private void Dados(object[] notas, object rejeicoes = null)
        {
            ambiente.Dados(new
            {
                listas = new Dictionary<string, object>
                {
                    ["codigoIntegracao"] = new[] { new { TipoIntegracao = 2124, CodigoMu = 5, CodigoParceiro = "10", CodigoDadoAdicional = 100001 },
                                                   new { TipoIntegracao = 2124, CodigoMu = 5, CodigoParceiro = "0301", CodigoDadoAdicional = 38599 } },
                    ["notafiscalentradaintegracao/ListarNotaComIntegracao"] = notas
                },
                rejeicoes = rejeicoes ?? new object[0]
            });
        }

        private void RodarDce(params object[] notas)
        {
            Ambiente.LimparTabelas("TB_WMSINTERF_DOC_ENTRADA", "TB_WMSINTERF_DOC_ENTRADA_ITENS", "TB_WMSINTERF_CONF_ENTRADA");
            Dados(notas);
            ambiente.Iniciar();
            DocumentoEntradaJob.Execute();
        }

        [Fact]
        public void Dce_GravaNotasEItensPorLoteEEnviaEnviado()
        {
            RodarDce(Nota(900, 5, "1234", "K1", "01", Item(555, "P1", 10), Item(556, "P2", 6, new { Quantidade = 4, LoteInterno = "L1" }, new { Quantidade = 2, LoteInterno = "L2" })),
                     Nota(901, 5, "77", null, "", Item(557, "P3", 3)));

            using (var banco = Ambiente.Banco())
            {
                // Weight is quantity × PesoLiquido summed over items. Note 900 gives 10×0.5 +
                // 6×0.5 = 8 and note 901 gives 3×0.5 = 1.5, written with a comma. The arrival date
                // is stored day/month/year.
                Assert.Equal(new[] { "900|10|1234|0|E|02/05/2024|8|K1|NP", "901|10|77|0|E|02/05/2024|1,5||NP" },
                    banco.Query("SELECT * FROM TB_WMSINTERF_DOC_ENTRADA ORDER BY DPCE_REF_DOCUMENTO").Select(d =>
                        $"{d.DPCE_REF_DOCUMENTO}|{d.DPCE_COD_DEPOSITANTE}|{d.DPCE_NUM_DOCUMENTO}|{d.DPCE_SERIE_DOCUMENTO}|{d.DPCE_TIPO_DOCUMENTO}|{d.DPCE_DATA_EMISSAO}|{d.DPCE_PESO}|{d.DPCE_CHAVE_ACESSO}|{d.STATUS}"));
                // Item 556 splits into lots L1 (4) and L2 (2). Items of the note with deposit "01"
                // take stock type 01, and those of the note with an empty deposit take 03.
                Assert.Equal(new[] { "555|1234|P1||10|01|NP", "556|1234|P2|L1|4|01|NP", "556|1234|P2|L2|2|01|NP", "557|77|P3||3|03|NP" },
                    banco.Query("SELECT * FROM TB_WMSINTERF_DOC_ENTRADA_ITENS ORDER BY DPIE_REF_DOCUMENTO, DPIE_LOTE").Select(i =>
                        $"{i.DPIE_REF_DOCUMENTO}|{i.DPIE_NUM_DOCUMENTO}|{i.DPIE_COD_PRODUTO}|{i.DPIE_LOTE}|{i.DPIE_QTDE}|{i.DPIE_COD_TIPO_ESTOQUE_ERP}|{i.STATUS}"));
            }
            // There is one report per note, keyed by its code with the note number as related key.
            Assert.Equal(new[] { "900|1234|38619|Enviado", "901|77|38619|Enviado" },
                ambiente.Posts("controleintegracao/gravar").Select(p => $"{p["ChavePrimaria"]}|{p["ChavePrimariaRelacionada"]}|{p["OidStatus"]}|{p["Observacao"]}"));
        }

        [Fact]
        public void Dce_NotaSemDeParaVoltaEResultadosErDoArmazemViramMe()
        {
            RodarDce(Nota(901, 5, "77", null, "01", Item(557, "P3", 3)), Nota(902, 7, "88", "K3", "01", Item(558, "P4", 1)));
            // Note 902 is from branch 7, which has no DE/PARA entry. It is reported with status
            // 38621 and, as the next check shows, not written.
            Assert.Contains(ambiente.Posts("controleintegracao/gravar"), p => (string)p["ChavePrimaria"] == "902" && (int)p["OidStatus"] == 38621);

            using (var banco = Ambiente.Banco())
            {
                Assert.Equal(new[] { "901" }, banco.Query<string>("SELECT DPCE_REF_DOCUMENTO FROM TB_WMSINTERF_DOC_ENTRADA"));
                // Both rows are set to 'ER'; the next run serves no notes, so it only handles
                // these.
                banco.Execute("UPDATE TB_WMSINTERF_DOC_ENTRADA SET STATUS = @S, DESC_ERRO = @E", new { S = "ER", E = "Falhou nota" });
                banco.Execute("UPDATE TB_WMSINTERF_DOC_ENTRADA_ITENS SET STATUS = @S, DESC_ERRO = @E", new { S = "ER", E = "Falhou item" });
                Dados(new object[0]);
                DocumentoEntradaJob.Execute();

                Assert.Equal("ME", banco.QuerySingle<string>("SELECT STATUS FROM TB_WMSINTERF_DOC_ENTRADA"));
                Assert.Equal("ME", banco.QuerySingle<string>("SELECT STATUS FROM TB_WMSINTERF_DOC_ENTRADA_ITENS"));
            }
            // The note's report carries its DESC_ERRO. The item's report is keyed by product code,
            // has no related key and points through ControleIntegracaoMestre to note 901.
            Assert.Equal(new[] { "901|77|38621|Falhou nota|", "P3||38621|Falhou item|901" },
                ambiente.Posts("controleintegracao/gravar").Select(p => $"{p["ChavePrimaria"]}|{p["ChavePrimariaRelacionada"]}|{p["OidStatus"]}|{p["Observacao"]}|{p["ControleIntegracaoMestre"]?["ChavePrimaria"]}"));
        }

        /// <summary>
        /// Writes note 900 with items 555 and 556 and adds three counts: 555 twice, with 4 and 6.
        /// It then serves the given rejections and runs the conference job. It returns each count
        /// row as reference|status|error, ordered by reference.
        /// </summary>
        private List<string> RodarCfe(object rejeicoes)
        {
            RodarDce(Nota(900, 5, "1234", "K1", "01", Item(555, "P1", 10), Item(556, "P2", 2)));
            using (var banco = Ambiente.Banco())
            {
                banco.Execute("INSERT INTO TB_WMSINTERF_CONF_ENTRADA (CE_REF_DOCUMENTO, CE_COD_PRODUTO, CE_QTDE, STATUS) VALUES (@R, @P, @Q, 'NP')",
                    new[] { new { R = "555", P = "P1", Q = 4 }, new { R = "555", P = "P1", Q = 6 }, new { R = "556", P = "P2", Q = 2 } });
                // Replacing the data here also leaves only the conference job's posts to check.
                Dados(new object[0], rejeicoes);
                ConferenciaEntradaJob.Execute();
                return banco.Query("SELECT * FROM TB_WMSINTERF_CONF_ENTRADA ORDER BY CE_REF_DOCUMENTO").Select(c => $"{c.CE_REF_DOCUMENTO}|{c.STATUS}|{c.DESC_ERRO}").ToList();
            }
        }

        [Fact]
        public void Cfe_SomaAsConferenciasDosItensGravadosPeloDceEMarcaP()
        {
            // Counts of the same item are summed (555: 4 + 6 = 10), and every count row becomes P.
            Assert.Equal(new[] { "555|P|", "555|P|", "556|P|" }, RodarCfe(null));
            Assert.Equal(new[] { "38604|555|P1||10", "38604|556|P2||2" },
                ambiente.Posts("conferenciaEntrada").Select(p => $"{p["OidTipoIntegracao"]}|{p["IdItemNota"]}|{p["CodigoProduto"]}|{p["LoteInterno"]}|{p["QuantidadeConferida"]}"));
            // There is one report per item, keyed by the item with the note number 1234 as related
            // key.
            Assert.Equal(new[] { "555|1234|38650|38620", "556|1234|38650|38620" },
                ambiente.Posts("controleintegracao/gravar").Select(p => $"{p["ChavePrimaria"]}|{p["ChavePrimariaRelacionada"]}|{p["OidOperacao"]}|{p["OidStatus"]}"));
        }

        [Fact]
        public void Cfe_ItemComVariosLotesEnviaAContagemUmaVez()
        {
            RodarDce(Nota(900, 5, "1234", "K1", "01", Item(556, "P2", 6, new { Quantidade = 4, LoteInterno = "L1" }, new { Quantidade = 2, LoteInterno = "L2" })));
            using (var banco = Ambiente.Banco())
                banco.Execute("INSERT INTO TB_WMSINTERF_CONF_ENTRADA (CE_REF_DOCUMENTO, CE_COD_PRODUTO, CE_QTDE, STATUS) VALUES ('556', 'P2', 6, 'NP')");
            Dados(new object[0]);
            ConferenciaEntradaJob.Execute();

            // Item 556 is written as two lot rows, L1 and L2, yet its single count of 6 is posted
            // once, not once per lot row.
            Assert.Equal(new[] { "556|6" }, ambiente.Posts("conferenciaEntrada").Select(p => $"{p["IdItemNota"]}|{p["QuantidadeConferida"]}"));
        }

        [Fact]
        public void Cfe_RecusaDaApiMarcaErComAMensagem()
        {
            var recusa = new[] { new { caminho = "conferenciaEntrada", campo = "IdItemNota", valor = "556", mensagem = "Item já conferido." } };
            // A rejected post turns its count row 'ER' with the API's message, not 'ME'; the rows
            // of item 555 still become P.
            Assert.Equal(new[] { "555|P|", "555|P|", "556|ER|Item já conferido." }, RodarCfe(recusa));
            Assert.Equal(new[] { "555|38620|", "556|38621|Item já conferido." },
                ambiente.Posts("controleintegracao/gravar").Select(p => $"{p["ChavePrimaria"]}|{p["OidStatus"]}|{p["Observacao"]}"));
        }
    }
}
