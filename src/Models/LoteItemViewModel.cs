/*
 * Records a lot's code, quantity and internal lot text.
 */
namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class LoteItemViewModel
    {
        public int Codigo { get; set; }
        public double Quantidade { get; set; }
        public string LoteInterno { get; set; }
    }
}
