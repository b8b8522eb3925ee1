/*
 * Groups the items of one load under its load number.
 */
using System.Collections.Generic;

namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class CargaViewModel
    {
        public int NumeroCarga { get; set; }
        public IList<ItemCargaViewModel> Itens { get; set; }
    }
}
