/*
 * Describes one line of an incoming document, with its product in stock form, quantity, price and
 * lot breakdown.
 */
using System.Collections.Generic;

namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class ItemDocumentoEntradaViewModel
    {
        public int Id { get; set; }
        public ProdutoEstoqueViewModel Produto { get; set; }
        public string Codigo { get; set; }
        public double Quantidade { get; set; }
        public double Preco { get; set; }
        public IList<LoteItemViewModel> Lotes { get; set; }

    }
}
