/*
 * Pairs a barcode with a product code and a quantity.
 */
namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class EmbalagemViewModel
    {
        public string CodigoDeBarras { get; set; }
        public string CodigoProduto { get; set; }
        public double Quantidade { get; set; }
    }
}
