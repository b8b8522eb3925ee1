using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace GalraRo.MonitorIntegracaoWMS.Helpers
{
    /// <summary>
    /// The schedule file (xmlFolderPath + xmlFileName): one section per job, named as the xmlNome
    /// that Main.StartUp gives it, holding the job's interval in milliseconds and the start time of
    /// its last run. Every job thread reads and writes it, so each access holds one lock.
    /// </summary>
    public static class XmlMonitorIntegracaoWmsWriter
    {
        private static readonly object Sync = new object();

        private static readonly string[] Secoes =
        {
            "Unidade", "ControleIntegracao", "ClasseProduto", "TipoOperacao", "TipoEstoque", "ProdutoFilialEstoque",
            "BatimentoSaldo", "DocumentoEntrada", "ConferenciaEntrada", "MontagemCargaExcluidas", "AcertoEstoque",
            "RetornoNotaVendas", "ConferenciaSaida", "AtualizarEstoque", "ConferirItem", "RetirarItem"
        };

        private static string Arquivo => ConfigurationManager.AppSettings["xmlFolderPath"] + ConfigurationManager.AppSettings["xmlFileName"];

        private static int TempoPadrao => int.Parse(ConfigurationManager.AppSettings["defaultTime"]);

        private static XElement NovaSecao(string xmlNome) => new XElement(xmlNome, new XElement("Milliseconds", TempoPadrao), new XElement("LastExecution"));

        public static void Create()
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(Arquivo)));
                new XDocument(new XElement("MonitorIntegracaoWMS", Secoes.Select(NovaSecao))).Save(Arquivo);
            }
        }

        /// <summary>
        /// Adds the sections that the file lacks, with the default interval.
        /// </summary>
        public static void Check()
        {
            lock (Sync)
            {
                var documento = XDocument.Load(Arquivo);
                var faltantes = Secoes.Where(secao => documento.Root.Element(secao) == null).ToList();
                if (faltantes.Count == 0)
                    return;
                documento.Root.Add(faltantes.Select(NovaSecao));
                documento.Save(Arquivo);
            }
        }

        /// <summary>
        /// Read on every cycle, so an edited interval takes effect from the next wait. A section
        /// without a valid interval waits defaultTime.
        /// </summary>
        public static int GetMilliseconds(string xmlNome)
        {
            lock (Sync)
            {
                var valor = (string)XDocument.Load(Arquivo).Root.Element(xmlNome)?.Element("Milliseconds");
                return int.TryParse(valor, out var milissegundos) && milissegundos >= 0 ? milissegundos : TempoPadrao;
            }
        }

        /// <summary>
        /// Null when the job has never run.
        /// </summary>
        public static DateTime? GetLastExecution(string xmlNome)
        {
            lock (Sync)
            {
                var valor = (string)XDocument.Load(Arquivo).Root.Element(xmlNome)?.Element("LastExecution");
                return string.IsNullOrEmpty(valor) ? (DateTime?)null : DateTime.Parse(valor, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
        }

        public static void UpdateLastExecution(string xmlNome, DateTime inicio)
        {
            lock (Sync)
            {
                var documento = XDocument.Load(Arquivo);
                var secao = documento.Root.Element(xmlNome);
                if (secao == null)
                    documento.Root.Add(secao = NovaSecao(xmlNome));
                secao.SetElementValue("LastExecution", inicio.ToString("o", CultureInfo.InvariantCulture));
                documento.Save(Arquivo);
            }
        }
    }
}
