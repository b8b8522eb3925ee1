/*
 * Holds a token that is URL-encoded on assignment so it fits a query string. Setting it also
 * stamps UltimaExecucao with local time.
 */
using System;
using System.Net;

namespace GalraRo.MonitorIntegracaoWMS.Models
{
	public class TokenViewModel
	{
		private string _token;
		public string Token { get => _token; set { _token = WebUtility.UrlEncode(value); UltimaExecucao = DateTime.Now; } }
		public DateTime Expiracao { get; set; }
		public DateTime? UltimaExecucao { get; set; }
	}
}
