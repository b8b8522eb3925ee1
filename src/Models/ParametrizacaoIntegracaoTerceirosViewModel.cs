/*
 * Holds one parameter value for an integrator, with its name and internal name.
 */
namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class ParametrizacaoIntegracaoTerceirosViewModel
    {
        public int OidIntegrador { get; set; }
        public string NomeParametro { get; set; }
        public string NomeInternoParametro { get; set; }
        public string Valor { get; set; }
        public int Id { get; set; }
    }
}
