#pragma warning disable 1591

using System.Linq.Expressions;

namespace Logos
{
	/// <summary>
	/// Предложение с синтаксической ошибкой. 
	/// Может генерировать исключения при использовании для генерации функций.
	/// </summary>
	public sealed class ErrorStatement : LogoExpression
	{ 
		public ErrorStatement(TokenQueue scan, Parser parent, string err_message) 
			: base(scan, parent, ReturnType.Null)
		{
			Name = ParserMessages.ErrorStatement;

			// Consumes exactly one token so the error is attached to the token that failed, and
			// marks the statement incorrect.
			ParseFirstToken();
			FirstToken.Error = err_message;
			IsCorrect = false;
		}

		public override string ToString()
		{
			return Name + "(" + FirstToken.Code + ")";
		}
	}
}
