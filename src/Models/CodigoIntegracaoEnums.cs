/*
 * Gives the Models code its own names for values of the Enums namespace: one enum member and two
 * int constants taken from enum casts.
 */
using GalraRo.MonitorIntegracaoWMS.Enums;

namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public enum TipoDadoAdicionalIntegracaoEnum
    {
        CodigoParceiro = TipoDadoAdicional.WmsCodigoIntegracao
    }

    public static class TipoIntegracaoOidEnum
    {
        public const int DE_PARA = (int)TipoIntegracaoSistema.Wms;
    }

    public static class StatusIntegracaoOidEnum
    {
        public const int EM_ERRO = (int)SituacaoIntegracaoSistema.ProcessadoComErro;
    }
}
