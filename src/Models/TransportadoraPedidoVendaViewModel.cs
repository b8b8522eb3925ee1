/*
 * Names a carrier and its CPF or CNPJ tax number.
 */
namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class TransportadoraPedidoVendaViewModel
    {
        public virtual string Nome { get; set; }
        public virtual string CpfCnpj { get; set; }
    }
}
