using GalraRo.MonitorIntegracaoWMS.Enums;

namespace GalraRo.MonitorIntegracaoWMS.Business
{
    public static class Instalacao
    {
        public const int BOX_MU = (int)TipoDeIntegracao.Filial;
    }

    public static class Depositante
    {
        public const int BOX_ESTOQUES = (int)OperacaoIntegracaoSistema.CadastroTipoEstoqueDepositante;
    }

    public enum MU_CodigoDepositante
    {
        BOX_MU = CodigoDadoAdicional.WmsTipoDeEstoqueDisponivel
    }

    public enum EnumView
    {
        Tipo_Estoque_Depositante = TipoIntegracaoSistema.Wms
    }
}
