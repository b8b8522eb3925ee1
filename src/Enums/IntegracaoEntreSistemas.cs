/*
 * Fixed numeric codes for integration groups, situations, target systems and operations, plus a
 * small separate set of integration kinds. Several members are aliases that share another member's
 * value, so each pair compares equal and converts to the same number.
 */
using System.Runtime.Remoting.Messaging;

namespace GalraRo.MonitorIntegracaoWMS.Enums
{
    public enum IntegracaoEntreSistemas
    {
        TiposDeIntegracao = 38601,
        OperacoesDeIntegracao = 38602,
        SituacaoDeIntegracao = 38603
    }

    public enum SituacaoIntegracaoSistema
    {
        PendenteEnvio = 38618,
        Enviado = 38619,
        ProcessadoComSucesso = 38620,
        ProcessadoComErro = 38621,
        /// <summary>
        /// Processado and ProcessadoComSucesso are both 38620, so ToString on that value may give
        /// either name.
        /// </summary>
        Processado = ProcessadoComSucesso
    }
    
    public enum TipoIntegracaoSistema
    {
        Wms = 38604,
        Roteirizador = 39733,
        VTEX = 38729,
        CiaShop = 38730,
        SkyHub = 38731,
        Tray_Corp = 39215,
        Tray_Varejo = 39338,
        Ideris = 39598,
        REST_GalraRo = 39664,
        Integrador_de_Terceiros = 39779,
        /// <summary>
        /// WmsInovatech is another name for the value 38604, so it cannot be told apart from Wms at
        /// run time.
        /// </summary>
        WmsInovatech = Wms
    }

    public enum OperacaoIntegracaoSistema
    {
        CadastroUnidadeMedida = 38605,
        CadastroUnidadeCarga = 38606,
        CadastroUnidadeAcondicionamento = 38607,
        CadastroTipoEstoque = 38608,
        CadastroTipoEstoqueDepositante = 38609,
        CadastroClasseProduto = 38610,
        CadastroProduto = 38611,
        CadastroEmbalagem = 38612,
        CadastroMotivoAcertoEstoque = 38613,
        RegistroBatimentoSaldo = 38614,
        RegistroInventario = 38615,
        RegistroDocumentoEntrada = 38616,
        ProcessoConfirmacaoEntrada = 38617,
        CancelamentoPedido = 38658,
        BaixaSaldo = 38657,
        RetornoNotaVenda = 38656,
        ConfirmacaoSeparacaoNotaSaida = 38655,
        ConfirmacaoSeparacaoPedidoVenda = 38654,
        ConferenciaNotaSaida = 38653,
        ConferenciaPedidoVenda = 38652,
        ConferenciaEntrada = 38650,
        /// <summary>
        /// These three aliases reuse 38616, 38658 and 38656, so code that switches on the operation
        /// cannot have separate cases for an alias and its original.
        /// </summary>
        DocumentoEntradaIncluido = RegistroDocumentoEntrada,
        MondagemExcluida = CancelamentoPedido,
        PedidoVendaAguardandoFaturamento = RetornoNotaVenda
    }

    public enum TipoDeIntegracao
    {
        TpO = 158,
        Unidade = 64,
        Cliente = 2121,
        Filial = 2124,
    }

}
