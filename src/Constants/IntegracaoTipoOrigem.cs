using GalraRo.MonitorIntegracaoWMS.Enums;

namespace GalraRo.MonitorIntegracaoWMS.Constants
{
    public static class IntegracaoTipoOrigem
    {
        public const int T_TipoDeposito = (int)OperacaoIntegracaoSistema.CadastroTipoEstoqueDepositante;
    }

    public enum IntegracaoSistema
    {
        ERP = CodigoDadoAdicional.WmsTipoDeEstoqueDisponivel
    }
}
