namespace ModuloSeguranca.Generic
{
    /// <summary>
    /// One request read from standard input: the JSON text and the framing it came in, which the
    /// reply uses too.
    /// </summary>
    class RequestData
    {
        /// <summary>Raw JSON on standard input; the reply is XML text.</summary>
        public const string TIPO_PADRAO = "DEFAULT";

        /// <summary>Browser framing (4-byte little-endian length); the reply is framed JSON.</summary>
        public const string TIPO_NATIVE = "NATIVE";

        public string mensagem;

        public string tipo;
    }
}
