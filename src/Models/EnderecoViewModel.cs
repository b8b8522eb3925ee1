/*
 * Carries one address, with street, number, complement, district, postal code and city name, plus
 * a list of classifications.
 */
using System.Collections.Generic;

namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class EnderecoViewModel
    {
        public int Codigo { get; set; }
        public string Bairro { get; set; }
        public string Cep { get; set; }
        public string NomeCidade { get; set; }
        public string Rua { get; set; }
        public string Numero { get; set; }
        public string Complemento { get; set; }
        public IList<ClassificacaoEnderecoViewModel> Classificacoes { get; set; }
    }
}
