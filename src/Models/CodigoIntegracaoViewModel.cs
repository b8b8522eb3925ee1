/*
 * Holds one mapping row, linking an MU code and a partner code under an integration type and an
 * additional-data code.
 */
namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class CodigoIntegracaoViewModel
    {
        public int TipoIntegracao { get; set; }
        public int CodigoMu { get; set; }
        public string CodigoParceiro { get; set; }
        public int CodigoDadoAdicional { get; set; }
    }
}
