// Job CLP (ClasseProdutoJob): product classes into TB_WMSINTERF_CLASSE_PRODUTO, and its 'ER' rows reported.
using Dapper;
using GalraRo.MonitorIntegracaoWMS.Jobs;
using System.Linq;
using Xunit;

namespace GalraRo.MonitorIntegracaoWMS.Tests
{
    /// <summary>
    /// xUnit does not run the classes of the "Ambiente" collection in parallel, so they do not
    /// compete over the shared data and tables.
    /// </summary>
    [Collection("Ambiente")]
    public class ClasseProdutoJobTests
    {
        private readonly Ambiente ambiente;

        public ClasseProdutoJobTests(Ambiente ambiente)
        {
            this.ambiente = ambiente;
        }

        /// <summary>
        /// Sets the INTEGRACAO_CLASSE_PRODUTO_ENVIAR_CLASSE parameter and serves two classes whose
        /// code and description carry padding. It then starts the program and empties the class
        /// table, so each test sees only the rows it writes.
        /// </summary>
        private void Preparar(string enviarClasse)
        {
            ambiente.Dados(new
            {
                parametros = new[] { new { oidIntegrador = 38604, nomeInterno = "INTEGRACAO_CLASSE_PRODUTO_ENVIAR_CLASSE", valor = enviarClasse } },
                listas = new
                {
                    classeProduto = new[] {
                        new { Id = 7, Codigo = " 01 ", Descricao = "Bebidas  " },
                        new { Id = 8, Codigo = "01.02", Descricao = "Refrigerantes" } }
                }
            });
            ambiente.Iniciar();
            Ambiente.LimparTabelas("TB_WMSINTERF_CLASSE_PRODUTO");
        }

        /// <summary>
        /// Returns rows as code|description|status|error|ERP code, sorted ordinally. Under that
        /// order "01.02|…" comes before "01|…" because '.' sorts below '|', and the expected arrays
        /// rely on it.
        /// </summary>
        private static string[] Linhas()
        {
            using (var banco = Ambiente.Banco())
                return banco.Query("SELECT CP_CODIGO, CP_DESCRICAO, STATUS, DESC_ERRO, COD_ERP FROM TB_WMSINTERF_CLASSE_PRODUTO")
                    .Select(l => $"{l.CP_CODIGO}|{l.CP_DESCRICAO}|{l.STATUS}|{l.DESC_ERRO}|{l.COD_ERP}").OrderBy(l => l, System.StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void ClasseProduto_EnviadaDuasVezes_FicaUmaLinhaPorCodigo()
        {
            Preparar("S");
            ClasseProdutoJob.Execute();
            ClasseProdutoJob.Execute();

            // Codes and descriptions arrive trimmed (" 01 " becomes "01", "Bebidas  " becomes
            // "Bebidas") and COD_ERP repeats the code. The second run leaves one row per code
            // instead of adding rows, and sending reports nothing.
            Assert.Equal(new[] { "01.02|Refrigerantes|NP||01.02", "01|Bebidas|NP||01" }, Linhas());
            Assert.Empty(ambiente.Posts("controleintegracao/gravar"));
        }

        [Fact]
        public void ClasseProduto_ErReportadoEMarcadoME_SemEnvioNadaGrava()
        {
            Preparar("N");
            using (var banco = Ambiente.Banco())
                banco.Execute("INSERT INTO TB_WMSINTERF_CLASSE_PRODUTO (CP_CODIGO, CP_DESCRICAO, STATUS, DESC_ERRO, COD_ERP) VALUES (@c, @d, 'ER', @e, @c)",
                    new { c = "99", d = "Antiga", e = "Classe recusada" });
            ClasseProdutoJob.Execute();

            // With sending off, the run only handles the inserted 'ER' row: it moves to 'ME' and
            // keeps its DESC_ERRO.
            Assert.Equal(new[] { "99|Antiga|ME|Classe recusada|99" }, Linhas());
            // There is one report: integration 38604, key 99, an empty related key (hence the
            // double space), operation 2, status 38610, and DESC_ERRO as observation.
            Assert.Equal(new[] { "38604 99  2 38610 Classe recusada" }, ambiente.Posts("controleintegracao/gravar")
                .Select(p => $"{p["OidIntegracao"]} {p["ChavePrimaria"]} {p["ChavePrimariaRelacionada"]} {p["OidOperacao"]} {p["OidStatus"]} {p["Observacao"]}"));
        }
    }
}
