/*
 * Builds the expression for the "not" primitive, which takes one boolean argument and yields its
 * negation. The constructor checks the first token against the name's hash and then parses the
 * argument. A constant argument is folded at parse time; any other argument becomes an
 * Expression.Not node. The factory turns an exception into a null result.
 */
using System;
using System.Linq.Expressions;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace Logos
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506")]
    public sealed class NotStatement : LogoExpression
    {
        private readonly static int hashNot = Expressions.MathNames.NOT.GetHashCode();

        public static Func<TokenQueue, Parser, ParameterExpression,
                           bool, LogoExpression> Get = GetImplementation;

        /// <summary>
        /// An exception becomes null. ParserStopped is set only when the buffer exists and has no
        /// error yet.
        /// </summary>
        private static NotStatement GetImplementation(TokenQueue scan, Parser parent,
                                                      ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new NotStatement(scan, parent, wExpr);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private NotStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr) : base(scan, parent, ReturnType.Null)
        {
            Class = LogoExpression.UiClass.Primitive;
            Name = Expressions.MathNames.NOT;

            ParseFirstToken();

            if (FirstToken.Hash == hashNot)
            {
                var arg = ParseArgExpression(mainInputScan, this, wExpr,
                                             false, CancellationToken.None, FnCallMode.Call, "bool");

                if (arg == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                // The span and children take in the argument before it is validated.
                LastToken = arg.LastToken;
                subexprList.Add(arg);

                if (!arg.IsCorrect || !IsBoolValue(arg))
                {
                    IsCorrect = false;
                    return;
                }

                RepCounting = arg.RepCounting;

                // A constant argument is folded here. For example, a constant true gives
                // ConstValue false and a constant expression. IsConstant is set, so enclosing
                // expressions that test it, such as OrStatement, can fold further.
                if (arg.IsConstant)
                {
                    bool argValue;

                    // A constant that cannot be read as a bool makes the statement incorrect.
                    if (!ParseBoolConst(arg, out argValue))
                    {
                        IsCorrect = false;
                        return;
                    }

                    ConstValue = !argValue;
                    expression = Expression.Constant(ConstValue, typeof(bool));
                    IsConstant = true;
                }
                else expression = Expression.Not(ParseBoolValue(arg, wExpr));

                RunType = ReturnType.Bool;
                End = LastToken;
                return;
            }

            Error = ParserMessages.UnexpectedToken;
        }
    }
}
