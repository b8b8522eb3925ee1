/*
 * Carries a single address classification, holding only its name.
 */
namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class ClassificacaoEnderecoViewModel
    {
        public string Nome { get; set; }
    }
}
