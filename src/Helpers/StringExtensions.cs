namespace GalraRo.MonitorIntegracaoWMS.Helpers
{
    public static class StringExtensions
    {
        /// <summary>
        /// The first n characters, or the whole string when it is shorter.
        /// </summary>
        public static string Left(this string texto, int n)
        {
            return texto.Length <= n ? texto : texto.Substring(0, n);
        }
    }
}
