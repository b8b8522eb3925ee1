/*
 * Runs the built program under mono in console mode with the CLP code, then checks its output and
 * the schedule XML it keeps. A second test checks that a restart rebuilds a missing schedule
 * section and keeps an edited interval. Both tests go through the shared Ambiente, so the program
 * sees the prepared data.
 */
using GalraRo.MonitorIntegracaoWMS.Helpers;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace GalraRo.MonitorIntegracaoWMS.Tests
{
    [Collection("Ambiente")]
    public class ProgramTests
    {
        private static readonly string ArquivoAgenda = Path.Combine(Ambiente.Pasta, "xml-teste", "MonitorIntegracaoWMS.xml");
        private readonly Ambiente ambiente;

        public ProgramTests(Ambiente ambiente)
        {
            this.ambiente = ambiente;
        }

        /// <summary>
        /// The program itself, in console mode: with its input redirected the key reads return at
        /// once, so it starts the chosen threads, stops them and ends.
        /// </summary>
        [Fact]
        public void Console_CodigoCLP_IniciaSoClasseProduto_EEsperaSeuCicloAoParar()
        {
            ambiente.Dados(new { });
            // The child process reads its settings from the exe's own config file, so the test
            // host's config is copied next to it first.
            File.Copy(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, Path.Combine(Ambiente.Pasta, "MonitorIntegracaoWMS.exe.config"), true);
            var processo = Process.Start(new ProcessStartInfo("mono", "MonitorIntegracaoWMS.exe -c CLP")
            {
                WorkingDirectory = Ambiente.Pasta,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            // Reading all output before WaitForExit keeps the child from blocking on a full output
            // pipe.
            var saida = processo.StandardOutput.ReadToEnd();
            processo.WaitForExit();

            Assert.Equal(0, processo.ExitCode);
            // Exactly one "Thread ... ativada" line means only the classe produto thread was
            // started.
            Assert.Equal(new[] { "Thread classe produto ativada" }, Regex.Matches(saida, @"Thread [^\r\n]* ativada").Cast<Match>().Select(m => m.Value));
            // The thread's finish line must exist and come before the service-stopped line; a
            // missing line gives -1, which is below the range.
            Assert.InRange(saida.IndexOf("Thread classe produto - Processo finalizado"), 0, saida.IndexOf("Serviço parado com sucesso."));
            var agenda = XDocument.Load(ArquivoAgenda).Root;
            Assert.NotEqual("", (string)agenda.Element("ClasseProduto").Element("LastExecution"));
            // Unidade never ran, so its LastExecution stays empty.
            Assert.Equal("", (string)agenda.Element("Unidade").Element("LastExecution"));
        }

        [Fact]
        public void Agenda_SecaoQueFaltaVoltaNoInicio_EIntervaloEditadoELidoACadaCiclo()
        {
            ambiente.Dados(new { });
            ambiente.Iniciar();
            var agenda = XDocument.Load(ArquivoAgenda);
            agenda.Root.Element("Unidade").Remove();
            agenda.Root.Element("TipoEstoque").SetElementValue("Milliseconds", 1500);
            agenda.Save(ArquivoAgenda);

            // The second start must put the removed Unidade section back with 60000 ms while
            // leaving the edited 1500 in TipoEstoque.
            ambiente.Iniciar();

            Assert.Equal(60000, XmlMonitorIntegracaoWmsWriter.GetMilliseconds("Unidade"));
            Assert.Equal(1500, XmlMonitorIntegracaoWmsWriter.GetMilliseconds("TipoEstoque"));
        }
    }
}
