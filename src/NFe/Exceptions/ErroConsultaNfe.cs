/*
 * Exception whose CodigoErro is the code the thrower passes, such as E_captcha_invalido.
 */
using ModuloSeguranca.Exceptions;
using System;

namespace ModuloSeguranca.NFe.Exceptions
{
	class ErroConsultaNfe : BaseException
	{
		public ErroConsultaNfe(string codigo, string message) : this(codigo, message, null)
		{
		}

		public ErroConsultaNfe(string codigo, string message, Exception inner) : base(message, inner)
		{
			this.CodigoErro = codigo;
		}
	}
}
