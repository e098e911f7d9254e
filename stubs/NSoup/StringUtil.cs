// Stand-in for NSoup's StringUtil (see NSoupClient.cs).
using System.Linq;

namespace NSoup.Helper
{
    public static class StringUtil
    {
        public static bool In(string valor, params string[] opcoes)
        {
            return opcoes.Contains(valor);
        }

        public static bool IsBlank(string valor)
        {
            return string.IsNullOrWhiteSpace(valor);
        }
    }
}
