/*
 * Fixed numeric codes grouped into four enums covering additional data, integration flags, unit
 * kinds and an additional-data code.
 */
namespace GalraRo.MonitorIntegracaoWMS.Enums
{
    public enum TipoDadoAdicional
    {
        WmsCodigoIntegracao = 38588
    }

    public enum TpoIntegracao
    {
        WmsUtilizaIntegracao = 38587,
        WmsUsadoComoMotivoAjuste = 38586,
        TpoParaEntradaPorTransferencia = 19394,
        TpoParaSaidaPorTransferência = 31836
    }

    public enum TipoUnidade
    {
        UnidadeCarga = 38593,
        UnidadeAcondicionamento = 38592,
        UnidadeMedida = 38591
    }

    public enum CodigoDadoAdicional
    {
        WmsTipoDeEstoqueDisponivel = 38599
    }
}
