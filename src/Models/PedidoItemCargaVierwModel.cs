/*
 * Carries the order header behind a load item: branch, number, operation type, creation date,
 * value, client details, and separate delivery and commercial addresses.
 */
using System;

namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class PedidoItemCargaVierwModel
    {
        public int OidFilial { get; set; }
        public int Numero { get; set; }
        public string TipoOperacao { get; set; }
        public DateTime DataCriacao { get; set; }
        public double Valor { get; set; }
        public string CpfCnpj { get; set; }
        public string Nome { get; set; }
        public string Telefone { get; set; }
        public string InscricaoEstadual { get; set; }
        public string InscricaoSuframa { get; set; }
        public string Contato { get; set; }
        public EnderecoViewModel EnderecoEntrega { get; set; }
        public EnderecoViewModel EnderecoComercial { get; set; }
    }
}
