namespace GalraRo.MonitorIntegracaoWMS.Enums
{
    /// <summary>
    /// Integrator codes passed where an int is expected; the same numbers as TipoIntegracaoSistema.
    /// </summary>
    public static class IntegracaoEnum
    {
        public const int DocumentoEntrada = (int)TipoIntegracaoSistema.Wms;
        public const int Saida = (int)TipoIntegracaoSistema.Wms;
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
}
