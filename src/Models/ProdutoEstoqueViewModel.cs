/*
 * Describes a product for stock: codes, description, weights, status, class, minimum sale
 * quantity, packagings and up to four units.
 */
using System.Collections.Generic;

namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class ProdutoEstoqueViewModel
    {
        public string Codigo { get; set; }
        public string Referencia { get; set; }
        public string Descricao { get; set; }
        public double PesoLiquido { get; set; }
        public double PesoBruto { get; set; }
        public string Status { get; set; }
        public string CodigoClasse { get; set; }
        public double QuantidadeMinimaVenda { get; set; }
        public IList<EmbalagemViewModel> Embalagens { get; set; }
        /// <summary>
        /// Units 2 to 4 each carry a conversion factor below; unit 1 has none.
        /// </summary>
        public int OidUnidade1 { get; set; }
        public int OidUnidade2 { get; set; }
        public int OidUnidade3 { get; set; }
        public int OidUnidade4 { get; set; }
        public double FatorConversaoUnidade2 { get; set; }
        public double FatorConversaoUnidade3 { get; set; }
        public double FatorConversaoUnidade4 { get; set; }
    }
}
