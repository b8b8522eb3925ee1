/*
 * Identifies a deleted load assembly by branch, number and load, and derives the partner codes for
 * it.
 */
using GalraRo.MonitorIntegracaoWMS.Enums;
using Serilog;
using System;

namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class MontagemCargaExcluidaViewModel
    {
        public int OidFilial { get; set; }
        public int Numero { get; set; }
        public int Carga { get; set; }
        public int CodigoDepositoParceiro => 1;
        /// <summary>
        /// Any failure yields 0 after an error is logged: the lookup throwing (which leaves the
        /// empty string), returning null, or returning a non-numeric code. Unlike the stock model,
        /// which returns -1 when the lookup throws, there is no separate value for an exception.
        /// </summary>
        public int codigoDepositanteParceiro
        {
            get
            {
                int idParceiro = 0;
                string strIdParceiro = "";
                try
                {
                    strIdParceiro = GalraRo.MonitorIntegracaoWMS.Main.Integracao.GetCodigoParceiro((int)TipoDeIntegracao.Filial, (int)OperacaoIntegracaoSistema.MondagemExcluida, OidFilial);
                }
                catch { }
                if (!Int32.TryParse(strIdParceiro, out idParceiro))
                {
                    Log.Error($" * * * * * * * * Não foi possivel obter \"codigoDepositanteParceiro\" - Tipo={(int)TipoDeIntegracao.Filial} - Operacao={(int)OperacaoIntegracaoSistema.MondagemExcluida} - OidFilial={OidFilial}");
                    idParceiro = 0;
                }
                return idParceiro;
            }
        }
    }
}
