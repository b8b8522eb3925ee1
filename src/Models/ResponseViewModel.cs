/*
 * Wraps a reply with an error flag, a user message and a typed payload.
 */
namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class ResponseViewModel<T>
    {
        public bool HasError { get; set; }

        public Error Error { get; set; }

        public T Data { get; set; }
    }

    public class Error
    {
        public string UserMessage { get; set; }
    }
}
