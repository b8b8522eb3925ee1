/*
 * Holds two parameter shapes: one keyed by internal name and item code with a query time, and one
 * keyed by item code and item name.
 */
using System;

namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class ParametroViewModel
    {
        public virtual string NomeInterno { get; set; }

        public virtual int CodigoItem { get; set; }

        public virtual string ValorParametro { get; set; }

        public virtual DateTime DataHoraConsulta { get; set; }
    }

    public class ParametroPorCadastroViewModel
    {
        public virtual int CodigoItem { get; set; }

        public virtual string NomeItem { get; set; }

        public virtual string ValorParametro { get; set; }
    }
}
