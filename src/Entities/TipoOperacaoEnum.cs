/*
 * Gives the single Inclusao operation the numeric value of
 * OperacaoIntegracaoSistema.CadastroClasseProduto.
 */
using GalraRo.MonitorIntegracaoWMS.Enums;

namespace GalraRo.MonitorIntegracaoWMS.Entities
{
    public enum TipoOperacaoEnum
    {
        Inclusao = OperacaoIntegracaoSistema.CadastroClasseProduto
    }
}
