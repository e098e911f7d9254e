// Stand-in for the enums of the ACBr label-printer library (see ACBrETQ.cs): barcode types and
// the yes/no flag, with the values the library uses.
namespace ModuloSeguranca.Impressoras
{
    public static class LibEscI9
    {
        public enum CodigoBarras
        {
            EAN_13 = 0,
            EAN_8 = 1,
            CODE_128 = 4,
            UPC_A = 7
        }

        public enum ETQSimNao
        {
            Nao = 2
        }
    }
}
