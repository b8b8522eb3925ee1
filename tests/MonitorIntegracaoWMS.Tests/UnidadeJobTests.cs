// Job UND (UnidadeJob): units into TB_WMSINTERF_UC, _UA and _UNIDADE_MEDIDA, and the 'ER' rows of all three reported.
using Dapper;
using GalraRo.MonitorIntegracaoWMS.Jobs;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace GalraRo.MonitorIntegracaoWMS.Tests
{
    [Collection("Ambiente")]
    public class UnidadeJobTests
    {
        private readonly Ambiente ambiente;

        public UnidadeJobTests(Ambiente ambiente)
        {
            this.ambiente = ambiente;
        }

        /// <summary>Each row of the table as its columns joined by spaces, sorted.</summary>
        private static string[] Linhas(string tabela, string colunas)
        {
            // Values are joined as they come, so NULL and empty strings both print as nothing,
            // leaving a trailing space when the last column is empty.
            using (var banco = Ambiente.Banco())
                return banco.Query($"SELECT {colunas} FROM TB_WMSINTERF_{tabela}")
                    .Select(l => string.Join(" ", ((IDictionary<string, object>)l).Values)).OrderBy(l => l, System.StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Leaves out OidIntegracao and puts single spaces between fields, so an empty related key
        /// shows as two spaces.
        /// </summary>
        private string[] Gravados() => ambiente.Posts("controleintegracao/gravar")
            .Select(p => $"{p["ChavePrimaria"]} {p["ChavePrimariaRelacionada"]} {p["OidOperacao"]} {p["OidStatus"]} {p["Observacao"]}").ToArray();

        [Fact]
        public void Unidade_Box_GravaPorTipoEFilial_SemDeParaReporta()
        {
            // BOX mode with three units: unit 10 lists three unit types, while units 11 and 12
            // list one each. Unit 12 has no type-64 DE/PARA entry, and type 2124 maps branches 1
            // and 2.
            ambiente.Dados(new
            {
                parametros = new[] { new { oidIntegrador = 38604, nomeInterno = "VERSAO_WMS_INOVATECH", valor = "BOX" } },
                listas = new
                {
                    unidade = new[] {
                        new { Codigo = 10, Nome = "CAIXA COM VINTE E QUATRO", ListaTipoUnidade = new[] { 38593, 38592, 38591 } },
                        new { Codigo = 11, Nome = "UNIDADE", ListaTipoUnidade = new[] { 38591 } },
                        new { Codigo = 12, Nome = "SEM DE/PARA", ListaTipoUnidade = new[] { 38591 } } },
                    codigoIntegracao = new[] {
                        new { TipoIntegracao = 64, CodigoMu = 10, CodigoParceiro = "CX", CodigoDadoAdicional = 100001 },
                        new { TipoIntegracao = 64, CodigoMu = 11, CodigoParceiro = "UN", CodigoDadoAdicional = 100001 },
                        new { TipoIntegracao = 2124, CodigoMu = 1, CodigoParceiro = "1", CodigoDadoAdicional = 100001 },
                        new { TipoIntegracao = 2124, CodigoMu = 2, CodigoParceiro = "2", CodigoDadoAdicional = 100001 } }
                }
            });
            ambiente.Iniciar();
            Ambiente.LimparTabelas("TB_WMSINTERF_UC", "TB_WMSINTERF_UA", "TB_WMSINTERF_UNIDADE_MEDIDA");
            UnidadeJob.Execute();

            // Only unit 10, with its extra types, reaches UC and UA, both with code 0 and COD_ERP
            // "CX" from DE/PARA.
            Assert.Equal(new[] { "0 CAIXA COM VINTE E QUATRO NP CX" }, Linhas("UC", "UC_CODIGO, UC_DESCRICAO, STATUS, COD_ERP"));
            // The UA description is cut to its first 20 characters, "CAIXA COM VINTE E QU".
            Assert.Equal(new[] { "0 CAIXA COM VINTE E QU NP CX" }, Linhas("UA", "UA_CODIGO, UA_DESCRICAO, STATUS, COD_ERP"));
            // Each mapped unit gets one row per branch: deposit 1 or 2 from the 2124 entries,
            // depositor 1, 3 decimal places, the unit code as COD_ERP, the branch as deposit ERP
            // code, and an empty depositor ERP code.
            Assert.Equal(new[] { "1 1 CX CAIXA COM VINTE E QUATRO 3 NP 10 1 ", "1 1 UN UNIDADE 3 NP 11 1 ", "2 1 CX CAIXA COM VINTE E QUATRO 3 NP 10 2 ", "2 1 UN UNIDADE 3 NP 11 2 " },
                Linhas("UNIDADE_MEDIDA",
                "UM_COD_DEPOSITO, UM_COD_DEPOSITANTE, UM_UNIDADE_MEDIDA, UM_DESCRICAO, UM_CASA_DECIMAL, STATUS, COD_ERP, UM_COD_DEPOSITO_ERP, UM_COD_DEPOSITANTE_ERP"));
            var semDePara = "Código do parceiro não encontrado na tabela DE/PARA. (Tipo de integração: 64 - Código MU: 12)";
            // Unit 12 is reported four times: twice with an empty related key and once for each of
            // branches 1 and 2, all with operation 38605 and the same message.
            Assert.Equal(new[] { $"12  38605 38621 {semDePara}", $"12 1 38605 38621 {semDePara}", $"12  38605 38621 {semDePara}", $"12 2 38605 38621 {semDePara}" }, Gravados());
        }

        [Fact]
        public void Unidade_ErReportadoEMarcadoME_SeOControleAceita()
        {
            // Only the control post whose ChavePrimaria is PC is rejected.
            ambiente.Dados(new { rejeicoes = new[] { new { caminho = "controleintegracao/gravar", campo = "ChavePrimaria", valor = "PC", mensagem = "Recusado" } } });
            ambiente.Iniciar();
            Ambiente.LimparTabelas("TB_WMSINTERF_UC", "TB_WMSINTERF_UA", "TB_WMSINTERF_UNIDADE_MEDIDA");
            using (var banco = Ambiente.Banco())
            {
                // Every UC and UA row has code 0, as the import writes them; pending rows beside the 'ER' ones stay pending.
                banco.Execute("INSERT INTO TB_WMSINTERF_UC (UC_CODIGO, UC_DESCRICAO, STATUS, DESC_ERRO, COD_ERP) VALUES (0, @d, @s, @e, @c)",
                    new[] { new { d = "PALETE", s = "ER", e = "UC recusada", c = "PL" }, new { d = "FARDO", s = "NP", e = "", c = "FD" } });
                banco.Execute("INSERT INTO TB_WMSINTERF_UA (UA_CODIGO, UA_DESCRICAO, STATUS, DESC_ERRO, COD_ERP) VALUES (0, @d, @s, @e, @c)",
                    new[] { new { d = "PACOTE", s = "ER", e = "UA recusada", c = "PC" }, new { d = "SACO", s = "ER", e = "UA aceita", c = "SC" }, new { d = "FARDO", s = "NP", e = "", c = "FD" } });
                banco.Execute(@"INSERT INTO TB_WMSINTERF_UNIDADE_MEDIDA (UM_COD_DEPOSITO, UM_COD_DEPOSITANTE, UM_UNIDADE_MEDIDA, STATUS, DESC_ERRO, COD_ERP, UM_COD_DEPOSITO_ERP, UM_COD_DEPOSITANTE_ERP)
                    VALUES (1, 1, @u, 'ER', @e, @c, '7', '')", new { u = "KG", e = "UM recusada", c = "13" });
            }
            UnidadeJob.Execute();

            // UC rows are reported with 38606, UA rows with 38607 and unit-of-measure rows with
            // 38605. The UM row is keyed by its COD_ERP, with its deposit ERP code "7" as related
            // key.
            Assert.Equal(new[] { "PL  38606 38621 UC recusada", "PC  38607 38621 UA recusada", "SC  38607 38621 UA aceita", "13 7 38605 38621 UM recusada" }, Gravados());
            // Each accepted report turns its row to 'ME', while the untouched FD rows stay 'NP'.
            Assert.Equal(new[] { "FD NP", "PL ME" }, Linhas("UC", "COD_ERP, STATUS"));
            // PC's report was rejected, so that UA row stays 'ER', while SC, also 'ER' before,
            // becomes 'ME'.
            Assert.Equal(new[] { "FD NP", "PC ER", "SC ME" }, Linhas("UA", "COD_ERP, STATUS"));
            Assert.Equal("ME", Linhas("UNIDADE_MEDIDA", "STATUS").Single());
        }
    }
}
