using System;
using System.Collections.Generic;
using System.Text;
using System.Linq.Expressions;
using System.Threading;

namespace Logos
{
    /// <summary>
    /// The BOOLP statement.
    /// </summary>
    public sealed class BoolPStatement : LogoExpression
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
        private static BoolPStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            // Any exception while parsing becomes a null result. ParserStopped is recorded only if
            // no earlier error is set on the buffer.
            try { return new BoolPStatement(scan, parent, wExpr); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        /// <summary>
        /// The private constructor.
        /// </summary>
        /// <param name="scan">The queue with the input.</param>
        /// <param name="parent">The parent parser.</param>
        /// <param name="wExpr">The output writer of the statement.</param>
        private BoolPStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, LogoExpression.ReturnType.Null)
        {
            this.Class = UiClass.Keyword;
            this.Name = Keywords.BOOLP;

            // Read statement name and check that the first token is the correct identifier
            this.ParseFirstToken();
            // Either of two spellings, Keywords.BOOLP or Keywords.BOOLP1, starts this statement.
            if (this.FirstToken.Hash == BoolPStatement.hashBoolP ||
                this.FirstToken.Hash == BoolPStatement.hashBoolP1)
            {
                // Read the argument of the function:
                LogoExpression e = ParseArgExpression(
                    this.mainInputScan,
                    this,
                    wExpr,
                    false,
                    default(CancellationToken),
                    FnCallMode.Call,
                    "bool");
                if (e == null)
                {
                    this.Error = ParserMessages.ExprFormat;
                    return;
                }

                // Check and return type:
                this.subexprList.Add(e);
                this.LastToken = e.LastToken;
                this.End = this.LastToken;
                if (!e.IsCorrect) { this.IsCorrect = false; return; }
                // An argument without a value, or one typed Newline, is reported on the argument
                // itself rather than on this statement.
                if (e.RunType == ReturnType.Null)
                { e.Error = ParserMessages.ExpectedValue; return; }
                if (e.RunType == ReturnType.Newline)
                { e.Error = ParserMessages.UnexpectedEnd; return; }

                // Check for the repeat counter function; overrides this function.
                this.RepCounting = e.RepCounting;

                // Prepare variables used by the output code blocks:
                ParameterExpression valExpr = Expression.Variable(typeof(bool), "val");
                List<Expression> list = new List<Expression>();

                // Parse return type into relative code block:
                switch (e.RunType)
                {
                    // A statically boolean argument folds to the constant true. Because e.Expr is
                    // not part of the result, the argument is not evaluated at run time.
                    case ReturnType.Bool:
                        this.expression = Expression.Constant(true, typeof(bool));
                        this.ConstValue = true;
                        this.IsConstant = true;
                        break;
                    case ReturnType.String:
                        ParameterExpression strExpr = Expression.Variable(typeof(string), "str");
                        list.Add(Expression.Assign(strExpr, e.Expr));
                        // The output check sits after the argument is evaluated and before
                        // parsing. It is added only when the argument can request output.
                        if (e.CanOutputBlock) list.Add(LogoExpression.ThrowIfOutputReq(wExpr, e));
                        // The TryParse call is the last expression, so its success flag is the
                        // block's value and must be bool. The parsed value in val is discarded,
                        // but val must still be declared in the block because the call writes to
                        // it.
                        list.Add(Expression.Call(
                            LogoExpression.m_Bool_TryParse,
                            strExpr,
                            valExpr));
                        this.expression = Expression.Block(
                            typeof(bool),
                            new ParameterExpression[] { strExpr, valExpr },
                            list);
                        break;
                    case ReturnType.Var:
                        ParameterExpression varExpr = Expression.Variable(typeof(object), "var");
                        ParameterExpression resExpr = Expression.Variable(typeof(bool), "result");
                        list.Add(Expression.Assign(varExpr, e.Expr));
                        // The promise is resolved before the output and null checks, so both of
                        // them see the final value.
                        list.Add(LogoExpression.ProcessPromise(varExpr)); // process on demand expressions.
                        if (e.CanOutputBlock) list.Add(LogoExpression.ThrowIfOutputReq(wExpr, e));
                        list.Add(LogoExpression.ThrowIfNull(varExpr, wExpr, e));
                        // At run time a boxed bool gives true, a string gives the TryParse result,
                        // and any other non-null object gives false.
                        list.Add(Expression.IfThenElse(
                            Expression.TypeIs(varExpr, typeof(bool)),
                            Expression.Assign(resExpr, Expression.Constant(true)),
                            Expression.IfThenElse(
                                Expression.TypeIs(varExpr, typeof(string)),
                                Expression.Assign(resExpr, Expression.Call(
                                    LogoExpression.m_Bool_TryParse,
                                    Expression.Convert(varExpr, typeof(string)),
                                    valExpr)),
                                Expression.Assign(resExpr, Expression.Constant(false)))));
                        // Ending the list with resExpr makes it the value of the block.
                        list.Add(resExpr);

                        this.expression = Expression.Block(
                            typeof(bool),
                            new ParameterExpression[] { varExpr, valExpr, resExpr },
                            list);
                        break;
                    // Any other static type, such as Double or List, can never be boolean. The
                    // result folds to false without evaluating the argument.
                    default:
                        this.expression = Expression.Constant(false, typeof(bool));
                        this.ConstValue = false;
                        this.IsConstant = true;
                        break;
                }

                // Set RunType:
                this.RunType = ReturnType.Bool;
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
            hashBoolP = Keywords.BOOLP.GetHashCode(),
            hashBoolP1 = Keywords.BOOLP1.GetHashCode();
        #endregion
    }
}
