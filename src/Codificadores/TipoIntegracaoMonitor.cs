using GalraRo.MonitorIntegracaoWMS.Enums;

namespace GalraRo.MonitorIntegracaoWMS.Codificadores
{
    public enum TipoIntegracaoMonitor
    {
        Entrada = OperacaoIntegracaoSistema.CadastroMotivoAcertoEstoque
    }

    public enum TipoIntegracaoEntrada
    {
        WMS = TpoIntegracao.WmsUtilizaIntegracao
    }

    public enum Tipo_OIntegracao
    {
        TipoOperacaoSaldoE = TpoIntegracao.TpoParaEntradaPorTransferencia,
        TipoOperacaoSaldoS = TpoIntegracao.TpoParaSaidaPorTransferência
    }
}
