/*
 * Drives the product, balance, stock-adjustment and stock write-off jobs against the shared
 * Ambiente fixture. Each test empties its interface tables, seeds rows through Inserir, and loads
 * the API answers, DE/PARA codes and rejections through Dados or ambiente.Dados. It then runs one
 * job's Execute and compares the table contents from Linhas and the captured request bodies from
 * Posts. Dados must come before Execute because it ends with ambiente.Iniciar, which starts the
 * environment on the data just given. Rows are compared as '|'-joined strings, so any change in a
 * selected column's format or order shows up as a changed string.
 */
using Dapper;
using GalraRo.MonitorIntegracaoWMS.Jobs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;

namespace GalraRo.MonitorIntegracaoWMS.Tests
{
    /// <summary>
    /// Sharing the Ambiente collection keeps xUnit from running these tests in parallel with the
    /// other classes that use the same database and fake API, and it gives all of them the one
    /// Ambiente instance.
    /// </summary>
    [Collection("Ambiente")]
    public class ProdutoEstoqueJobTests
    {
        private readonly Ambiente ambiente;

        public ProdutoEstoqueJobTests(Ambiente ambiente)
        {
            this.ambiente = ambiente;
        }

        /// <summary>
        /// DE/PARA entries served as the codigoIntegracao list: type 2124 ties branch 101 to
        /// depositor "10" and branch 102 to "20", and type 64 ties unit 10 to "UN". The tests read
        /// them in both directions: depositor "10" in a balance row becomes OidFilial 101 in its
        /// post, and a unit with no type-64 entry, such as 99, is reported instead of written.
        /// </summary>
        private static readonly object[] DePara =
        {
            new { TipoIntegracao = 2124, CodigoMu = 101, CodigoParceiro = "10", CodigoDadoAdicional = 100001 },
            new { TipoIntegracao = 2124, CodigoMu = 102, CodigoParceiro = "20", CodigoDadoAdicional = 100001 },
            new { TipoIntegracao = 64, CodigoMu = 10, CodigoParceiro = "UN", CodigoDadoAdicional = 100001 }
        };

        /// <summary>
        /// Builds one item of the product-by-branch list. Oid picks the depositor through DE/PARA
        /// and is stored as the depositor ERP code. The trailing space in Referencia is kept in the
        /// alternative code but trimmed where it becomes a product key. FatorConversaoUnidade3 of 4
        /// gives the 0.25 quantity per unit seen in the packing rows.
        /// </summary>
        private static object Produto(int oid, string codigo, int unidade, params object[] embalagens) => new
        {
            Oid = oid, QuantidadeEstoqueMinimo = 5, QuantidadeMinimaVenda = 0,
            Produto = new { Codigo = codigo, Referencia = "R" + codigo + " ", Descricao = "Produto " + codigo, PesoLiquido = 1.5, PesoBruto = 2,
                QuantidadeMinimaVenda = 3, OidUnidade1 = unidade, OidUnidade2 = 11, OidUnidade3 = 12, FatorConversaoUnidade3 = 4, Embalagens = embalagens }
        };

        /// <summary>
        /// Loads the movement-key parameter, the DE/PARA list, the product list (empty when null)
        /// and at most one rejection, then restarts the environment. Tests that need other lists
        /// call ambiente.Dados themselves.
        /// </summary>
        private void Dados(string chave, object lista = null, object rejeicao = null)
        {
            ambiente.Dados(new
            {
                parametrosGerais = new[] { new { nomeInterno = "WMS_CHAVE_MOVIMENTACAO", oidItem = 0, valor = chave } },
                listas = new Dictionary<string, object> { ["codigoIntegracao"] = DePara, ["estoqueintegracao/obterprodutofilial"] = lista ?? new object[0] },
                rejeicoes = rejeicao == null ? new object[0] : new[] { rejeicao }
            });
            ambiente.Iniciar();
        }

        private static string[] Linhas(string sql)
        {
            // Column values come in the SELECT's order and are printed with the invariant culture,
            // so 1.5 stays "1.5" whatever the machine's culture, and a NULL column prints as an
            // empty string.
            using (var conexao = Ambiente.Banco())
                return conexao.Query(sql).Select(l => string.Join("|",
                    ((IDictionary<string, object>)l).Values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)))).ToArray();
        }

        /// <summary>
        /// Inserts the rows into the table, one column per property, every value as a parameter.
        /// </summary>
        private static void Inserir<T>(string tabela, params T[] linhas)
        {
            // Column names come from T's property names in declaration order and go straight into
            // the SQL text, while the values are parameters; Dapper runs the statement once per
            // element of linhas.
            var colunas = typeof(T).GetProperties().Select(c => c.Name).ToList();
            using (var conexao = Ambiente.Banco())
                conexao.Execute($"INSERT INTO {tabela} ({string.Join(", ", colunas)}) VALUES (@{string.Join(", @", colunas)})", linhas);
        }

        /// <summary>
        /// Each captured body is reserialized without indentation so the assertions can compare
        /// exact JSON text, property order included.
        /// </summary>
        private string[] Posts(string caminho) => ambiente.Posts(caminho).Select(p => p.ToString(Formatting.None)).ToArray();

        [Fact]
        public void ProdutoFilialEstoque_GravaProdutosEEmbalagensPorCodigoOuReferencia_EReportaOsER()
        {
            // Clearing both tables first keeps rows from an earlier test out of the ordered
            // comparisons below.
            Ambiente.LimparTabelas("TB_WMSINTERF_PRODUTO", "TB_WMSINTERF_EMBALAGENS");
            // A product row already in 'ER' must be reported to the control endpoint on the next
            // run and then show as 'ME', with its other columns untouched.
            Inserir("TB_WMSINTERF_PRODUTO", new { PROD_COD_DEPOSITO = 1, PROD_COD_DEPOSITANTE = 10, PROD_CODIGO = "PX", STATUS = "ER", PROD_COD_DEPOSITANTE_ERP = "5", DESC_ERRO = "Classe" });
            var lista = new[] { Produto(101, "P1", 10, new { CodigoDeBarras = " 789 ", Quantidade = 6 }), Produto(102, "P2", 10) };
            // The empty movement-key parameter writes products keyed by Codigo; the post assertion
            // right after this covers only this first run.
            Dados("", lista);
            ProdutoFilialEstoqueJob.Execute();
            Assert.Equal(new[] { "{\"OidIntegracao\":38604,\"ChavePrimaria\":\"PX\",\"ChavePrimariaRelacionada\":\"5\",\"OidOperacao\":38605,\"OidStatus\":38621,\"IdTipoErro\":0,\"Observacao\":\"Classe\"}" },
                Posts("controleintegracao/gravar"));
            // The second run with "r" keys the same products by trimmed Referencia, adding RP1 and
            // RP2 beside P1 and P2 rather than replacing them.
            Dados("r", lista);
            ProdutoFilialEstoqueJob.Execute();

            // Worked row for P1: depositor 10 from branch 101, alternative code "RP1 " with its
            // space, unit "UN" from unit 10, weights 1.5 and 2, class "A" set by the job, status
            // NP, unit ERP 10 and depositor ERP 101.
            Assert.Equal(new[] { "P1|10|RP1 |Produto P1|UN|1.5|2|A|NP|10|101", "P2|20|RP2 |Produto P2|UN|1.5|2|A|NP|10|102", "PX|10|||||||ME||5",
                    "RP1|10|RP1 |Produto P1|UN|1.5|2|A|NP|10|101", "RP2|20|RP2 |Produto P2|UN|1.5|2|A|NP|10|102" },
                Linhas("SELECT PROD_CODIGO, PROD_COD_DEPOSITANTE, PROD_CODIGO_ALTERNATIVO, PROD_DESCRICAO, PROD_COD_UM, PROD_PESO_LIQ, PROD_PESO_BRUTO, PROD_CLASSE_ABC, STATUS, PROD_COD_UM_ERP, PROD_COD_DEPOSITANTE_ERP FROM TB_WMSINTERF_PRODUTO ORDER BY PROD_CODIGO"));
            // Each product gets a sales-unit row: its Referencia as packing code, quantity 3 from
            // Produto.QuantidadeMinimaVenda, UC 0, 1/4 = 0.25 per unit, and ERP units 12 and 11
            // from OidUnidade3 and OidUnidade2. P1's barcode " 789 " adds a trimmed "789" row of 6
            // with UC 1 and no ERP units.
            Assert.Equal(new[] { "P1|RP1 |3|0|0.25|NP|12|11|101", "P1|789|6|1|1|NP|||101", "P2|RP2 |3|0|0.25|NP|12|11|102",
                    "RP1|RP1 |3|0|0.25|NP|12|11|101", "RP1|789|6|1|1|NP|||101", "RP2|RP2 |3|0|0.25|NP|12|11|102" },
                Linhas("SELECT EMBA_COD_PRODUTO, EMBA_COD_EMBALAGEM, EMBA_QTDE_EMBALAGEM, EMBA_COD_UC, EMBA_QTDE_UC, STATUS, EMBA_COD_UC_ERP, EMBA_COD_UA_ERP, EMBA_COD_DEPOSITANTE_ERP FROM TB_WMSINTERF_EMBALAGENS ORDER BY EMBA_COD_PRODUTO, EMBA_COD_UC"));
        }

        [Fact]
        public void ProdutoFilialEstoque_UnidadeSemDePara_ReportaOProdutoESegueComOsOutros()
        {
            Ambiente.LimparTabelas("TB_WMSINTERF_PRODUTO", "TB_WMSINTERF_EMBALAGENS");
            // Unit 99 has no type-64 DE/PARA entry, so P2 is left out while P1 is still written.
            // The failure is posted twice: once keyed by the unit code with no related key, and
            // once by the product with its branch 102.
            Dados("", new[] { Produto(101, "P1", 10), Produto(102, "P2", 99) });
            ProdutoFilialEstoqueJob.Execute();

            Assert.Equal(new[] { "P1" }, Linhas("SELECT PROD_CODIGO FROM TB_WMSINTERF_PRODUTO"));
            var erro = "Código do parceiro não encontrado na tabela DE/PARA. (Tipo de integração: 64 - Código MU: 99)";
            Assert.Equal(new[] { "99||38605|" + erro, "P2|102|38605|" + erro },
                ambiente.Posts("controleintegracao/gravar").Select(p => $"{p["ChavePrimaria"]}|{p["ChavePrimariaRelacionada"]}|{p["OidOperacao"]}|{p["Observacao"]}"));
        }
        /// <summary>
        /// The shared start of every control post body, up to the opening quote of ChavePrimaria,
        /// so each assertion appends only the key and the rest.
        /// </summary>
        private const string Gravar = "{\"OidIntegracao\":38604,\"ChavePrimaria\":\"";

        /// <summary>
        /// Seeds one 'NP' balance row per product. The first has depositor "10" and stock type
        /// "D1"; the rest have depositor "20" and no stock type. It then runs the balance job with
        /// an optional rejection of its post.
        /// </summary>
        private void Saldos(object rejeicao, params string[] produtos)
        {
            Ambiente.LimparTabelas("TB_WMSINTERF_BATIMENTO_SALDO");
            Inserir("TB_WMSINTERF_BATIMENTO_SALDO", produtos.Select((p, i) => new { BS_COD_DEPOSITO = "1", BS_COD_DEPOSITANTE = i == 0 ? "10" : "20", BS_COD_PRODUTO = p,
                BS_COD_TIPO_ESTOQUE_ERP = i == 0 ? "D1" : null, BS_SALDO_DISPONIVEL = 2.5m, DATA_ATUALIZ = "2024-03-05 10:20:30", STATUS = "NP" }).ToArray());
            Dados("", null, rejeicao);
            BatimentoSaldoJob.Execute();
        }

        [Fact]
        public void BatimentoSaldo_EnviaOsSaldosNPEMarcaP()
        {
            Saldos(null, "P1", "P2");
            // Rows that were sent go from 'NP' to 'P', with DESC_ERRO left empty.
            Assert.Equal(new[] { "P1|P|", "P2|P|" }, Linhas("SELECT BS_COD_PRODUTO, STATUS, DESC_ERRO FROM TB_WMSINTERF_BATIMENTO_SALDO ORDER BY BS_COD_PRODUTO"));
            // Depositor "10" maps back to branch 101 and "20" to 102. A NULL stock type is sent as
            // an empty CodigoDeposito, and the stored update text is sent as an ISO date-time.
            Assert.Equal(new[] { "{\"OidTipoIntegracao\":38604,\"OidFilial\":101,\"CodigoProduto\":\"P1\",\"CodigoDeposito\":\"D1\",\"QuantidadeExterna\":2.5,\"DataAtualizacao\":\"2024-03-05T10:20:30\"}",
                    "{\"OidTipoIntegracao\":38604,\"OidFilial\":102,\"CodigoProduto\":\"P2\",\"CodigoDeposito\":\"\",\"QuantidadeExterna\":2.5,\"DataAtualizacao\":\"2024-03-05T10:20:30\"}" },
                Posts("estoqueIntegracao/gravar"));
        }

        [Fact]
        public void BatimentoSaldo_ErroDaApi_MarcaMEEGravaControle()
        {
            Saldos(new { caminho = "estoqueIntegracao/gravar", mensagem = "Produto inexistente" }, "P1");
            // A rejected post marks the row 'ME' with the API message. It is reported keyed by
            // branch 101, with stock type "D1" as related key, not by the product code.
            Assert.Equal(new[] { "P1|ME|Produto inexistente" }, Linhas("SELECT BS_COD_PRODUTO, STATUS, DESC_ERRO FROM TB_WMSINTERF_BATIMENTO_SALDO"));
            Assert.Equal(new[] { Gravar + "101\",\"ChavePrimariaRelacionada\":\"D1\",\"OidOperacao\":38614,\"OidStatus\":38621,\"IdTipoErro\":0,\"Observacao\":\"Produto inexistente\"}" },
                Posts("controleintegracao/gravar"));
        }

        [Fact]
        public void BatimentoSaldo_FalhaDepoisDeReivindicar_MarcaME()
        {
            Ambiente.LimparTabelas("TB_WMSINTERF_BATIMENTO_SALDO");
            // Four rows that fail after being claimed: P1's post gets an empty 204 answer, P2's
            // depositor "30" maps to branch 5, and P9 appears twice with the same key.
            Inserir("TB_WMSINTERF_BATIMENTO_SALDO", new[] { ("10", "P1"), ("30", "P2"), ("10", "P9"), ("10", "P9") }.Select(s => new { BS_COD_DEPOSITO = "1",
                BS_COD_DEPOSITANTE = s.Item1, BS_COD_PRODUTO = s.Item2, BS_SALDO_DISPONIVEL = 2.5m, DATA_ATUALIZ = "2024-03-05 10:20:30", STATUS = "NP" }).ToArray());
            // Dados is not used here because the DE/PARA list needs the extra entry for depositor
            // "30".
            ambiente.Dados(new
            {
                parametrosGerais = new[] { new { nomeInterno = "WMS_CHAVE_MOVIMENTACAO", oidItem = 0, valor = "" } },
                listas = new Dictionary<string, object> { ["codigoIntegracao"] = DePara.Append(new { TipoIntegracao = 2124, CodigoMu = 5, CodigoParceiro = "30", CodigoDadoAdicional = 100001 }) },
                rejeicoes = new[] { new { caminho = "estoqueIntegracao/gravar", campo = "CodigoProduto", valor = "P1", mensagem = "", status = 204 } }
            });
            ambiente.Iniciar();
            BatimentoSaldoJob.Execute();

            // An empty answer to the post, a branch of 7 or less and a duplicated key each leave the row failed, not claimed.
            Assert.Equal(new[] { "P1|ME|Cannot perform", "P2|ME|Não foi possív", "P9|ME|Atualização da", "P9|ME|Atualização da" },
                Linhas("SELECT BS_COD_PRODUTO, STATUS, LEFT(DESC_ERRO, 14) FROM TB_WMSINTERF_BATIMENTO_SALDO ORDER BY BS_COD_PRODUTO"));
        }

        [Fact]
        public void AcertoEstoque_GruposDoMesmoProdutoEmDocumentosDiferentes_MarcamCadaUmOSeu()
        {
            Ambiente.LimparTabelas("TB_WMSINTERF_ACERTO_SALDO");
            Inserir("TB_WMSINTERF_ACERTO_SALDO", new[] { ("D1", "31/12/2020", 5m), ("D2", "01/01/2021", 3m) }.Select(a => new { AE_COD_DEPOSITO = "1", AE_COD_DEPOSITANTE = "10",
                AE_DOCUMENTO = a.Item1, AE_PRODUTO = "P1", AE_DATA_ACERTO = a.Item2, AE_QTDE = a.Item3, STATUS = "NP" }).ToArray());
            // Two documents for the same product on different days form two groups. The rejection
            // matches only the second group's DataInventario, so D1 becomes 'P' and D2 becomes
            // 'ER' with the API message.
            Dados("", null, new { caminho = "estoqueIntegracao/inseririnventario", campo = "DataInventario", valor = "2021-01-01T00:00:00", mensagem = "Inventario fechado" });
            AcertoEstoqueJob.Execute();

            Assert.Equal(new[] { "D1|P|", "D2|ER|Inventario fechado" }, Linhas("SELECT AE_DOCUMENTO, STATUS, DESC_ERRO FROM TB_WMSINTERF_ACERTO_SALDO ORDER BY AE_DOCUMENTO"));
        }

        private void Acertos(object rejeicao)
        {
            Ambiente.LimparTabelas("TB_WMSINTERF_ACERTO_SALDO");
            // P1 rows with a NULL and an empty lot, plus a negative quantity for P2, check how
            // rows are grouped and summed before posting.
            Inserir("TB_WMSINTERF_ACERTO_SALDO", new[] { ("10", "P1", null, 5m), ("10", "P1", "", 3.5m), ("20", "P2", "L1", -2m) }.Select(a => new { AE_COD_DEPOSITO = "1",
                AE_COD_DEPOSITANTE = a.Item1, AE_PRODUTO = a.Item2, AE_LOTE = a.Item3, AE_DATA_ACERTO = "31/12/2020", AE_QTDE = a.Item4, STATUS = "NP" }).ToArray());
            Dados("", null, rejeicao);
            AcertoEstoqueJob.Execute();
        }

        [Fact]
        public void AcertoEstoque_EnviaOsAcertosSomadosEMarcaP()
        {
            Acertos(null);
            // The two P1 rows fall into one post with lot "" and 5 + 3.5 = 8.5, and every grouped
            // row is marked 'P'. The negative -2 goes through unchanged, and the day/month/year
            // text is sent as an ISO date-time.
            Assert.Equal(new[] { "P1|P|", "P1|P|", "P2|P|" }, Linhas("SELECT AE_PRODUTO, STATUS, DESC_ERRO FROM TB_WMSINTERF_ACERTO_SALDO ORDER BY AE_PRODUTO"));
            Assert.Equal(new[] { "{\"OidFilial\":101,\"CodigoProduto\":\"P1\",\"CodigoLote\":\"\",\"QuantidadeConferida\":8.5,\"DataInventario\":\"2020-12-31T00:00:00\"}",
                    "{\"OidFilial\":102,\"CodigoProduto\":\"P2\",\"CodigoLote\":\"L1\",\"QuantidadeConferida\":-2,\"DataInventario\":\"2020-12-31T00:00:00\"}" },
                Posts("estoqueIntegracao/inseririnventario"));
        }

        [Fact]
        public void AcertoEstoque_ErroDaApi_MarcaEREGravaControle()
        {
            Acertos(new { caminho = "estoqueIntegracao/inseririnventario", campo = "CodigoProduto", valor = "P2", mensagem = "Lote bloqueado" });
            // A rejected adjustment is left in 'ER', not 'ME' as in the balance job. It is
            // reported keyed by the product, with its branch 102 as related key, and P1's rows
            // still become 'P'.
            Assert.Equal(new[] { "P1|P|", "P1|P|", "P2|ER|Lote bloqueado" }, Linhas("SELECT AE_PRODUTO, STATUS, DESC_ERRO FROM TB_WMSINTERF_ACERTO_SALDO ORDER BY AE_PRODUTO"));
            Assert.Equal(new[] { Gravar + "P2\",\"ChavePrimariaRelacionada\":\"102\",\"OidOperacao\":38615,\"OidStatus\":38621,\"IdTipoErro\":0,\"Observacao\":\"Lote bloqueado\"}" },
                Posts("controleintegracao/gravar"));
        }

        private void Baixas(object rejeicao)
        {
            Ambiente.LimparTabelas("TB_WMSINTERF_CONF_BAIXA");
            // Two write-off documents pending as 'NP'; the job posts each one by its reference as
            // NumeroOrdem.
            Inserir("TB_WMSINTERF_CONF_BAIXA", new { CB_REF_DOCUMENTO = "12345", STATUS = "NP" }, new { CB_REF_DOCUMENTO = "12346", STATUS = "NP" });
            Dados("", null, rejeicao);
            AtualizarEstoqueJob.Execute();
        }

        [Fact]
        public void AtualizarEstoque_EnviaAsBaixasEMarcaMP()
        {
            Baixas(null);
            Assert.Equal(new[] { "12345|MP|", "12346|MP|" }, Linhas("SELECT CB_REF_DOCUMENTO, STATUS, DESC_ERRO FROM TB_WMSINTERF_CONF_BAIXA ORDER BY CB_REF_DOCUMENTO"));
            Assert.Equal(new[] { "{\"NumeroOrdem\":\"12345\"}", "{\"NumeroOrdem\":\"12346\"}" }, Posts("notaFiscalSaida/atualizarEstoque"));
            // A success is reported to the control endpoint as well, with OidStatus 38620 and an
            // empty Observacao, one post per document in document order.
            Assert.Equal(new[] { "12345", "12346" }.Select(d => Gravar + d + "\",\"ChavePrimariaRelacionada\":\"\",\"OidOperacao\":38657,\"OidStatus\":38620,\"IdTipoErro\":0,\"Observacao\":\"\"}"),
                Posts("controleintegracao/gravar"));
        }

        [Fact]
        public void AtualizarEstoque_ErroDaApi_MarcaMEEGravaControle()
        {
            Baixas(new { caminho = "notaFiscalSaida/atualizarEstoque", campo = "NumeroOrdem", valor = "12346", mensagem = "Ordem ja baixada" });
            Assert.Equal(new[] { "12345|MP|", "12346|ME|Ordem ja baixada" }, Linhas("SELECT CB_REF_DOCUMENTO, STATUS, DESC_ERRO FROM TB_WMSINTERF_CONF_BAIXA ORDER BY CB_REF_DOCUMENTO"));
            // Index 1 is the second control post, the one for 12346, because 12345 was reported as
            // a success first.
            Assert.Equal(Gravar + "12346\",\"ChavePrimariaRelacionada\":\"\",\"OidOperacao\":38657,\"OidStatus\":38621,\"IdTipoErro\":0,\"Observacao\":\"Ordem ja baixada\"}",
                Posts("controleintegracao/gravar")[1]);
        }
    }
}
