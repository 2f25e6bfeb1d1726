/*
 * Builds an expression tree that picks one random element from its single argument. For lists,
 * property lists and arrays it returns an item at a random index. For strings, numbers and
 * booleans it returns one random character of their text form. Every index comes from
 * RandomStatement.Next called with the Count or Length, so picks draw from the shared rotating
 * generator pool. When the argument's type is only known at run time (Var), the tree checks it
 * when it runs: the collection case is tried first, then a string, then a double or bool turned
 * into text. Anything else sets the workspace error and throws LogoRunException.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq.Expressions;
using System.Dynamic;
using System.Threading;

namespace Logos
{
    public sealed class PickStatement : LogoExpression
    {
        /// <summary>
        /// The enclosed flag is ignored; pick always takes exactly one argument.
        /// </summary>
        public static System.Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        private static PickStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new PickStatement(scan, parent, wExpr);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private PickStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = Expressions.MathNames.PICK;

            ParseFirstToken();
            if (FirstToken.Hash == hashPick)
            {
                LogoExpression arg = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");
                if (arg == null)
                {
                    Error = ParserMessages.ExprFormat; return;
                }
                subexprList.Add(arg);
                // End is set right after the argument, so the statement already spans it if a
                // check below fails.
                LastToken = arg.LastToken;
                End = LastToken;

                if (!arg.IsCorrect || !LogoExpression.IsStringOrCollectionValue(arg, true))
                {
                    IsCorrect = false; return;
                }

                RepCounting = arg.RepCounting;
                // The case is chosen by the argument's static return type, which decides between
                // indexing a collection and taking a substring.
                switch (arg.RunType)
                {
                    case ReturnType.List:
                    case ReturnType.PList:
                    case ReturnType.Array:
                        {
                            // The temporary holds the collection so the argument is evaluated
                            // once, yet used for both Count and the indexer call. Next returns 0
                            // for a Count of 0, so index 0 is requested in that case.
                            var pV = Expression.Variable(typeof(ILogoRCollection));
                            expression = Expression.Block
                            (
                                typeof(object),
                                new[] { pV },
                                Expression.Assign(pV, LogoExpression.ParseCollectionValue(arg, wExpr)),
                                Expression.Call
                                (
                                    pV,
                                    LogoExpression.m_ILogoRCollection_getItem_int,
                                    Expression.Call(typeof(RandomStatement).GetMethod("Next"), Expression.Property(pV, "Count"))
                                )
                            );
                        }
                        // The item's type is unknown at parse time, so the result is typed Var.
                        RunType = ReturnType.Var;
                        break;

                    case ReturnType.String:
                        {
                            // Example: for "abc", Next(3) yields 0, 1 or 2, and Substring(index,
                            // 1) returns "a", "b" or "c".
                            var pV = Expression.Variable(typeof(string));
                            expression = Expression.Block
                            (
                                typeof(string),
                                new[] { pV },
                                Expression.Assign(pV, LogoExpression.ParseStringValue(arg, wExpr, false)),
                                Expression.Call
                                (
                                    pV,
                                    typeof(string).GetMethod("Substring", new Type[] { typeof(int), typeof(int) }),
                                    Expression.Call(typeof(RandomStatement).GetMethod("Next"), Expression.Property(pV, "Length")),
                                    Expression.Constant(1, typeof(int))
                                )
                            );
                        }
                        RunType = ReturnType.String;
                        break;
                    case ReturnType.Double:
                        {
                            // The number is formatted with Configuration.NumFormat first. The
                            // picked character can therefore be any character of that text, not
                            // only a digit.
                            var pV = Expression.Variable(typeof(string));
                            expression = Expression.Block
                            (
                                typeof(string),
                                new[] { pV },
                                Expression.Assign(pV, Expression.Call(LogoExpression.ParseNumValue(arg, wExpr), LogoExpression.m_Double_ToString, Expression.Constant(Configuration.NumFormat, typeof(NumberFormatInfo)))),
                                Expression.Call
                                (
                                    pV,
                                    typeof(string).GetMethod("Substring", new Type[] { typeof(int), typeof(int) }),
                                    Expression.Call(typeof(RandomStatement).GetMethod("Next"), Expression.Property(pV, "Length")),
                                    Expression.Constant(1, typeof(int))
                                )
                            );
                        }
                        RunType = ReturnType.String;
                        break;
                    case ReturnType.Bool:
                        {
                            // The bool goes through the same text-then-substring path as numbers,
                            // using m_Bool_ToString for its text.
                            var pV = Expression.Variable(typeof(string));
                            expression = Expression.Block
                            (
                                typeof(string),
                                new[] { pV },
                                Expression.Assign(pV, Expression.Call(LogoExpression.ParseBoolValue(arg, wExpr), LogoExpression.m_Bool_ToString)),
                                Expression.Call
                                (
                                    pV,
                                    typeof(string).GetMethod("Substring", new Type[] { typeof(int), typeof(int) }),
                                    Expression.Call(typeof(RandomStatement).GetMethod("Next"), Expression.Property(pV, "Length")),
                                    Expression.Constant(1, typeof(int))
                                )
                            );
                        }
                        RunType = ReturnType.String;
                        break;
                    case ReturnType.Var:
                        {
                            ParameterExpression eV1 = Expression.Variable(typeof(object));
                            ParameterExpression oV = Expression.Variable(typeof(object));
                            ParameterExpression fV = Expression.Variable(typeof(ILogoRCollection));
                            ParameterExpression sV = Expression.Variable(typeof(string));
                            List<Expression> statements = new List<Expression>();
                            // The value is boxed to object so the type tests below can run on it.
                            statements.Add(Expression.Assign(oV, Expression.Convert(arg.Expr, typeof(object))));
                            // The order matters: promise processing, the optional output-block
                            // check and the null check all run before any type test looks at the
                            // value.
                            statements.Add(LogoExpression.ProcessPromise(oV));
                            if (arg.CanOutputBlock) statements.Add(LogoExpression.ThrowIfOutputReq(wExpr, arg));
                            statements.Add(LogoExpression.ThrowIfNull(oV, wExpr, arg));

                            // TypeAs yields null rather than throwing when the value is not a
                            // collection, which selects the string branch.
                            statements.Add(Expression.Assign(fV, Expression.TypeAs(oV, typeof(ILogoRCollection))));
                            // Inside the string branch, a double or bool is converted to text the
                            // same way as in the statically typed cases. This keeps runtime and
                            // parse-time results consistent.
                            statements.Add
                            (
                                Expression.IfThenElse
                                (
                                    Expression.NotEqual(fV, Expression.Constant(null)),
                                    Expression.Assign
                                    (
                                        eV1,
                                        Expression.Call
                                        (
                                            fV,
                                            LogoExpression.m_ILogoRCollection_getItem_int,
                                            Expression.Call(typeof(RandomStatement).GetMethod("Next"), Expression.Property(fV, "Count"))
                                        )
                                    ),
                                    Expression.Block
                                    (
                                        new[] { sV },
                                        Expression.Assign(sV, Expression.TypeAs(oV, typeof(string))),
                                        Expression.IfThen
                                        (
                                            Expression.Equal(sV, Expression.Constant(null)),
                                            Expression.IfThenElse
                                            (
                                                Expression.TypeIs(oV, typeof(double)),
                                                Expression.Assign(sV, Expression.Call(Expression.Convert(oV, typeof(double)), LogoExpression.m_Double_ToString, Expression.Constant(Configuration.NumFormat, typeof(NumberFormatInfo)))),
                                                Expression.IfThen(Expression.TypeIs(oV, typeof(bool)),
                                                Expression.Assign
                                                (
                                                    sV,
                                                    Expression.Call(Expression.Convert(oV, typeof(bool)), LogoExpression.m_Bool_ToString)
                                                )
                                                )
                                            )
                                        ),
                                        Expression.IfThenElse
                                        (
                                            Expression.NotEqual(sV, Expression.Constant(null)),
                                            Expression.Assign
                                            (
                                                eV1,
                                                Expression.Call
                                                (
                                                    sV,
                                                    typeof(string).GetMethod("Substring", new Type[] { typeof(int), typeof(int) }),
                                                    Expression.Call(typeof(RandomStatement).GetMethod("Next"), Expression.Property(sV, "Length")),
                                                    Expression.Constant(1, typeof(int))
                                                )
                                            ),
                                            Expression.Block
                                            (
                                                Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(ParserMessages.ExpectedStringOrCollection)),
                                                Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(arg.FirstToken, typeof(Token)), Expression.Constant(arg.LastToken, typeof(Token)), Expression.Call(wExpr, Workspace.m_getError)))
                                            )
                                        )
                                    )
                                )
                            );
                            // The block's last expression is its value, so eV1 is what the pick
                            // returns.
                            statements.Add(eV1);
                            // sV is not declared here because it is scoped to the inner block of
                            // the string branch.
                            expression = Expression.Block(typeof(object), new[] { oV, fV, eV1 }, statements);
                        }
                        RunType = ReturnType.Var;
                        break;
                }

                End = LastToken;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }

        /// <summary>
        /// The hash is computed once and compared against each parsed first token's Hash.
        /// </summary>
        private static readonly int hashPick = Expressions.MathNames.PICK.GetHashCode();
    }
}
