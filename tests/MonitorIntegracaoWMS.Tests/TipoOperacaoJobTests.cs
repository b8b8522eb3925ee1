// Job TPO (TipoOperacaoJob): operation types into TB_WMSINTERF_MOTIVOS_ACERTO with their sign, and its 'ER' rows reported.
using Dapper;
using GalraRo.MonitorIntegracaoWMS.Jobs;
using System;
using System.Linq;
using Xunit;

namespace GalraRo.MonitorIntegracaoWMS.Tests
{
    [Collection("Ambiente")]
    public class TipoOperacaoJobTests
    {
        private readonly Ambiente ambiente;

        public TipoOperacaoJobTests(Ambiente ambiente)
        {
            this.ambiente = ambiente;
        }

        /// <summary>
        /// Reads each row through Dapper's dynamic members and sorts ordinally, so the comparison
        /// does not depend on insertion order.
        /// </summary>
        private static string[] Linhas()
        {
            using (var banco = Ambiente.Banco())
                return banco.Query("SELECT MA_CODIGO, MA_DESCRICAO, MA_OPERACAO, STATUS FROM TB_WMSINTERF_MOTIVOS_ACERTO")
                    .Select(l => $"{l.MA_CODIGO}|{l.MA_DESCRICAO}|{l.MA_OPERACAO}|{l.STATUS}").OrderBy(l => l, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Fields are joined with single spaces, so an empty ChavePrimariaRelacionada shows as two
        /// spaces in a row.
        /// </summary>
        private string[] Gravados() => ambiente.Posts("controleintegracao/gravar")
            .Select(p => $"{p["OidIntegracao"]} {p["ChavePrimaria"]} {p["ChavePrimariaRelacionada"]} {p["OidOperacao"]} {p["OidStatus"]} {p["Observacao"]}").ToArray();

        [Fact]
        public void TipoOperacao_GravaComSinal_SemSinalReporta()
        {
            // Five operation types with different HierarquiaMascara values; only type 103 has an
            // obterIntegracao entry.
            ambiente.Dados(new
            {
                listas = new
                {
                    tipoOperacao = new[] {
                        new { Oid = 101, Codigo = "AJE", Nome = "Ajuste de entrada", HierarquiaMascara = "1.01" },
                        new { Oid = 102, Codigo = "AJS", Nome = "Ajuste de saida", HierarquiaMascara = "2.01" },
                        new { Oid = 103, Codigo = "TRS", Nome = "Transferencia de saida com nome longo demais", HierarquiaMascara = "9.01" },
                        new { Oid = 104, Codigo = "TRE", Nome = "Transferencia de entrada", HierarquiaMascara = "9.02" },
                        new { Oid = 105, Codigo = "BAL", Nome = "Balanco", HierarquiaMascara = "4.01" } }
                },
                obterIntegracao = new[] { new { tipoOperacao = 103, tpOIntegracao = 19394, valor = "55" } }
            });
            ambiente.Iniciar();
            Ambiente.LimparTabelas("TB_WMSINTERF_MOTIVOS_ACERTO");
            TipoOperacaoJob.Execute();

            // Every type that gets a sign is written as 'NP' with "+" or "-". The 44-character
            // name of TRS is cut to its first 40 characters.
            Assert.Equal(new[] { "AJE|Ajuste de entrada|+|NP", "AJS|Ajuste de saida|-|NP", "TRE|Transferencia de entrada|+|NP", "TRS|Transferencia de saida com nome longo de|-|NP" }, Linhas());
            // BAL's mask 4.01 gives no sign, so BAL is not written and is reported with status 2
            // and the mask in the message.
            Assert.Equal(new[] { "38604 BAL  38613 2 Tipo operação: Não foi possível obter o sinal para o tipo operação [4.01]" }, Gravados());
        }

        [Fact]
        public void TipoOperacao_ErReportadoEMarcadoME_RecusadoFicaER()
        {
            // Only the control post whose ChavePrimaria is OLD is rejected.
            ambiente.Dados(new { rejeicoes = new[] { new { caminho = "controleintegracao/gravar", campo = "ChavePrimaria", valor = "OLD", mensagem = "Recusado" } } });
            ambiente.Iniciar();
            Ambiente.LimparTabelas("TB_WMSINTERF_MOTIVOS_ACERTO");
            // No tipoOperacao list is given, so only these two 'ER' rows are in the table
            // afterwards; OLD has a NULL DESC_ERRO.
            using (var banco = Ambiente.Banco())
                banco.Execute("INSERT INTO TB_WMSINTERF_MOTIVOS_ACERTO (MA_CODIGO, MA_DESCRICAO, MA_OPERACAO, STATUS, DESC_ERRO) VALUES (@c, @d, @o, 'ER', @e)",
                    new[] { new { c = "AJE", d = "Ajuste", o = "+", e = "Motivo recusado" }, new { c = "OLD", d = "Antigo", o = "-", e = (string)null } });
            TipoOperacaoJob.Execute();

            // A NULL DESC_ERRO is posted as an empty Observacao. The accepted report turns AJE to
            // 'ME', while the rejected one leaves OLD in 'ER'.
            Assert.Equal(new[] { "38604 AJE  38613 3 Motivo recusado", "38604 OLD  38613 3 " }, Gravados());
            Assert.Equal(new[] { "AJE|Ajuste|+|ME", "OLD|Antigo|-|ER" }, Linhas());
        }
    }
}
