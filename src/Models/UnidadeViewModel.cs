/*
 * Describes a unit by code, name and abbreviation, with a list of unit type numbers.
 */
using System.Collections.Generic;

namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class UnidadeViewModel
    {
        public int Codigo { get; set; }

        public string Nome { get; set; }

        public string Sigla { get; set; }

        public List<int> ListaTipoUnidade { get; set; }
    }
}
