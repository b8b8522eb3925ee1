/*
 * Declares static flags that every instance of this job shares for the life of the process.
 */
using GalraRo.MonitorIntegracaoWMS.Models;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using System;
using System.Data.SqlClient;

namespace GalraRo.MonitorIntegracaoWMS.Jobs
{
    public partial class TipoEstoqueJob : IJob<TipoEstoqueViewModel>
    {
        private static Boolean Processando = false;
        private static Boolean ValidarIndiceTabela = true;
        /// <summary>
        /// Three states: null means not yet determined, true or false once known.
        /// </summary>
        private static bool? TemIdentityDeposito = null;
        /// <summary>
        /// Volatile, so each thread reads the latest written value.
        /// </summary>
        private static volatile bool versaoBoxInovatec = false;
    }
}
