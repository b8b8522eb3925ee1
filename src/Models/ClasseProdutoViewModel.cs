/*
 * Carries a product class as an id, a code and a description.
 */
namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class ClasseProdutoViewModel
    {
        public int Id { get; set; }
        public string Codigo { get; set; }
        public string Descricao { get; set; }
    }
}
