/*
 * Builds a dynamic integration-control record from the given ids, keys and note, and posts it
 * through JsonHttpClient to Main.EndPoint plus controleintegracao/gravar, with the current token
 * in the query string. A nested master record reuses the same integration, operation and status
 * ids.
 */
using GalraRo.MonitorIntegracaoWMS.Models;
using Serilog;
using System;
using System.Dynamic;
using System.Net.Http;

namespace GalraRo.MonitorIntegracaoWMS.Helpers
{
    public static class ControleIntegracaoWriter
    {
        public static ResponseViewModel<bool> Save(int oidIntegracao, string chavePrimaria, string chavePrimariaRelacionada, int oidOperacao, int oidStatus, int idTipoErro, string observacao, string chavePrimariaMestre = "", string chaveRelacionadaMestre = "")
        {
            dynamic obj = new System.Dynamic.ExpandoObject();

            obj.OidIntegracao = oidIntegracao;
            obj.ChavePrimaria = chavePrimaria;
            obj.ChavePrimariaRelacionada = chavePrimariaRelacionada;
            obj.OidOperacao = oidOperacao;
            obj.OidStatus = oidStatus;
            obj.IdTipoErro = idTipoErro;
            obj.Observacao = observacao;

            // For a null, empty or whitespace master key, ControleIntegracaoMestre is never set,
            // so no nested record is sent.
            if (!string.IsNullOrWhiteSpace(chavePrimariaMestre))
            {
                obj.ControleIntegracaoMestre = new System.Dynamic.ExpandoObject();
                obj.ControleIntegracaoMestre.OidIntegracao = oidIntegracao;
                obj.ControleIntegracaoMestre.OidOperacao = oidOperacao;
                obj.ControleIntegracaoMestre.OidStatus = oidStatus;
                obj.ControleIntegracaoMestre.ChavePrimaria = chavePrimariaMestre;
                obj.ControleIntegracaoMestre.ChavePrimariaRelacionada = chaveRelacionadaMestre;
            }

            // Reading .Result blocks the caller until the post finishes and its response is read.
            return JsonHttpClient.PostAsync<object, ResponseViewModel<bool>>(new Uri(Main.EndPoint + "controleintegracao/gravar?token=" + Main.Token.Token), obj).Result;
        }
    }
}
