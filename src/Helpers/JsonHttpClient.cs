using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace GalraRo.MonitorIntegracaoWMS.Helpers
{
    /// <summary>
    /// JSON client of the web API. The body of every reply is read, also of a non-2xx one, because
    /// error replies carry HasError and Error.UserMessage; an empty body gives default(T). The Uri
    /// is sent as given: the token in its query string is already encoded.
    /// </summary>
    public static class JsonHttpClient
    {
        private static readonly HttpClient Cliente = new HttpClient();

        public static async Task<T> GetAsync<T>(Uri uri, string mediaType = "application/json", IDictionary<string, string> cabecalhos = null)
        {
            using (var requisicao = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                requisicao.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(mediaType));
                if (cabecalhos != null)
                {
                    foreach (var cabecalho in cabecalhos)
                        requisicao.Headers.Add(cabecalho.Key, cabecalho.Value);
                }
                return await EnviarAsync<T>(requisicao).ConfigureAwait(false);
            }
        }

        public static async Task<TOut> PostAsync<TIn, TOut>(Uri uri, TIn corpo)
        {
            using (var requisicao = new HttpRequestMessage(HttpMethod.Post, uri))
            {
                requisicao.Content = new StringContent(JsonConvert.SerializeObject(corpo), Encoding.UTF8, "application/json");
                return await EnviarAsync<TOut>(requisicao).ConfigureAwait(false);
            }
        }

        private static async Task<T> EnviarAsync<T>(HttpRequestMessage requisicao)
        {
            using (var resposta = await Cliente.SendAsync(requisicao).ConfigureAwait(false))
            {
                var json = await resposta.Content.ReadAsStringAsync().ConfigureAwait(false);
                return string.IsNullOrWhiteSpace(json) ? default(T) : JsonConvert.DeserializeObject<T>(json);
            }
        }
    }
}
