/*
 * Plain data holder with three string properties: Codigo, Nome and DadoAdicionalCompleto.
 */
namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class TipoEstoqueViewModel
    {
        public string Codigo { get; set; }
        public string Nome { get; set; }
        public string DadoAdicionalCompleto { get; set; }
    }
}
