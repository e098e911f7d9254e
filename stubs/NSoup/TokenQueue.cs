// Stand-in for NSoup's TokenQueue (see NSoupClient.cs): reads a string piece by piece.
namespace NSoup.Parse
{
    public class TokenQueue
    {
        private readonly string texto;
        private int posicao;

        public TokenQueue(string texto)
        {
            this.texto = texto;
        }

        /// <summary>Takes the text up to the sequence, or the rest; the sequence stays.</summary>
        public string ConsumeTo(string sequencia)
        {
            int fim = texto.IndexOf(sequencia, posicao);
            if (fim < 0)
            {
                fim = texto.Length;
            }
            string lido = texto.Substring(posicao, fim - posicao);
            posicao = fim;
            return lido;
        }

        /// <summary>Takes the text up to the sequence, or the rest, and drops the sequence.</summary>
        public string ChompTo(string sequencia)
        {
            string lido = ConsumeTo(sequencia);
            if (posicao < texto.Length)
            {
                posicao += sequencia.Length;
            }
            return lido;
        }
    }
}
