/*
 * Parses the USE keyword and the argument expressions after it into one LINQ expression. Get calls
 * the private constructor and turns any exception into a null result. The constructor checks the
 * first token and then calls AddBase once for each argument. Each argument must be either a
 * FunctionCallStatement that returns no value or a FnDynamicCallStatement. Without the enclosed
 * flag only one argument is read. With it, every remaining token is consumed, and the parts are
 * joined into an Expression.Block.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq.Expressions;
using Logos.Functions;

namespace Logos
{
    /// <summary>
    /// "USE" followed by an expression giving a block to
    /// be evaluated in current context, and returning its value.
    /// </summary>
    public sealed class UseStatement : LogoExpression { // returns null on any error

        /// <summary>
        /// Has the same delegate shape as the Get fields of the other statement classes, so all of
        /// them can be stored and called through one type.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get =
            GetImplementation;

        private static UseStatement GetImplementation(TokenQueue scan, Parser parent,
                ParameterExpression wExpr, bool enclosed)
        {
            try {
                return new UseStatement(scan, parent, wExpr, enclosed);
            } catch {
                // ParserStopped is written only while the buffer still reports no error, so an
                // error already recorded is not overwritten.
                if (scan.Buffer != null && scan.Buffer.IsCorrect) {
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }
                return null;
            }
        }

        private static readonly int hashUse = Keywords.USE.GetHashCode();

        private UseStatement(TokenQueue scan, Parser parent,
                ParameterExpression wExpr, bool enclosed) : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.FnUse;
            Name = Keywords.USE;

            ParseFirstToken();

            if (FirstToken.Hash == hashUse) { // This might have been checked before now
                Expression ex1 = AddBase(wExpr);

                // A null from AddBase means the argument failed to parse or was rejected. The
                // statement is marked incorrect, and expression stays unset.
                if (ex1 == null) {
                    IsCorrect = false;
                    return;
                }

                // When not enclosed, only the first argument is taken, even if tokens remain. When
                // enclosed with nothing left, the single expression is used directly instead of a
                // one-item block.
                if (!enclosed || mainInputScan.Count == 0) {
                    expression = ex1;
                    return;
                }

                List<Expression> exlist = new List<Expression>();
                exlist.Add(ex1);

                // Every remaining argument is consumed. For example, an enclosed USE with three
                // calls builds a three-item block that runs them in order.
                while (mainInputScan.Count > 0) {
                    ex1 = AddBase(wExpr);

                    if (ex1 == null) {
                        IsCorrect = false;
                        return;
                    }

                    exlist.Add(ex1);
                }

                expression = Expression.Block(exlist);
            }
            else {
                Error = ParserMessages.UnexpectedToken;
            }
        } // end constructor

        /// <summary>
        /// Parses one argument from mainInputScan in FnCallMode.Use with a default, never-cancelled
        /// token. The argument is recorded as a subexpression and LastToken/End are moved past it
        /// even when it is incorrect, so the statement's span covers it. Returns null on any
        /// failure.
        /// </summary>
        private Expression AddBase(ParameterExpression wExpr)
        {
            LogoExpression eblock = ParseArgExpression(mainInputScan, this, wExpr,
                    false, new CancellationToken(), FnCallMode.Use, "arg");

            if (eblock == null) {
                Error = ParserMessages.ExprFormat;
                return null;
            }

            subexprList.Add(eblock);
            LastToken = eblock.LastToken;
            End = LastToken;

            if (!eblock.IsCorrect) {
                return null;
            }

            // OR-ed in, so RepCounting is set if any argument sets it.
            RepCounting |= eblock.RepCounting;

            Expression e1 = null;

            if (CreateCode) {
                if (eblock is FunctionCallStatement) {
                    if (eblock.RunType == ReturnType.None) {
                        e1 = eblock.Expr;
                    }
                    else {
                        // A function call that yields a value is rejected. The error is put on the
                        // argument itself, e1 stays null, and the caller marks the statement
                        // incorrect.
                        eblock.Error = FunctionMessages.ConstrReturnsValue;
                    }
                }
                else if (eblock is FnDynamicCallStatement) {
                    e1 = eblock.Expr;
                }
                else {
                    // Any argument that is neither kind of call gets ExpectedFnCall and yields
                    // null.
                    eblock.Error = ParserMessages.ExpectedFnCall;
                }
            }
            else {
                // When no code is being built, Expression.Empty is still non-null, so the caller
                // keeps parsing the following arguments.
                e1 = Expression.Empty();
            }

            return e1;
        }
    }
}
