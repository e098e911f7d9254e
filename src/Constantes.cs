/*
 * Holds the application's version string as a compile-time constant.
 */
namespace ModuloSeguranca
{
    class Constantes
    {
        public const string VERSAO_APP = "1.90.04";

        public Constantes()
        {
        }
    }
}
