/*
 * Identifies a branch by its internal Oid and its code.
 */
namespace GalraRo.MonitorIntegracaoWMS.Models
{
    public class FilialViewModel
    {
        public int Oid { get; set; }
        public string Codigo { get; set; }

    }
}
