/*
 * Contract for jobs over items of type T, which fetch data from an API, import it into the
 * integration table and query failed rows.
 */
using GalraRo.MonitorIntegracaoWMS.Helpers;
using System.Collections.Generic;

namespace GalraRo.MonitorIntegracaoWMS.Jobs
{
    public interface IJob<T>
    {
        void Execute();
        List<T> ObterDadosApi();
        void ImportarDadosTabelaIntegracao(IEnumerable<T> dados);
        void ConsultarDadosComErrosTabelaIntegracao();
    }

    public interface ISuccessQuery
    {
        void ConsultarDadosComSucessosTabelaIntegracao();
    }
}
