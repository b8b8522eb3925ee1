/*
 * Holds a product's stock settings for one branch and derives partner codes: the deposit code is
 * fixed, and the depositor code is looked up under the product registration operation.
 */
using Serilog;
using System;

namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class FilialEstoqueViewModel
    {
        public ProdutoEstoqueViewModel Produto { get; set; }
        public int Oid { get; set; }
        public string Codigo { get; set; }
        public double QuantidadeEstoqueMinimo { get; set; }
        public double QuantidadeMinimaVenda { get; set; }
        public int CodigoDepositoParceiro => 1;
        public int CodigoDepositanteParceiro
        {
            get
            {
                // Starts at -1, but int.TryParse overwrites result with 0 whenever parsing fails,
                // so -1 comes back only when GetCodigoParceiro throws. For example, a code of "12"
                // gives 12, while "abc" or null gives 0.
                int result = -1;
                try
                {
                    int.TryParse(GalraRo.MonitorIntegracaoWMS.Main.Integracao.GetCodigoParceiro((int)GalraRo.MonitorIntegracaoWMS.Enums.TipoDeIntegracao.Filial, (int)GalraRo.MonitorIntegracaoWMS.Enums.OperacaoIntegracaoSistema.CadastroProduto, Oid), out result);
                }
                catch (Exception ex)
                {
                    // A lookup failure is logged at Information level and is not rethrown.
                    Log.Information($"Erro ao obter o CodigoDepositanteParceiro - Filial={GalraRo.MonitorIntegracaoWMS.Enums.TipoDeIntegracao.Filial} - CadastroProduto={GalraRo.MonitorIntegracaoWMS.Enums.OperacaoIntegracaoSistema.CadastroProduto} - Oid={Oid} ---> Erro={ex}");
                }
                return result;
            }
        }
    }
}
