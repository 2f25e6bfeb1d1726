using System;
using System.Collections.Generic;
using System.Text;
using System.Linq.Expressions;
using System.Threading;

namespace Logos
{
    /// <summary>
    /// The WORDP statement.
    /// </summary>
    public sealed class WordPStatement : LogoExpression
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
        private static WordPStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new WordPStatement(scan, parent, wExpr); }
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
        private WordPStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, LogoExpression.ReturnType.Null)
        {
            this.Class = UiClass.Keyword;
            this.Name = Keywords.WORDP;

            // Read statement name and check that the first token is the correct identifier
            this.ParseFirstToken();
            if (this.FirstToken.Hash == WordPStatement.hashWordP ||
                this.FirstToken.Hash == WordPStatement.hashWordP1)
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
                this.LastToken = e.LastToken;
                this.End = this.LastToken;
                if (!e.IsCorrect) { this.IsCorrect = false; return; }
                if (e.RunType == ReturnType.Null)
                { e.Error = ParserMessages.ExpectedValue; return; }
                if (e.RunType == ReturnType.Newline)
                { e.Error = ParserMessages.UnexpectedEnd; return; }

                // Check for the repeat counter function; overrides this function.
                this.RepCounting = e.RepCounting;

                // Parse return type into relative code block:
                switch (e.RunType)
                {
                    case ReturnType.String:
                    case ReturnType.Double:
                        this.expression = Expression.Constant(true, typeof(bool));
                        this.ConstValue = true;
                        this.IsConstant = true;
                        break;
                    case ReturnType.Var:
                        ParameterExpression varExpr = Expression.Variable(typeof(object), "var");
                        List<Expression> list = new List<Expression>();
                        list.Add(Expression.Assign(varExpr, e.Expr));
                        list.Add(LogoExpression.ProcessPromise(varExpr)); // process on demand expressions.
                        if (e.CanOutputBlock) list.Add(LogoExpression.ThrowIfOutputReq(wExpr, e));
                        list.Add(LogoExpression.ThrowIfNull(varExpr, wExpr, e));
                        list.Add(Expression.OrElse(
                            Expression.TypeIs(varExpr, typeof(string)),
                            Expression.TypeIs(varExpr, typeof(double))));

                        this.expression = Expression.Block(
                            typeof(bool),
                            new ParameterExpression[] { varExpr },
                            list);
                        break;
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
            hashWordP = Keywords.WORDP.GetHashCode(),
            hashWordP1 = Keywords.WORDP1.GetHashCode();
        #endregion
    }
}
