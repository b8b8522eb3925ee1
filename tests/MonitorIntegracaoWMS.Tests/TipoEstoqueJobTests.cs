// Job TPE (TipoEstoqueJob): stock types into TB_WMSINTERF_TIPO_ESTOQUE and _TIPO_ESTOQUE_DEPOSITANTE, in the BOX mode (depositor
// table with TEDID) and the other mode (depositor table without TEDID, as an older database has it), and the 'ER' rows of both.
using Dapper;
using GalraRo.MonitorIntegracaoWMS.Jobs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

namespace GalraRo.MonitorIntegracaoWMS.Tests
{
    [Collection("Ambiente")]
    public class TipoEstoqueJobTests
    {
        private readonly Ambiente ambiente;

        public TipoEstoqueJobTests(Ambiente ambiente)
        {
            this.ambiente = ambiente;
        }

        /// <summary>
        /// Stock types 10 and 20 from the API, "01 DISPONIVEL" (branch 5, depositor 7) for sale from DE/PARA, empty tables,
        /// the depositor table made with or without TEDID, and the job's one-time table check armed again.
        /// </summary>
        private void Preparar(string versao, bool comTedid)
        {
            ambiente.Dados(new
            {
                parametros = new[] { new { oidIntegrador = 38604, nomeInterno = "VERSAO_WMS_INOVATECH", valor = versao } },
                listas = new
                {
                    TipoEstoque = new[] { new { Codigo = "10", Nome = "BLOQUEADO" }, new { Codigo = "20", Nome = "AVARIA" } },
                    codigoIntegracao = new[] {
                        new { TipoIntegracao = 2124, CodigoMu = 5, CodigoParceiro = "01 DISPONIVEL", CodigoDadoAdicional = 38599 },
                        new { TipoIntegracao = 2124, CodigoMu = 5, CodigoParceiro = "7", CodigoDadoAdicional = 100001 } }
                }
            });
            // Iniciar runs before the tables are touched, so the clearing and recreation below are
            // what the job sees.
            ambiente.Iniciar();
            Ambiente.LimparTabelas("TB_WMSINTERF_TIPO_ESTOQUE");
            using (var banco = Ambiente.Banco())
            {
                // The depositor table is dropped and recreated so each test picks its shape; only
                // TEDID differs, and the other columns are the same in both.
                banco.Execute("DROP TABLE TB_WMSINTERF_TIPO_ESTOQUE_DEPOSITANTE");
                banco.Execute("CREATE TABLE TB_WMSINTERF_TIPO_ESTOQUE_DEPOSITANTE (" + (comTedid ? "TEDID INT IDENTITY NOT NULL, " : "")
                    + @"TED_DEPOSITO INT NULL, TED_DEPOSITANTE VARCHAR(20) NULL, TED_CODIGO INT NULL, STATUS VARCHAR(2) NOT NULL, DESC_ERRO VARCHAR(4000) NULL,
                        TED_COD_DEPOSITO_ERP VARCHAR(20) NULL, TED_COD_DEPOSITANTE_ERP VARCHAR(20) NULL, COD_ERP VARCHAR(20) NULL)");
            }
            // The field is found by name through reflection, so renaming it or making it
            // non-static makes GetField return null and this line throw.
            typeof(TipoEstoqueJob).GetField("ValidarIndiceTabela", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
        }

        private static string[] Linhas(string tabela, string colunas)
        {
            // NULL is printed as the word NULL so it can be told apart from an empty string. Rows
            // are sorted ordinally so the result does not depend on the order the table returns
            // them in.
            using (var banco = Ambiente.Banco())
                return banco.Query($"SELECT {colunas} FROM TB_WMSINTERF_{tabela}")
                    .Select(l => string.Join("|", ((IDictionary<string, object>)l).Values.Select(v => v ?? "NULL"))).OrderBy(l => l, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// TEDID and DESC_ERRO are left out so the same expected rows fit both table shapes.
        /// </summary>
        private const string ColunasTed = "TED_DEPOSITO, TED_DEPOSITANTE, TED_CODIGO, STATUS, TED_COD_DEPOSITO_ERP, TED_COD_DEPOSITANTE_ERP, COD_ERP";

        [Fact]
        public void TipoEstoque_Box_ComTedid_GravaTiposEDepositante()
        {
            Preparar("BOX", true);
            TipoEstoqueJob.Execute();

            // Stock types 10 and 20 get codes 1 and 2 in API order. The DE/PARA type "01
            // DISPONIVEL" gets code 3, split into COD_ERP "01" and description "DISPONIVEL", and
            // TE_DEPOSITO_ERP stays NULL.
            Assert.Equal(new[] { "1|1|BLOQUEADO|NP|10|NULL", "1|2|AVARIA|NP|20|NULL", "1|3|DISPONIVEL|NP|01|NULL" },
                Linhas("TIPO_ESTOQUE", "TE_DEPOSITO, TE_CODIGO, TE_DESCRICAO, STATUS, COD_ERP, TE_DEPOSITO_ERP"));
            // In BOX mode, depositor 7 gets one row per type with both ERP columns NULL, and
            // nothing is reported to the control endpoint.
            Assert.Equal(new[] { "1|7|1|NP|NULL|NULL|01", "1|7|2|NP|NULL|NULL|10", "1|7|3|NP|NULL|NULL|20" }, Linhas("TIPO_ESTOQUE_DEPOSITANTE", ColunasTed));
            Assert.Empty(ambiente.Posts("controleintegracao/gravar"));
        }

        [Fact]
        public void TipoEstoque_ForaDoBox_SemTedid_GravaDepositanteEReportaEr()
        {
            Preparar("PADRAO", false);
            using (var banco = Ambiente.Banco())
            {
                // A stock type and a depositor row already in 'ER' must each be reported on this
                // run.
                banco.Execute("INSERT INTO TB_WMSINTERF_TIPO_ESTOQUE (TE_DEPOSITO, TE_CODIGO, TE_DESCRICAO, STATUS, DESC_ERRO, COD_ERP) VALUES (1, 3, @d, 'ER', @e, @c)",
                    new { d = "DISPONIVEL", e = "TE recusado", c = "01" });
                banco.Execute(@"INSERT INTO TB_WMSINTERF_TIPO_ESTOQUE_DEPOSITANTE (TED_DEPOSITO, TED_DEPOSITANTE, TED_CODIGO, STATUS, DESC_ERRO, TED_COD_DEPOSITO_ERP, TED_COD_DEPOSITANTE_ERP, COD_ERP)
                    VALUES (1, @dep, 9, 'ER', @e, '', @c, @c)", new { dep = "7", e = "TED recusado", c = "01" });
            }
            TipoEstoqueJob.Execute();

            // The two 'ER' rows go out with operations 38608 and 38609, each with its DESC_ERRO as
            // Observacao.
            Assert.Equal(new[] { "38604 5 38608 38621 TE recusado", "38604 5 38609 38621 TED recusado" }, ambiente.Posts("controleintegracao/gravar")
                .Select(p => $"{p["OidIntegracao"]} {p["ChavePrimaria"]}{p["ChavePrimariaRelacionada"]} {p["OidOperacao"]} {p["OidStatus"]} {p["Observacao"]}"));
            // Outside BOX, the deposit ERP column is written as an empty string rather than NULL,
            // the depositor ERP column is filled, and the reported depositor row with code 9
            // becomes 'ME'.
            Assert.Equal(new[] { "1|7|1|NP||10|10", "1|7|3|NP||20|20", "1|7|4|NP||01|01", "1|7|9|ME||01|01" }, Linhas("TIPO_ESTOQUE_DEPOSITANTE", ColunasTed));
        }
    }
}
