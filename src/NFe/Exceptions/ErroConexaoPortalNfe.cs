/*
 * Connection failure with the fixed CodigoErro conexao_portal_nfe and an optional StatusCode text.
 */
using ModuloSeguranca.Exceptions;
using System;

namespace ModuloSeguranca.NFe.Exceptions
{
	class ErroConexaoPortalNfe : BaseException
	{
		/// <summary>
		/// DownloadNFeAN stores an HttpStatusCode or WebExceptionStatus enum name here, such as
		/// "OK" or "Timeout", or "500"; the parameterless and message-only constructors leave it
		/// null.
		/// </summary>
		public string StatusCode { get; set; }

		public ErroConexaoPortalNfe() : this(null, "Erro ao conectar com o Portal de NF-e")
		{
		}

		public ErroConexaoPortalNfe(string StatusCode, string message) : this(StatusCode, message, null)
		{
		}

		public ErroConexaoPortalNfe(string message) : this(null, message)
		{
		}

		public ErroConexaoPortalNfe(string StatusCode, string message, Exception inner) : base(message, inner)
		{
			this.CodigoErro = "conexao_portal_nfe";
			this.StatusCode = StatusCode;
		}
	}
}
