/*
 * Parses the rerandom primitive, which reads one numeric argument, converts it to an int and emits
 * a call to RandomStatement.Rerandom. Running the compiled expression reseeds the whole generator
 * pool, so later random, uniform, normal and pick draws repeat for the same seed.
 */
using System;
using System.Linq.Expressions;
using System.Threading;

namespace Logos
{
    public sealed class RerandomStatement : LogoExpression
    {
        public static System.Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        private static RerandomStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                // The enclosed flag is ignored; exactly one argument is read.
                return new RerandomStatement(scan, parent, wExpr);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private RerandomStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = Expressions.MathNames.RERANDOM;

            ParseFirstToken();
            if (FirstToken.Hash == hashRe)
            {
                LogoExpression arg = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");
                if (arg == null)
                {
                    Error = ParserMessages.ExprFormat; return;
                }
                subexprList.Add(arg);
                LastToken = arg.LastToken;
                // End is fixed before validation, so the statement spans its argument even when
                // the numeric check fails.
                End = LastToken;

                if (!arg.IsCorrect || !LogoExpression.IsNumValue(arg))
                {
                    IsCorrect = false; return;
                }

                RepCounting = arg.RepCounting;
                // The seed is converted to int to match Rerandom's int parameter.
                Expression e1 = LogoExpression.ParseIntValue(arg, wExpr);
                expression = System.Linq.Expressions.Expression.Call(typeof(RandomStatement).GetMethod("Rerandom"), e1);
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }

        /// <summary>
        /// The hash is compared against the first token's Hash to recognise the primitive.
        /// </summary>
        private static readonly int hashRe = Expressions.MathNames.RERANDOM.GetHashCode();
    }
}
