/*
 * Mirrors the unknown-error exception but sets code E_dfe_servico_indisponivel; it uses the same
 * fixed certificate message and copies the inner message to Causa when there is one.
 */
namespace ModuloSeguranca.CTe.Exceptions {
	using ModuloSeguranca.Exceptions;
	using System;

	class DFeServicoIndisponivelException : BaseException {
		public DFeServicoIndisponivelException(Exception cause) : this("Ocorreu um erro ao comunicar com o certificado digital. Verifique se seu Certificado Digital está instalado e conectado ao seu computador", cause) { }

		public DFeServicoIndisponivelException(string message) : this(message, null) { }

		public DFeServicoIndisponivelException(string message, Exception inner) : base(message, inner) {
			CodigoErro = "E_dfe_servico_indisponivel";
			if (inner != null) {
				this.Causa = inner.Message;
			}
		}
	}
}
