using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using Logos.Expressions;
using System.Runtime.CompilerServices;

namespace Logos
{
    /// <summary>
    /// The GET_CONTROL_TEXT statement.
    /// </summary>
    public sealed class GetControlTextStatement : LogoExpression
    {
        #region constructor

        /// <summary>
        /// The instance delegate for the reflection.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        /// <summary>
        /// Creates a new statement instance.
        /// </summary>
        /// <param name="scan">The queue with the input.</param>
        /// <param name="parent">The parent parser.</param>
        /// <param name="wExpr">The output writer of the statement.</param>
        /// <param name="enclosed">Enclosed in parenthesis?</param>
        /// <returns>
        /// The new LOGO language statement; null if no LOGO language statement exists at the 
        /// current position.
        /// </returns>
        private static GetControlTextStatement GetImplementation(TokenQueue queue, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            // Any exception thrown while the statement is built, including one from building the
            // expression tree, becomes a null result instead of reaching the caller.
            try { return new GetControlTextStatement(queue, parent, wExpr); }
            catch
            {
                // The stop message is written only when no earlier error is recorded, so a more
                // specific first error is kept.
                if (queue.Buffer != null && queue.Buffer.IsCorrect)
                    queue.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        /// <summary>
        /// The private constructor.
        /// </summary>
        /// <param name="queue">The queue with the input.</param>
        /// <param name="parent">The parent parser.</param>
        /// <param name="wExpr">The output writer of the statement.</param>
        private GetControlTextStatement(TokenQueue queue, Parser parent, ParameterExpression wExpr)
            : base(queue, parent, LogoExpression.ReturnType.Null)
        {
            this.Class = UiClass.Primitive;
            this.Name = UiControlCmdNames.GETTEXT;

            // Read statement name and check that the first token is the correct identifier
            this.ParseFirstToken();
            // Only a token whose hash matches that of the GETTEXT name starts this statement. Any
            // other token falls through to UnexpectedToken.
            if (this.FirstToken.Hash == GetControlTextStatement.hashGetText)
            {
                // Read the argument of the function:
                LogoExpression e = ParseArgExpression(
                    this.mainInputScan,
                    this,
                    wExpr,
                    false,
                    default(CancellationToken),
                    FnCallMode.Call,
                    "arg");
                if (e == null)
                {
                    this.Error = ParserMessages.ExprFormat;
                    return;
                }

                // Check and return type:
                this.subexprList.Add(e);
                // The token range is widened to cover the argument before it is checked, so an
                // error on this statement spans the whole argument.
                this.LastToken = e.LastToken;
                this.End = this.LastToken;
                // IsCorrect is cleared without a message of its own, leaving any message on the
                // argument in place.
                if (!e.IsCorrect || !LogoExpression.IsUiControlValue(e)) { this.IsCorrect = false; return; }

                // Check for the repeat counter function; overrides this function.
                this.RepCounting = e.RepCounting;

                // If GetMethod finds no GetText, Expression.Call throws, and the factory turns
                // that into a null result.
                this.expression = Expression.Call(
                    LogoExpression.ParseUiControlValue(e, wExpr),
                    typeof(ILogoUiControl).GetMethod("GetText"));

                // Set RunType:
                this.RunType = ReturnType.String;
                return;
            }
            this.Error = ParserMessages.UnexpectedToken;
        }
        #endregion
        #region private members

        /// <summary>
        /// Hashcodes of the identifiers.
        /// </summary>
        private static readonly int
            hashGetText = UiControlCmdNames.GETTEXT.GetHashCode();
        #endregion
    }
}
