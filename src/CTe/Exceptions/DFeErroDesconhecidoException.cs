/*
 * An exception carrying code E_dfe_erro_desconhecido; the cause-only constructor supplies a fixed
 * message about the digital certificate, and Causa records the inner message only when an inner
 * exception is given.
 */
namespace ModuloSeguranca.CTe.Exceptions {
	using ModuloSeguranca.Exceptions;
	using System;

	class DFeErroDesconhecidoException : BaseException {
		public DFeErroDesconhecidoException(Exception cause) : this("Ocorreu um erro ao comunicar com o certificado digital. Verifique se seu Certificado Digital está instalado e conectado ao seu computador", cause) { }

		public DFeErroDesconhecidoException(string message) : this(message, null) { }

		public DFeErroDesconhecidoException(string message, Exception inner) : base(message, inner) {
			CodigoErro = "E_dfe_erro_desconhecido";
			if (inner != null) {
				this.Causa = inner.Message;
			}
		}
	}
}
