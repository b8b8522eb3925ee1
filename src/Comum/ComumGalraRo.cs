/*
 * Both lookups build a GET address from Main.EndPoint and the current token, block on the reply
 * with .Result, and hand it to Valor, which returns Data on success or default otherwise and
 * decides whether the failure is worth logging.
 */
using GalraRo.MonitorIntegracaoWMS.Helpers;
using GalraRo.MonitorIntegracaoWMS.Models;
using Serilog;
using System;
using System.Collections.Generic;

namespace GalraRo.MonitorIntegracaoWMS.Comum
{
    /// <summary>
    /// Reads the ERP's parameters through the web API, with the token, as the other reads do. A
    /// missing parameter gives null; any other error reply is logged too.
    /// </summary>
    public static class ComumGalraRo
    {
        public static string ObterParametro(string nomeInterno, int oidItem)
        {
            // Blocking on .Result makes the caller wait on its own thread until the reply is
            // deserialized.
            var resposta = JsonHttpClient.GetAsync<ResponseViewModel<string>>(new Uri(Main.EndPoint + "comum/obterParametro?token=" + Main.Token.Token + "&nomeInterno=" + nomeInterno + "&oidItem=" + oidItem), "application/json").Result;
            return Valor(resposta, nomeInterno);
        }

        public static IList<ParametroPorCadastroViewModel> BuscarParametrosPorCadastro(string nomeInterno)
        {
            var resposta = JsonHttpClient.GetAsync<ResponseViewModel<List<ParametroPorCadastroViewModel>>>(new Uri(Main.EndPoint + "comum/buscarParametrosPorCadastro?token=" + Main.Token.Token + "&nomeInterno=" + nomeInterno), "application/json").Result;
            return Valor(resposta, nomeInterno);
        }

        private static T Valor<T>(ResponseViewModel<T> resposta, string nomeInterno)
        {
            if (!resposta.HasError)
                return resposta.Data;
            // The not-found case is recognised only by this text appearing anywhere in
            // UserMessage, so a changed server message would start logging it as an error.
            if (!resposta.Error.UserMessage.Contains("Nenhum registro encontrado."))
                Log.Error("Erro ao obter o parâmetro " + nomeInterno + ": " + resposta.Error.UserMessage);
            // Both callers use reference types, so every error reply, logged or not, reaches them
            // as null.
            return default(T);
        }
    }
}
