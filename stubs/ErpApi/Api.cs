// ErpApi: a small working stand-in for the ERP's web API, for machines without the ERP.
// This file computes every answer from the data file (re-read on each request) and the request:
// sign-in and tokens, parameters, paged and filtered lists, and POSTs (stored beside the data file).
// Nothing is canned: a path with no data answers an empty page, an error or 404.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ErpApi
{
    internal sealed class Api
    {
        private const string NenhumRegistro = "Nenhum registro encontrado.";

        /// <summary>Lists the program reads; when the data file has no list for one, it answers an empty page.</summary>
        private static readonly HashSet<string> ListasConhecidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "codigoIntegracao", "unidade", "classeProduto", "tipoOperacao", "TipoEstoque",
            "estoqueintegracao/obterprodutofilial", "notafiscalentradaintegracao/ListarNotaComIntegracao",
            "orcamentoIntegracao/montagemDeCargaExcluidas", "notaFiscalSaida/autorizadasPelaSefaz",
            "notaFiscalSaida/canceladasPelaSefaz",
        };

        /// <summary>POST paths the program sends; each is stored and answered Data:true unless a rejection matches.</summary>
        private static readonly HashSet<string> Posts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "controleintegracao/gravar", "estoqueIntegracao/gravar", "estoqueIntegracao/inseririnventario",
            "conferenciaEntrada", "notaFiscalSaida/atualizarEstoque",
            "OrcamentoIntegracao/ConferirItemCarga", "OrcamentoIntegracao/RetirarItemCarga",
        };

        /// <summary>Query parameters that never filter a list.</summary>
        private static readonly HashSet<string> Reservados = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "token", "numeroPagina", "tamanhoPagina",
        };

        private readonly string _dados;
        private readonly object _trava = new object();
        private readonly Dictionary<string, DateTime> _tokens = new Dictionary<string, DateTime>(StringComparer.Ordinal);

        public Api(string arquivoDados)
        {
            _dados = arquivoDados;
            ArquivoPosts = arquivoDados + ".posts.jsonl";
        }

        public string ArquivoPosts { get; }

        public Resposta Atender(string metodo, string caminho, List<KeyValuePair<string, string>> consulta, string corpo)
        {
            JObject dados;
            try
            {
                dados = LerDados();
            }
            catch (Exception ex)
            {
                return new Resposta(500, Erro($"Arquivo de dados inválido ({_dados}): {ex.Message}"));
            }

            var rota = caminho.ToLowerInvariant();
            if (rota == "seguranca/autenticar")
                return metodo == "POST" ? Autenticar(dados, corpo) : MetodoInvalido(metodo);

            var token = Valor(consulta, "token");
            if (string.IsNullOrEmpty(token))
                return new Resposta(401, Erro("Token não informado."));
            if (!TokenValido(token))
                return new Resposta(401, Erro("Token inválido ou expirado."));

            if (metodo == "POST")
                return Posts.Contains(rota) ? Gravar(dados, caminho, corpo) : NaoEncontrado(metodo, caminho);
            if (metodo != "GET")
                return MetodoInvalido(metodo);
            if (Posts.Contains(rota))
                return MetodoInvalido(metodo);

            var rejeicao = Rejeicao(dados, caminho, campo => Valor(consulta, campo), null);
            if (rejeicao != null)
                return rejeicao;

            switch (rota)
            {
                case "configuracao/obterparametrizacaointegracaoterceiros": return ParametroIntegrador(dados, consulta);
                case "comum/obterparametro": return ParametroGeral(dados, consulta);
                case "comum/buscarparametrosporcadastro": return ParametrosPorCadastro(dados, consulta);
                case "comum/obterbancodedados": return BancoDeDados(dados);
                case "tipooperacao/obterintegracao": return ObterIntegracao(dados, consulta);
            }

            var lista = Lista(dados, caminho);
            if (lista != null)
                return Paginar(lista, consulta);
            if (ListasConhecidas.Contains(rota) || rota.StartsWith("orcamentointegracao/"))
                return Paginar(new JArray(), consulta);
            return NaoEncontrado(metodo, caminho);
        }

        // ---- data file ----

        /// <summary>Reads the data file; a read that meets a half-written file is retried a few times.</summary>
        private JObject LerDados()
        {
            for (var tentativa = 1; ; tentativa++)
            {
                try { return LerDadosUmaVez(); }
                catch (Exception ex) when (tentativa < 5 && (ex is JsonException || ex is IOException))
                {
                    System.Threading.Thread.Sleep(50);
                }
            }
        }

        private JObject LerDadosUmaVez()
        {
            string texto;
            using (var fluxo = new FileStream(_dados, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var leitor = new StreamReader(fluxo, Encoding.UTF8))
                texto = leitor.ReadToEnd();
            using (var jr = new JsonTextReader(new StringReader(texto)) { DateParseHandling = DateParseHandling.None })
            {
                var token = JToken.ReadFrom(jr);
                return token as JObject ?? throw new InvalidDataException("o arquivo deve conter um objeto JSON");
            }
        }

        /// <summary>A field of an object, by name ignoring case.</summary>
        private static JToken Campo(JToken o, string nome) =>
            (o as JObject)?.GetValue(nome, StringComparison.OrdinalIgnoreCase);

        private static string Texto(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined) return null;
            if (t is JValue v)
            {
                if (v.Type == JTokenType.Boolean) return (bool)v.Value ? "true" : "false";
                return Convert.ToString(v.Value, CultureInfo.InvariantCulture);
            }
            return t.ToString(Formatting.None);
        }

        private static IEnumerable<JToken> Itens(JObject dados, string nome) =>
            (Campo(dados, nome) as JArray) ?? Enumerable.Empty<JToken>();

        /// <summary>The list under "listas" for a path, keys compared ignoring case and surrounding slashes.</summary>
        private static JArray Lista(JObject dados, string caminho)
        {
            if (!(Campo(dados, "listas") is JObject listas)) return null;
            var chave = caminho.Trim('/');
            foreach (var p in listas.Properties())
                if (string.Equals(p.Name.Trim('/'), chave, StringComparison.OrdinalIgnoreCase))
                    return p.Value as JArray ?? throw new InvalidDataException($"listas.{p.Name} deve ser uma lista");
            return null;
        }

        /// <summary>The last non-empty value of a query parameter, name ignoring case.</summary>
        private static string Valor(List<KeyValuePair<string, string>> consulta, string nome) =>
            consulta.Where(p => string.Equals(p.Key, nome, StringComparison.OrdinalIgnoreCase) && p.Value.Trim().Length > 0)
                    .Select(p => p.Value.Trim()).LastOrDefault();

        /// <summary>Text equality ignoring case; two numbers compare by value (1.0 equals 1).</summary>
        private static bool Igual(string a, string b)
        {
            if (a == null || b == null) return a == b;
            if (string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            return decimal.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && decimal.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var y) && x == y;
        }

        // ---- answers ----

        internal static JObject Ok(JToken data) => new JObject { ["HasError"] = false, ["Error"] = null, ["Data"] = data };

        /// <summary>
        /// An error reply. Data is left out unless given, so it reads as the default of whatever type the caller
        /// expects (a "Data":null would fail to read into ResponseViewModel&lt;bool&gt;).
        /// </summary>
        internal static JObject Erro(string mensagem, JToken data = null)
        {
            var o = new JObject { ["HasError"] = true, ["Error"] = new JObject { ["UserMessage"] = mensagem } };
            if (data != null) o["Data"] = data;
            return o;
        }

        private static Resposta NaoEncontrado(string metodo, string caminho) =>
            new Resposta(404, Erro($"Caminho não encontrado: {metodo} /{caminho}"));

        private static Resposta MetodoInvalido(string metodo) =>
            new Resposta(405, Erro($"Método {metodo} não aceito neste caminho."));

        // ---- sign-in ----

        private Resposta Autenticar(JObject dados, string corpo)
        {
            JObject pedido = null;
            try { pedido = JToken.Parse(corpo) as JObject; } catch (JsonException) { }
            var usuario = Texto(Campo(pedido, "Usuario"));
            var senha = Texto(Campo(pedido, "Senha"));

            var confere = usuario != null && senha != null && Itens(dados, "usuarios").Any(u =>
                string.Equals(Texto(Campo(u, "usuario")), usuario, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Texto(Campo(u, "senha")), senha, StringComparison.Ordinal));
            if (!confere)
                return new Resposta(401, JValue.CreateNull()); // no token: the client reads null

            var minutos = (double?)(Campo(dados, "validadeTokenMinutos") as JValue) ?? 480;
            var bytes = new byte[24];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            var token = Convert.ToBase64String(bytes); // has '+', '/' and '=', so it must travel URL-encoded
            var expiracao = DateTime.Now.AddMinutes(minutos);
            lock (_trava) _tokens[token] = expiracao;
            return new Resposta(200, new JObject
            {
                ["Token"] = token,
                ["Expiracao"] = expiracao.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
            });
        }

        private bool TokenValido(string token)
        {
            lock (_trava)
                return _tokens.TryGetValue(token, out var expira) && expira > DateTime.Now;
        }

        // ---- parameters ----

        private static Resposta ParametroIntegrador(JObject dados, List<KeyValuePair<string, string>> consulta)
        {
            var oid = Valor(consulta, "oidIntegrador");
            var nome = Valor(consulta, "nomeInterno");
            var lista = Itens(dados, "parametros").ToList();
            var i = lista.FindIndex(p => Igual(Texto(Campo(p, "oidIntegrador")), oid) && Igual(Texto(Campo(p, "nomeInterno")), nome));
            if (oid == null || nome == null || i < 0)
                return new Resposta(200, Erro(NenhumRegistro));
            var p0 = lista[i];
            return new Resposta(200, Ok(new JObject
            {
                ["OidIntegrador"] = Campo(p0, "oidIntegrador"),
                ["NomeParametro"] = Texto(Campo(p0, "nome")) ?? Texto(Campo(p0, "nomeInterno")),
                ["NomeInternoParametro"] = Texto(Campo(p0, "nomeInterno")),
                ["Valor"] = Texto(Campo(p0, "valor")),
                ["Id"] = i + 1,
            }));
        }

        private static Resposta ParametroGeral(JObject dados, List<KeyValuePair<string, string>> consulta)
        {
            var nome = Valor(consulta, "nomeInterno");
            var item = Valor(consulta, "oidItem") ?? "0";
            var p0 = Itens(dados, "parametrosGerais").FirstOrDefault(p =>
                Igual(Texto(Campo(p, "nomeInterno")), nome) && Igual(Texto(Campo(p, "oidItem")) ?? "0", item));
            return new Resposta(200, nome == null || p0 == null ? Erro(NenhumRegistro) : Ok(Texto(Campo(p0, "valor"))));
        }

        private static Resposta ParametrosPorCadastro(JObject dados, List<KeyValuePair<string, string>> consulta)
        {
            var nome = Valor(consulta, "nomeInterno");
            var lista = new JArray(Itens(dados, "parametrosPorCadastro")
                .Where(p => nome != null && Igual(Texto(Campo(p, "nomeInterno")), nome))
                .Select(p => new JObject
                {
                    ["CodigoItem"] = Campo(p, "codigoItem") ?? 0,
                    ["NomeItem"] = Texto(Campo(p, "nomeItem")),
                    ["ValorParametro"] = Texto(Campo(p, "valor")),
                }));
            return new Resposta(200, Ok(lista));
        }

        private static Resposta BancoDeDados(JObject dados)
        {
            var nome = Texto(Campo(dados, "bancoDeDados"));
            return nome == null ? new Resposta(200, Erro(NenhumRegistro)) : new Resposta(200, new JValue(nome));
        }

        /// <summary>tipoOperacao/ObterIntegracao: the linked code for (tipoOperacao, tpOIntegracao), or "" when none.</summary>
        private static Resposta ObterIntegracao(JObject dados, List<KeyValuePair<string, string>> consulta)
        {
            var tipo = Valor(consulta, "tipoOperacao");
            var tpo = Valor(consulta, "tpOIntegracao");
            var p0 = Itens(dados, "obterIntegracao").FirstOrDefault(p =>
                Igual(Texto(Campo(p, "tipoOperacao")), tipo) && Igual(Texto(Campo(p, "tpOIntegracao")), tpo));
            return new Resposta(200, Ok(Texto(Campo(p0, "valor")) ?? ""));
        }

        // ---- lists ----

        /// <summary>
        /// Filters by every query parameter that names a top-level field of the list's entities (empty values
        /// and token/paging never filter; repeated parameters are alternatives; an array field matches when one
        /// of its elements does), then cuts the page given by numeroPagina and tamanhoPagina.
        /// </summary>
        private static Resposta Paginar(JArray lista, List<KeyValuePair<string, string>> consulta)
        {
            var campos = new HashSet<string>(lista.OfType<JObject>().SelectMany(o => o.Properties()).Select(p => p.Name),
                StringComparer.OrdinalIgnoreCase);
            var filtros = consulta
                .Where(p => !Reservados.Contains(p.Key) && campos.Contains(p.Key) && p.Value.Trim().Length > 0)
                .GroupBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => new { Campo = g.Key, Valores = g.Select(p => p.Value.Trim()).ToList() })
                .ToList();

            var linhas = lista.Where(e => filtros.All(f =>
            {
                var v = Campo(e, f.Campo);
                var candidatos = v is JArray a ? a.Select(Texto) : new[] { Texto(v) };
                return candidatos.Any(c => c != null && f.Valores.Any(x => Igual(c, x)));
            })).ToList();

            var total = linhas.Count;
            var pagina = int.TryParse(Valor(consulta, "numeroPagina"), out var np) && np > 0 ? np : 1;
            var tamanho = int.TryParse(Valor(consulta, "tamanhoPagina"), out var tp) && tp > 0 ? tp : Math.Max(total, 1);
            var paginas = (total + tamanho - 1) / tamanho;
            var inicio = (pagina - 1) * tamanho;

            return new Resposta(200, Ok(new JObject
            {
                ["Entities"] = new JArray(linhas.Skip(inicio).Take(tamanho).Select(e => e.DeepClone())),
                ["ActualPage"] = pagina,
                ["IsLastPage"] = pagina >= paginas,
                ["PageCount"] = paginas,
                ["PageSize"] = tamanho,
                ["RowsCount"] = total,
                ["StartIndex"] = inicio,
            }));
        }

        // ---- POSTs and rejections ----

        private Resposta Gravar(JObject dados, string caminho, string corpo)
        {
            JToken json;
            try { json = string.IsNullOrWhiteSpace(corpo) ? JValue.CreateNull() : ParseSemDatas(corpo); }
            catch (JsonException) { json = new JValue(corpo); }

            var rejeicao = Rejeicao(dados, caminho, campo =>
            {
                JToken t = json;
                foreach (var parte in campo.Split('.'))
                    t = Campo(t, parte);
                return Texto(t);
            }, false);

            var registro = new JObject
            {
                ["quando"] = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture),
                ["caminho"] = caminho,
                ["corpo"] = json,
                ["rejeitado"] = rejeicao != null,
            };
            if (rejeicao != null)
                registro["mensagem"] = rejeicao.Corpo["Error"]["UserMessage"];
            lock (_trava)
                File.AppendAllText(ArquivoPosts, registro.ToString(Formatting.None) + "\n", new UTF8Encoding(false));

            return rejeicao ?? new Resposta(200, Ok(true));
        }

        private static JToken ParseSemDatas(string texto)
        {
            using (var jr = new JsonTextReader(new StringReader(texto)) { DateParseHandling = DateParseHandling.None })
                return JToken.ReadFrom(jr);
        }

        /// <summary>
        /// The first entry of "rejeicoes" whose "caminho" is this path and whose "campo" (a query parameter for a
        /// GET, a dot path into the body for a POST) has "valor". No "campo" rejects every call to the path; a
        /// "campo" without "valor" rejects when the field has any value. Answered with "status" (default 400) and
        /// Data false for a POST and no Data for a GET.
        /// </summary>
        private static Resposta Rejeicao(JObject dados, string caminho, Func<string, string> valorDoCampo, JToken data)
        {
            foreach (var r in Itens(dados, "rejeicoes"))
            {
                var c = Texto(Campo(r, "caminho"));
                if (c == null || !string.Equals(c.Trim('/'), caminho, StringComparison.OrdinalIgnoreCase)) continue;
                var campo = Texto(Campo(r, "campo"));
                var esperado = Texto(Campo(r, "valor"));
                if (!string.IsNullOrEmpty(campo))
                {
                    var atual = valorDoCampo(campo);
                    if (atual == null || (esperado != null && !Igual(atual, esperado))) continue;
                }
                var status = (int?)(Campo(r, "status") as JValue) ?? 400;
                var mensagem = Texto(Campo(r, "mensagem")) ?? "Requisição rejeitada.";
                return new Resposta(status, Erro(mensagem, data));
            }
            return null;
        }
    }
}
