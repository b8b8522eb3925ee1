/*
 * Carries an outgoing invoice with its order, client, addresses, carrier and item lines, and
 * derives the partner deposit and depositor codes.
 */
using GalraRo.MonitorIntegracaoWMS.Enums;
using System;
using System.Collections.Generic;

namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class NotaFiscalSaidaViewModel
    {
        public int OidFilial { get; set; }
        public int NumeroOrdem { get; set; }
        public string Modelo { get; set; }
        public string NumeroNota { get; set; }
        public string Serie { get; set; }
        public int NumeroPedido { get; set; }
        public string TipoOperacao { get; set; }
        public DateTime DataEmissao { get; set; }
        public double Valor { get; set; }
        public string CpfCnpj { get; set; }
        public string NomeCliente { get; set; }
        public string InscricaoEstadual { get; set; }
        public string InscricaoSuframa { get; set; }
        public string Telefone { get; set; }
        public string Contato { get; set; }
        public int CodigoEnderecoEntrega { get; set; }
        public int CodigoEnderecoCobranca { get; set; }
        public int CodigoEnderecoFaturamento { get; set; }
        public IList<EnderecoViewModel> Enderecos { get; set; }
        public string CpfCnpjTransportadora { get; set; }
        public string NomeTransportadora { get; set; }
        public IList<ItemCargaViewModel> Itens { get; set; }
        /// <summary>
        /// Nullable, so null is a third state besides cancelled and not cancelled.
        /// </summary>
        public bool? Cancelada { get; set; }
        public int CodigoDepositoParceiro => 1;

        /// <summary>
        /// Looked up on every read from the partner code stored for branch OidFilial under the
        /// order-awaiting-invoicing operation. int.Parse throws on a null or non-numeric code
        /// instead of falling back to a default as the stock and deleted-assembly models do.
        /// </summary>
        public int CodigoDepositanteParceiro => int.Parse(Main.Integracao.GetCodigoParceiro((int)TipoDeIntegracao.Filial, (int)OperacaoIntegracaoSistema.PedidoVendaAguardandoFaturamento, OidFilial));
    }
}
