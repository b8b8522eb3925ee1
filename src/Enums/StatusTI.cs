/*
 * Integration status values 0 through 4, each tagged with a short code in its Description
 * attribute, and Erro reuses value 2.
 */
using System.ComponentModel;

namespace GalraRo.MonitorIntegracaoWMS.Enums
{
    public enum StatusTI
    {
        [Description("NP")]
        NaoProcesadoWMS = 0,
        [Description("P")]
        ProcessadoWMS = 1,
        [Description("ER")]
        ProcessadoComErroWMS = 2,
        [Description("ME")]
        ProcessadoComErroMU = 3,
        [Description("MP")]
        ProcessadoMU = 4,
        [Description("ER")]
        Erro = ProcessadoComErroWMS
    }
}
