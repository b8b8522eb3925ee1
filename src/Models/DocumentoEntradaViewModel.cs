/*
 * Carries an incoming document with its supplier, client and item lines, and derives the partner
 * deposit and depositor codes for it.
 */
using GalraRo.MonitorIntegracaoWMS.Enums;
using System;
using System.Collections.Generic;

namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class DocumentoEntradaViewModel
    {
        public int Codigo { get; set; }
        public int OidFilial { get; set; }
        public string Numero { get; set; }
        public string Serie { get; set; }
        public string Tpo { get; set; }
        public DateTime DataChegada { get; set; }
        public double ValorTotal { get; set; }
        public string CnpjCpfFornecedor { get; set; }
        public string RazaoSocialFornecedor { get; set; }
        public string CpfCnpjCliente { get; set; }
        public string NomeCliente { get; set; }
        public string ChaveNFe { get; set; }
        public string Modelo { get; set; }
        public string CodigoDeposito { get; set; }
        /// <summary>
        /// Fixed at 1 for every document; no field feeds it.
        /// </summary>
        public int CodigoDepositoParceiro => 1;
        /// <summary>
        /// Looked up again on each read from the partner code stored for branch OidFilial under the
        /// included-incoming-document operation; int.Parse throws if that code is null or not
        /// numeric.
        /// </summary>
        public int CodigoDepositanteParceiro => int.Parse(Main.Integracao.GetCodigoParceiro((int)TipoDeIntegracao.Filial, (int)OperacaoIntegracaoSistema.DocumentoEntradaIncluido, OidFilial));
        public string CFOP { get; set; }
        public IList<ItemDocumentoEntradaViewModel> Itens { get; set; }
    }
}
