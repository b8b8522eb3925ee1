/*
 * Caches configuration parameter values so repeated lookups avoid calls to ComumGalraRo.
 * Parametrizacao keeps one entry per name and item code, and refreshes an entry after an hour.
 * ParametroCadastro loads one parameter's values for every item in a single call and never
 * refreshes them. Both classes return an empty string rather than null when a value is missing.
 */
using GalraRo.MonitorIntegracaoWMS.Helpers;
using GalraRo.MonitorIntegracaoWMS.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalraRo.MonitorIntegracaoWMS.Comum
{
    public class Parametrizacao
    {
        protected IList<ParametroViewModel> _parametros { get; set; }

        public Parametrizacao()
        {
            _parametros = new List<ParametroViewModel>();
        }

        public string ObterValorParametroGeral(string nomeInterno)
        {
            return ObterValorParametro(nomeInterno, 0);
        }

        public string ObterValorParametro(string nomeInterno, int oidItem)
        {
            string valorParametro = "";
            // An entry matches only when both the name and the item code match, so general
            // parameters are stored under item 0, apart from item-specific values with the same
            // name.
            var parametroEncontrado = _parametros.FirstOrDefault(x => x.NomeInterno == nomeInterno && x.CodigoItem == oidItem);
            if (parametroEncontrado != null)
            {
                // A value fetched at 10:00 is served from the cache until 11:00, and the next
                // lookup after that fetches it again.
                if (parametroEncontrado.DataHoraConsulta.AddHours(1) > DateTime.Now)
                {
                    valorParametro = parametroEncontrado.ValorParametro;
                }
                else
                {
                    //atualizar o parametro carregado
                    valorParametro = ComumGalraRo.ObterParametro(nomeInterno, oidItem);
                    // The existing entry is updated in place, so the next hour of lookups is
                    // served from the cache again without adding a duplicate entry.
                    parametroEncontrado.ValorParametro = valorParametro;
                    parametroEncontrado.DataHoraConsulta = DateTime.Now;
                }

            }
            else
            {
                //carrega a primeira instancia do parametro
                valorParametro = ComumGalraRo.ObterParametro(nomeInterno, oidItem);
                _parametros.Add(new ParametroViewModel()
                {
                    NomeInterno = nomeInterno,
                    CodigoItem = oidItem,
                    ValorParametro = valorParametro,
                    DataHoraConsulta = DateTime.Now
                });
            }
            // A null from the source is stored as null in the cache but is returned to callers as
            // an empty string.
            return valorParametro ?? "";
        }
    }

    public class ParametroCadastro
    {
        protected IList<ParametroPorCadastroViewModel> _parametros { get; set; }

        public ParametroCadastro()
        {
            _parametros = new List<ParametroPorCadastroViewModel>();
        }
        public ParametroCadastro(string nomeInternoParametro) : this()
        {
            CarregarTodos(nomeInternoParametro);
        }

        public void CarregarTodos(string nomeInternoParametro)
        {
            _parametros = ComumGalraRo.BuscarParametrosPorCadastro(nomeInternoParametro);
            // Replacing a null result with an empty list keeps ObterValorParametro from throwing
            // and makes every item code return an empty string.
            if(_parametros == null)
            {
                _parametros = new List<ParametroPorCadastroViewModel>();
            }
        }

        public string ObterValorParametro(int oidItem)
        {
            // If the loaded list holds several entries for one item code, only the first one is
            // used.
            var parametroEncontrado = _parametros.FirstOrDefault(x => x.CodigoItem == oidItem);
            if (parametroEncontrado != null && parametroEncontrado.ValorParametro != null)
            {
                return parametroEncontrado.ValorParametro;
                
            }
            return "";
        }

    }
}
