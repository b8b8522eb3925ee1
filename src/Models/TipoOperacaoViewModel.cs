/*
 * Describes an operation type, whose Nome setter truncates values so a stored name never exceeds
 * 40 characters.
 */
namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class TipoOperacaoViewModel
    {
        private string _nome;

        public string Nome
        {
            get => _nome;
            set
            {
                _nome = value;
                // A 45-character name keeps its first 40 characters, while null passes through
                // unchanged.
                if (_nome != null && _nome.Length > 40) _nome = _nome.Substring(0, 40);
            }
        }

        public int Oid { get; set; }
        public string Codigo { get; set; }
        public string HierarquiaMascara { get; set; }
        public string HierarquiaNumero { get; set; }
    }
}
