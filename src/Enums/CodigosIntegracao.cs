namespace GalraRo.MonitorIntegracaoWMS.Enums
{
    /// <summary>
    /// Integrator codes passed where an int is expected; the same numbers as TipoIntegracaoSistema
    /// and TipoDeIntegracao.
    /// </summary>
    public static class IntegracaoEnum
    {
        public const int DocumentoEntrada = (int)TipoIntegracaoSistema.Wms;
        public const int Saida = (int)TipoIntegracaoSistema.Wms;
        public const int EntradaManual = (int)TipoDeIntegracao.Filial;
    }

    public enum EntidadeEnum
    {
        Deposito = TipoDeIntegracao.Filial,
        TipoEstoque = CodigoDadoAdicional.WmsTipoDeEstoqueDisponivel,
        DocumentoSaida = OperacaoIntegracaoSistema.ConferenciaPedidoVenda,
        DocumentoSaidaItens = OperacaoIntegracaoSistema.ConferenciaNotaSaida
    }

    /// <summary>
    /// Outbound document types; P is an order (pedido).
    /// </summary>
    public enum TipoSaidaEnum
    {
        P
    }

    public enum TipoIntegracaoEnum
    {
        ClasseProduto = TipoIntegracaoSistema.Wms,
        IntegracaoInicial = OperacaoIntegracaoSistema.ConferenciaPedidoVenda
    }

    /// <summary>
    /// The idTipoErro of ControleIntegracaoWriter.Save; every other call passes 0.
    /// </summary>
    public static class EnumLogTipo
    {
        public const int Info = 0;
    }

    public enum Funcionalidades
    {
        IntegracaoProduto = TipoIntegracaoSistema.Wms
    }

    public enum ProgramaIntegracao
    {
        Galraro = TipoDeIntegracao.Unidade
    }

    public enum IntegracaoCodigoEntidade
    {
        UnidadeMedida = OperacaoIntegracaoSistema.CadastroUnidadeMedida,
        Embalagem = OperacaoIntegracaoSistema.CadastroEmbalagem
    }

    public enum Operacao
    {
        Integracao = SituacaoIntegracaoSistema.ProcessadoComErro,
        INSERT = 0
    }

    public enum TipoIntegracao
    {
        TipoOperacao = TipoIntegracaoSistema.Wms,
        ENTRADA = SituacaoIntegracaoSistema.ProcessadoComErro
    }
}
