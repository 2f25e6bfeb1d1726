using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;

using Logos.Expressions;
using System.Runtime.CompilerServices;

namespace Logos
{
    /// <summary>
    /// The SETTEXT statement.
    /// </summary>
    public sealed class SetControlTextStatement : LogoExpression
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
        private static SetControlTextStatement GetImplementation(TokenQueue queue, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            // Any exception from the constructor becomes a null result, including one from
            // GetMethod or Expression.Call.
            try { return new SetControlTextStatement(queue, parent, wExpr); }
            catch
            {
                // ParserStopped is set only when no earlier error exists, so the first error is
                // the one reported.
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
        private SetControlTextStatement(TokenQueue queue, Parser parent, ParameterExpression wExpr)
            : base(queue, parent, LogoExpression.ReturnType.Null)
        {
            this.Class = UiClass.Primitive;
            this.Name = UiControlCmdNames.SETTEXT;

            // Read statement name and check that the first token is the correct identifier
            this.ParseFirstToken();
            // Only the hash of the SETTEXT name starts this statement. Any other first token ends
            // in UnexpectedToken.
            if (this.FirstToken.Hash == SetControlTextStatement.hashSetText)
            {
                // Read the next argument:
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
                this.LastToken = e.LastToken;
                this.End = this.LastToken;
                // The control argument is checked before the text is read. If it fails, the text
                // is never parsed.
                if (!e.IsCorrect || !LogoExpression.IsUiControlValue(e)) { this.IsCorrect = false; return; }

                // Read the text:
                LogoExpression text = ParseArgExpression(
                    this.mainInputScan,
                    this,
                    wExpr,
                    false,
                    default(CancellationToken),
                    FnCallMode.Call,
                    "arg");
                if (text == null)
                {
                    this.Error = ParserMessages.ExprFormat;
                    return;
                }
                // LastToken moves to the end of the text argument, while End still marks the end
                // of the control argument.
                this.LastToken = text.LastToken;
                this.subexprList.Add(text);
                // The text may be any correct expression and is not type-checked here. Its
                // conversion to a string is left to ParseStringValue.
                if (!text.IsCorrect) { this.IsCorrect = false; return; }

                // Check for the repeat counter function; overrides this function.
                this.RepCounting = e.RepCounting || text.RepCounting;

                // Call SetText on the control with the text converted to a string:
                this.expression = Expression.Call(
                    LogoExpression.ParseUiControlValue(e, wExpr),
                    typeof(ILogoUiControl).GetMethod("SetText"),
                    LogoExpression.ParseStringValue(text, wExpr, true));

                // Unlike GETTEXT, no RunType is assigned. The statement keeps the type passed to
                // the base constructor.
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
            hashSetText = UiControlCmdNames.SETTEXT.GetHashCode();
        #endregion
    }
}
