/*
 * Describes one line of a load: order and item numbers, product, price, quantity and weight, plus
 * its lots, carrier, pickup branch and order header. The load, outgoing document and outgoing
 * invoice models all use it for their lines.
 */
using System.Collections.Generic;

namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class ItemCargaViewModel
    {
        public int NumeroPedido { get; set; }
        public int CodigoItem { get; set; }
        public string CodigoProduto { get; set; }
        public string ReferenciaProduto { get; set; }
        public double Preco { get; set; }
        public double Quantidade { get; set; }
        public double Peso { get; set; }
        public int NumeroCarga { get; set; }
        public string TipoEntrega { get; set; }
        public IList<LoteItemViewModel> Lotes { get; set; }
        public TransportadoraPedidoVendaViewModel Transportadora { get; set; }
        public FilialViewModel FilialRetirada { get; set; }
        public PedidoItemCargaVierwModel Pedido { get; set; }
    }
}
