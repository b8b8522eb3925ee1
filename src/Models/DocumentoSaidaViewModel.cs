/*
 * Carries an outgoing document: header, client address and contact, carrier, item lines and status
 * fields. It holds no logic, and unlike the incoming document, the deposit and depositor codes are
 * plain strings the caller fills in.
 */
using System;
using System.Collections.Generic;

namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class DocumentoSaidaViewModel
    {
        public string CodigoDeposito { get; set; }
        public string CodigoDepositante { get; set; }
        public string NumeroDocumento { get; set; }
        public string SerieDocumento { get; set; }
        public string TipoDocumento { get; set; }
        public string TipoSaida { get; set; }
        public int ReferenciaDocumento { get; set; }
        public DateTime DataEmissao { get; set; }
        public double Peso { get; set; }
        public double ValorTotal { get; set; }
        public string CpfCnpjCliente { get; set; }
        public string NomeCliente { get; set; }
        public string RuaCliente { get; set; }
        public string CepCliente { get; set; }
        public string BairroCliente { get; set; }
        public string MunicipioCliente { get; set; }
        public string NumeroCliente { get; set; }
        public string ComplementoCliente { get; set; }
        public string InscricaoEstadualCliente { get; set; }
        public string TelefoneCliente { get; set; }
        public string ContatoCliente { get; set; }
        public string InscricaoSuframaCliente { get; set; }
        public string CnpjTransportadora { get; set; }
        public string NomeTransportadora { get; set; }
        /// <summary>
        /// Lines reuse the load item model, so each one can carry its lots, carrier and pickup
        /// branch.
        /// </summary>
        public IList<ItemCargaViewModel> Itens { get; set; }
        /// <summary>
        /// Status and error text have no rules here; their values come from whatever code fills
        /// this object.
        /// </summary>
        public string Status { get; set; }
        public string DescricaoErro { get; set; }
        public string ModeloNotaFiscal { get; set; }
        public int ChavePrimariaControleIntegracao { get; set; }
    }
}
