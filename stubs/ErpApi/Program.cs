// ErpApi: a small working stand-in for the ERP's web API, for machines without the ERP.
// This file is the host: command line, HttpListener on http://127.0.0.1:<port>/, request plumbing and shutdown.
// The answers themselves are computed in Api.cs from the data file and the request.
//
// Usage: mono ErpApi.exe <port> <data.json>
// Stops on Ctrl+C, SIGTERM (process ends), or when its standard input is closed (pipe or terminal only;
// a stdin of /dev/null, a file or no stdin at all is not watched, so it can run in the background).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ErpApi
{
    internal static class Program
    {
        private static readonly ManualResetEvent Parar = new ManualResetEvent(false);
        private static HttpListener _listener;
        private static Api _api;

        private static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out var porta) || porta <= 0 || porta > 65535)
            {
                Console.Error.WriteLine("uso: ErpApi.exe <porta> <arquivo-de-dados.json>");
                return 2;
            }
            var dados = Path.GetFullPath(args[1]);
            if (!File.Exists(dados))
            {
                Console.Error.WriteLine("arquivo de dados não encontrado: " + dados);
                return 2;
            }

            _api = new Api(dados);
            var prefixo = $"http://127.0.0.1:{porta}/";
            _listener = new HttpListener();
            _listener.Prefixes.Add(prefixo);
            try
            {
                _listener.Start();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"não foi possível escutar em {prefixo}: {ex.Message}");
                return 1;
            }

            Console.CancelKeyPress += (s, e) => { e.Cancel = true; Parar.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Parar.Set();
            if (DeveVigiarEntrada())
            {
                new Thread(() =>
                {
                    try { while (Console.In.ReadLine() != null) { } } catch { }
                    Parar.Set();
                }) { IsBackground = true, Name = "stdin" }.Start();
            }

            _listener.BeginGetContext(AoReceber, null);
            Console.WriteLine($"ErpApi escutando em {prefixo} (dados: {dados}; POSTs: {_api.ArquivoPosts})");
            Console.Out.Flush();

            Parar.WaitOne();
            try { _listener.Stop(); _listener.Close(); } catch { }
            Console.WriteLine("ErpApi parado.");
            return 0;
        }

        /// <summary>
        /// Watch stdin for end-of-file only when it is a pipe or a terminal. A stdin that is /dev/null or a file
        /// would end at once and stop the program right after it started.
        /// </summary>
        private static bool DeveVigiarEntrada()
        {
            if (Directory.Exists("/proc/self/fd"))
            {
                try
                {
                    var alvo = new StringBuilder(512);
                    var n = readlink("/proc/self/fd/0", alvo, alvo.Capacity);
                    if (n <= 0) return false; // no stdin at all
                    var s = alvo.ToString(0, Math.Min(n, alvo.Length));
                    return s.StartsWith("pipe:") || s.StartsWith("/dev/pts/") || s.StartsWith("/dev/tty") || s.StartsWith("socket:");
                }
                catch { return false; }
            }
            // Windows: watch only a redirected (piped) stdin.
            try { return Console.IsInputRedirected; } catch { return false; }
        }

        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, StringBuilder buf, int bufsiz);

        private static void AoReceber(IAsyncResult ar)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = _listener.EndGetContext(ar);
            }
            catch
            {
                return; // listener stopped
            }
            try { _listener.BeginGetContext(AoReceber, null); } catch { }
            Tratar(ctx);
        }

        private static void Tratar(HttpListenerContext ctx)
        {
            var metodo = ctx.Request.HttpMethod.ToUpperInvariant();
            var bruto = ctx.Request.RawUrl ?? "/";
            var q = bruto.IndexOf('?');
            var caminho = Uri.UnescapeDataString(q < 0 ? bruto : bruto.Substring(0, q)).Trim('/');
            var consulta = LerConsulta(q < 0 ? "" : bruto.Substring(q + 1));
            Resposta resposta;
            try
            {
                string corpo;
                using (var leitor = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    corpo = leitor.ReadToEnd();
                resposta = _api.Atender(metodo, caminho, consulta, corpo);
            }
            catch (Exception ex)
            {
                resposta = new Resposta(500, Api.Erro("Erro interno do serviço substituto: " + ex.Message));
            }

            try
            {
                var texto = resposta.Corpo == null ? "" : resposta.Corpo.ToString(Formatting.None);
                var bytes = new UTF8Encoding(false).GetBytes(texto);
                ctx.Response.StatusCode = resposta.Status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.OutputStream.Close();
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} {metodo} /{caminho} -> {resposta.Status}");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"{metodo} /{caminho}: falha ao responder: {ex.Message}");
            }
            finally
            {
                try { ctx.Response.Close(); } catch { }
            }
        }

        /// <summary>Query string as (name, value) pairs in order, decoded ('+' is a space, %XX is UTF-8).</summary>
        internal static List<KeyValuePair<string, string>> LerConsulta(string consulta)
        {
            var pares = new List<KeyValuePair<string, string>>();
            foreach (var parte in consulta.Split('&'))
            {
                if (parte.Length == 0) continue;
                var i = parte.IndexOf('=');
                var nome = i < 0 ? parte : parte.Substring(0, i);
                var valor = i < 0 ? "" : parte.Substring(i + 1);
                pares.Add(new KeyValuePair<string, string>(Decodificar(nome), Decodificar(valor)));
            }
            return pares;
        }

        private static string Decodificar(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
    }

    /// <summary>An HTTP status and a JSON body (a null body is sent empty).</summary>
    internal sealed class Resposta
    {
        public Resposta(int status, JToken corpo) { Status = status; Corpo = corpo; }
        public int Status { get; }
        public JToken Corpo { get; }
    }
}
