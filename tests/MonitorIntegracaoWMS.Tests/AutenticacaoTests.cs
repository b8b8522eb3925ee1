/*
 * Checks that Main.GetToken gets a token that expires in the future with the default served data,
 * and fails with a fixed message when the user list keeps the configured login but changes the
 * password.
 */
using System;
using System.Configuration;
using Xunit;

namespace GalraRo.MonitorIntegracaoWMS.Tests
{
    [Collection("Ambiente")]
    public class AutenticacaoTests
    {
        private readonly Ambiente ambiente;

        public AutenticacaoTests(Ambiente ambiente)
        {
            this.ambiente = ambiente;
        }

        [Fact]
        public void GetToken_ComParCorreto_EntraESemParCorreto_Falha()
        {
            ambiente.Dados(new { });
            Main.GetToken();
            Assert.False(string.IsNullOrEmpty(Main.Token.Token));
            Assert.True(Main.Token.Expiracao > DateTime.Now);

            ambiente.Dados(new { usuarios = new[] { new { usuario = ConfigurationManager.AppSettings["login"], senha = "outra" } } });
            // Assert.Throws<Exception> passes only when exactly System.Exception is thrown, not a
            // subclass.
            var erro = Assert.Throws<Exception>(() => Main.GetToken());
            Assert.Equal("Ocorreu um problema na autenticação.", erro.Message);
        }
    }
}
