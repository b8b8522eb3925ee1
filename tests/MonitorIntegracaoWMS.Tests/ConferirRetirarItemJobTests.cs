// Jobs CFI (ConferirItemJob) and RTI (RetirarItemJob, or RetirarItemBoxJob when VERSAO_WMS_INOVATECH is BOX).
using Dapper;
using GalraRo.MonitorIntegracaoWMS.Job;
using GalraRo.MonitorIntegracaoWMS.Jobs;
using Newtonsoft.Json;
using System.Linq;
using System.Reflection;
using Xunit;

namespace GalraRo.MonitorIntegracaoWMS.Tests
{
    [Collection("Ambiente")]
    public class ConferirRetirarItemJobTests
    {
        /// <summary>
        /// These are the API paths whose posts the tests read back and on which Preparar can set a
        /// rejection.
        /// </summary>
        private const string Conferir = "OrcamentoIntegracao/ConferirItemCarga", Retirar = "OrcamentoIntegracao/RetirarItemCarga";
        private readonly Ambiente ambiente;

        public ConferirRetirarItemJobTests(Ambiente ambiente)
        {
            this.ambiente = ambiente;
        }

        /// <summary>
        /// The WMS version, an optional rejection on a path (of document 900002, or of the given field value),
        /// the program's start-up, and the outbound items 900001 (series 001) and 900002 (series 1, lot L7) as
        /// ConferenciaSaidaJob writes them.
        /// </summary>
        private void Preparar(string versao, string rejeitar = null, string campo = "NumeroReferenciaDocumentoSaida", string valor = "900002")
        {
            // A rejection matches posts to its path whose field equals the value and answers
            // "Recusado". That message then appears in DESC_ERRO and in the report's observation.
            ambiente.Dados(new
            {
                parametros = new[] { new { oidIntegrador = 38604, nomeInterno = "VERSAO_WMS_INOVATECH", valor = versao } },
                parametrosGerais = new[] { new { nomeInterno = "WMS_CHAVE_MOVIMENTACAO", valor = "c" } },
                rejeicoes = rejeitar == null ? new object[0] : new[] { new { caminho = rejeitar, campo, valor, mensagem = "Recusado" } }
            });
            ambiente.Iniciar();
            // The tables are emptied after start-up, so every test begins with only the two items
            // below plus the rows it inserts.
            Ambiente.LimparTabelas("TB_WMSINTERF_DOC_SAIDA_ITENS", "TB_WMSINTERF_CONF_SEPARACAO", "TB_WMSINTERF_FALTA_SALDO");
            // Item 900001 is written with series "001" while separations default to series "1";
            // the tests expect the two to pair.
            Itens(("001", "900001", "P001", null, 3), ("1", "900002", "P002", "L7", 1));
        }

        private static void Itens(params (string s, string d, string p, string l, int q)[] linhas) => Executar(@"INSERT INTO TB_WMSINTERF_DOC_SAIDA_ITENS
            (DPIS_SERIE_DOCUMENTO, DPIS_REFERENCIA, DPIS_REF_DOCUMENTO, DPIS_COD_PRODUTO, DPIS_LOTE, DPIS_QTDE, STATUS) VALUES (@s, @r, @d, @p, @l, @q, @st)",
            linhas.Select(i => new { i.s, r = "501", i.d, i.p, i.l, i.q, st = "NP" }));

        private static void Executar(string sql, object valores)
        {
            using (var banco = Ambiente.Banco())
                banco.Execute(sql, valores);
        }

        /// <summary>
        /// Separation rows default to series "1" and status NP.
        /// </summary>
        private static void Separacao(params (string num, string doc, int qtde)[] linhas) => Separacao("1", "NP", linhas);

        /// <summary>
        /// Writes separation rows with the given series and status, one INSERT per tuple.
        /// </summary>
        private static void Separacao(string serie, string status, params (string num, string doc, int qtde)[] linhas) => Executar(@"INSERT INTO TB_WMSINTERF_CONF_SEPARACAO
            (CS_NUM_DOCUMENTO, CS_SERIE_DOCUMENTO, CS_REF_DOCUMENTO, CS_QTDE_SEPARADA, STATUS) VALUES (@num, @s, @doc, @qtde, @st)",
            linhas.Select(l => new { l.num, s = serie, l.doc, l.qtde, st = status }));

        /// <summary>
        /// Writes stock-shortfall rows with status NP; the lot may be null.
        /// </summary>
        private static void FaltaSaldo(params (string doc, string produto, string lote, int qtde)[] linhas) => Executar(@"INSERT INTO TB_WMSINTERF_FALTA_SALDO
            (FS_REF_DOCUMENTO, FS_COD_PRODUTO, FS_LOTE, FS_QTDE_SOLICITADA, STATUS) VALUES (@doc, @produto, @lote, @qtde, @st)",
            linhas.Select(l => new { l.doc, l.produto, l.lote, l.qtde, st = "NP" }));

        /// <summary>"reference status error" of each row of CONF_SEPARACAO (CS) or FALTA_SALDO (FS).</summary>
        private static string[] Linhas(string tabela, string prefixo)
        {
            using (var banco = Ambiente.Banco())
                return banco.Query($"SELECT {prefixo}_REF_DOCUMENTO R, STATUS S, DESC_ERRO E FROM TB_WMSINTERF_{tabela}")
                    .Select(l => $"{l.R} {l.S} {l.E}").OrderBy(l => l).ToArray();
        }

        /// <summary>
        /// Each post body is rendered as compact JSON, so the expected strings check field order
        /// and values exactly.
        /// </summary>
        private string[] Posts(string caminho) => ambiente.Posts(caminho).Select(p => p.ToString(Formatting.None)).ToArray();

        /// <summary>
        /// Formats reports as "integration key related-key operation status observation"; an absent
        /// value prints as empty and leaves a double space.
        /// </summary>
        private string[] Gravados() => ambiente.Posts("controleintegracao/gravar")
            .Select(p => $"{p["OidIntegracao"]} {p["ChavePrimaria"]} {p["ChavePrimariaRelacionada"]} {p["OidOperacao"]} {p["OidStatus"]} {p["Observacao"]}").ToArray();

        /// <summary>
        /// Reads Main's private static versaoBoxInovatec field, set at start-up. If that field is
        /// renamed, GetField returns null and this throws NullReferenceException.
        /// </summary>
        private static bool VersaoBoxDoStartUp() => (bool)typeof(Main).GetField("versaoBoxInovatec", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        [Fact]
        public void ConferirItem_PostaSomaPorDocumentoEMarcaMP()
        {
            Preparar("");
            // The two separations of 900001 (3 and 2) are summed into one post of 5. 900002 is
            // posted with 0 and lot L7 from its item, while 900001's item has no lot and sends an
            // empty lot.
            Separacao(("12345", "900001", 3), ("12345", "900001", 2), ("12346", "900002", 0));
            ConferirItemJob.Execute();

            Assert.Equal(new[] {
                "{\"NumeroReferenciaDocumentoSaida\":\"900001\",\"QuantidadeSeparadaProduto\":5,\"LoteProduto\":\"\",\"DesdobrarQuantidadeRestante\":true,\"SituacaoConferencia\":8}",
                "{\"NumeroReferenciaDocumentoSaida\":\"900002\",\"QuantidadeSeparadaProduto\":0,\"LoteProduto\":\"L7\",\"DesdobrarQuantidadeRestante\":true,\"SituacaoConferencia\":8}" },
                Posts(Conferir).OrderBy(p => p));
            // There is one report per document, with the separation's CS_NUM_DOCUMENTO as related
            // key, and every separation row becomes MP.
            Assert.Equal(new[] { "38604 900001 12345 38654 38620 ", "38604 900002 12346 38654 38620 " }, Gravados().OrderBy(g => g));
            Assert.Equal(new[] { "900001 MP ", "900001 MP ", "900002 MP " }, Linhas("CONF_SEPARACAO", "CS"));
        }

        [Fact]
        public void ConferirItem_ResultadoDeCadaGrupoFicaSoNasSuasLinhas()
        {
            // Lot L7 is rejected. 900001 posts in series 1, fails in series 2, and its series 3 was posted in an
            // earlier run; 900002 fails in series 1 and posts in series 2; 900003 fails in lot L7 and posts in lot L8.
            Preparar("", Conferir, "LoteProduto", "L7");
            Itens(("2", "900001", "P001", "L7", 1), ("2", "900002", "P002", "L9", 1), ("1", "900003", "P003", "L7", 1), ("1", "900003", "P003", "L8", 1));
            Separacao(("12345", "900001", 3), ("12346", "900002", 1), ("12347", "900003", 2));
            Separacao("2", "NP", ("12345", "900001", 2), ("12346", "900002", 3));
            Separacao("3", "MP", ("12345", "900001", 5));
            ConferirItemJob.Execute();

            // There are six posts: 900001 and 900002 in series 1 and 2, plus 900003 once for lot
            // L7 and once for L8. The series 3 row, already MP, is not sent again.
            Assert.Equal(6, Posts(Conferir).Length);
            // Each separation row takes only its own group's result. 900003 has one row for two
            // lots, and the failed L7 post makes it ME even though L8 posted.
            Assert.Equal(new[] { "900001 ME Recusado", "900001 MP ", "900001 MP ", "900002 ME Recusado", "900002 MP ", "900003 ME Recusado" },
                Linhas("CONF_SEPARACAO", "CS"));

            // BOX: the row of series 2 with nothing separated is left for RetirarItemBoxJob.
            Preparar("BOX", Conferir, "LoteProduto", "L7");
            Separacao(("12345", "900001", 2));
            Separacao("2", "NP", ("12345", "900001", 0));
            ConferirItemJob.Execute();
            // Series 1, with 2 separated, becomes MP; the zero-quantity row of series 2 is skipped
            // and stays NP.
            Assert.Equal(new[] { "900001 MP ", "900001 NP " }, Linhas("CONF_SEPARACAO", "CS"));
        }

        [Fact]
        public void ConferirItem_Box_SoComSeparacao_RejeicaoMarcaME()
        {
            Preparar("BOX", Conferir);
            Separacao(("12345", "900001", 0), ("12346", "900002", 1));
            // Under BOX only rows with something separated are conferred. 900001 (0) is not posted
            // and stays NP, while 900002 (1) is posted, hits the default rejection on document
            // 900002 and becomes ME.
            ConferirItemJob.Execute();

            Assert.Single(Posts(Conferir));
            Assert.Equal(new[] { "38604 900002 12346 38654 38621 Recusado" }, Gravados());
            Assert.Equal(new[] { "900001 NP ", "900002 ME Recusado" }, Linhas("CONF_SEPARACAO", "CS"));
        }

        [Fact]
        public void RetirarItem_ForaDoBox_PostaFaltasEMarcaMP()
        {
            Preparar("");
            // An empty version leaves the start-up BOX flag false.
            Assert.False(VersaoBoxDoStartUp());
            FaltaSaldo(("900001", "P001", null, 3), ("900002", "P002", "L7", 0));
            // Only shortfalls with a quantity are posted. 900001 (3) is sent with product,
            // movement key and lot null; 900002 (0) stays NP, and the report has no related key.
            RetirarItemJob.Execute();

            Assert.Equal(new[] { "{\"NumeroLista\":null,\"CodigoProduto\":null,\"ChaveMovimentacaoProduto\":null,\"NumeroReferenciaDocumentoSaida\":\"900001\",\"LoteProduto\":null,\"DesdobrarQuantidadeRestante\":true,\"SituacaoConferencia\":8}" }, Posts(Retirar));
            Assert.Equal(new[] { "38604 900001  38654 38620 " }, Gravados());
            Assert.Equal(new[] { "900001 MP ", "900002 NP " }, Linhas("FALTA_SALDO", "FS"));
        }

        [Fact]
        public void RetirarItemBox_PostaItensSemSeparacaoEMarcaMP()
        {
            // Padding and lower case still select BOX, as the flag read back shows.
            Preparar(" box ");
            Assert.True(VersaoBoxDoStartUp());
            Separacao(("12345", "900001", 0), ("12346", "900002", 2));
            // BOX retirement works from separations with nothing separated. 900001 (0) is posted
            // with product P001 from its item and movement key "C"; 900002, with 2 separated,
            // stays NP.
            RetirarItemBoxJob.Execute();

            Assert.Equal(new[] { "{\"NumeroLista\":null,\"CodigoProduto\":\"P001\",\"ChaveMovimentacaoProduto\":\"C\",\"NumeroReferenciaDocumentoSaida\":\"900001\",\"LoteProduto\":null,\"DesdobrarQuantidadeRestante\":true,\"SituacaoConferencia\":8}" }, Posts(Retirar));
            Assert.Equal(new[] { "38604 900001  38654 38620 " }, Gravados());
            Assert.Equal(new[] { "900001 MP ", "900002 NP " }, Linhas("CONF_SEPARACAO", "CS"));
        }

        [Fact]
        public void RetirarItem_FalhaDeUmItemFicaSoNaSuaLinha_NasDuasVersoes()
        {
            // Lot L1 is rejected: document 900001 fails in L1 and then posts L2; 900002 posts L3 and then fails in L1.
            Preparar("", Retirar, "LoteProduto", "L1");
            FaltaSaldo(("900001", "P001", "L1", 1), ("900001", "P001", "L2", 1), ("900002", "P002", "L3", 1), ("900002", "P002", "L1", 1));
            RetirarItemJob.Execute();
            // Each FALTA_SALDO row keeps its own result, whether the failing lot comes first or
            // last in its document.
            Assert.Equal(new[] { "900001 ME Recusado", "900001 MP ", "900002 ME Recusado", "900002 MP " }, Linhas("FALTA_SALDO", "FS"));

            // BOX: item 900003 has nothing separated in series 1 (lots L1, then L2) and 3 separated in series 2, left
            // for ConferirItemJob.
            Preparar("BOX", Retirar, "LoteProduto", "L1");
            Itens(("1", "900003", "P003", "L1", 3), ("1", "900003", "P003", "L2", 3), ("2", "900003", "P003", null, 3));
            Separacao(("12347", "900003", 0));
            Separacao("2", "NP", ("12347", "900003", 3));
            RetirarItemBoxJob.Execute();
            // There are two posts, for lots L1 and L2 of series 1; series 2, with 3 separated, is
            // not posted.
            Assert.Equal(2, Posts(Retirar).Length);
            // The series 1 separation row becomes ME because its L1 post failed, even though L2
            // posted.
            Assert.Equal(new[] { "900003 ME Recusado", "900003 NP " }, Linhas("CONF_SEPARACAO", "CS"));
        }

        [Fact]
        public void RetirarItem_RejeicaoMarcaME_NasDuasVersoes()
        {
            Preparar("", Retirar);
            FaltaSaldo(("900002", "P002", "L7", 1));
            RetirarItemJob.Execute();
            // A rejected shortfall is reported with the message as observation and an empty
            // related key, and its row becomes ME.
            Assert.Equal(new[] { "38604 900002  38654 38621 Recusado" }, Gravados());
            Assert.Equal(new[] { "900002 ME Recusado" }, Linhas("FALTA_SALDO", "FS"));

            // Preparing again empties the tables and, as the single report expected below shows,
            // also restarts the recorded posts.
            Preparar("BOX", Retirar);
            // Under BOX the same rejection is reached through a separation of 900002 with nothing
            // separated.
            Separacao(("12346", "900002", 0));
            RetirarItemBoxJob.Execute();
            Assert.Equal(new[] { "38604 900002  38654 38621 Recusado" }, Gravados());
            Assert.Equal(new[] { "900002 ME Recusado" }, Linhas("CONF_SEPARACAO", "CS"));
        }
    }
}
