/*
 * Parses the set-palette command, which takes one value of any type, and compiles a call to Result
 * that hands the value to the workspace's TurtleColors palette as its current set. Get wraps the
 * private constructor and returns null on any construction exception. The constructor keeps the
 * argument as an object expression, together with its first and last tokens, which Result uses to
 * place run-time errors. ConvertToMemberCall packs that same expression into a one-element array
 * for a delegate that calls Result.
 */
using System;
using System.Text;
using System.Threading;

using System.Linq.Expressions;
using System.Reflection;

namespace Logos
{
    /// <summary>
    /// Set Turtle.colors new array
    /// </summary>
    public sealed class SetPaletteStatement : LogoExpression, IMemberActionCall
    {
        /// <summary>
        /// Compared with FirstToken.Hash so that only the set-palette command is accepted.
        /// </summary>
        private static readonly int hashSetPalette = Expressions.TurtleCmdNames.SETPALETTE.GetHashCode();

        #region Factory

        /// <summary>
        /// Parser-facing factory. Any exception during construction yields null and marks a
        /// still-correct scan buffer as ParserStopped.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get =
        delegate (TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new SetPaletteStatement(scan, parent, wExpr);
            }
            catch
            {
                // mark scan line as possible infinite loop for linecache
                if ((scan.Buffer != null && scan.Buffer.IsCorrect))
                    scan.Buffer.Error = ParserMessages.ParserStopped;

                return null;
            }
        };

        #endregion

        #region SetPalette

        // argument
        private readonly Expression palExpr;
        // tokens for error marking
        private readonly Token errStartToken;
        /// <summary>
        /// These two tokens bound the palette argument and are passed into Result to mark run-time
        /// errors.
        /// </summary>
        private readonly Token errStopToken;

        // ctor.
        private SetPaletteStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = Expressions.TurtleCmdNames.SETPALETTE;

            ParseFirstToken();

            if (FirstToken.Hash == hashSetPalette)
            {
                var vTmp = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");

                if (vTmp == null)
                {
                    // mark scan line as possible infinite loop for linecache
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                subexprList.Add(vTmp);
                LastToken = vTmp.LastToken;
                End = LastToken;

                // The argument must be correct and must yield a value. A Null result sets
                // ExpectedValue and a Newline result sets UnexpectedEnd, both on the argument
                // rather than on the statement.
                if (!vTmp.IsCorrect)
                {
                    IsCorrect = false;
                    return;
                }

                if (vTmp.RunType == ReturnType.Null)
                {
                    vTmp.Error = ParserMessages.ExpectedValue;
                    return;
                }

                if (vTmp.RunType == ReturnType.Newline)
                {
                    vTmp.Error = ParserMessages.UnexpectedEnd;
                    return;
                }

                RepCounting = vTmp.RepCounting;

                // there can be any value
                palExpr = Expression.Convert(vTmp.Expr, typeof(object));

                // The argument's token span is captured only after validation, so the fields are
                // set only when a call is built.
                errStartToken = vTmp.FirstToken;
                errStopToken = vTmp.LastToken;

                // The call passes the workspace, the boxed palette value, and the two tokens as
                // constants baked into the tree.
                expression = Expression.Call(m_Result, wExpr, palExpr,
                    Expression.Constant(errStartToken, typeof(Token)), Expression.Constant(errStopToken, typeof(Token)));

                RunType = ReturnType.Null;
                // End ends up at the argument's last token, the same value set right after
                // parsing.
                End = LastToken;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }

        static readonly MethodInfo m_Result =
            typeof(SetPaletteStatement).GetMethod("Result", BindingFlags.Static | BindingFlags.NonPublic);

        /// <summary>
        /// Runs the set-palette step: it resolves the value, rejects null, and passes anything else
        /// to SetCurrent.
        /// </summary>
        private static void Result(Workspace w, object palette, Token errStart, Token errStop)
        {
            // The promise is resolved before the null check, so a promise that resolves to null is
            // reported as a missing value.
            ProcessPromise(ref palette);

            if (palette != null)
            {
                try
                {
                    // it throws exceptions on a number of errors
                    w.TurtleColors.SetCurrent(palette);
                }
                catch (Exception ex)
                {
                    // Errors from SetCurrent become a LogoRunException spanning the argument and
                    // keeping the original message.
                    throw new LogoRunException(errStart, errStop, ex.Message);
                }
            }
            else
            {
                // A null palette throws ExpectedValue, anchored at the argument's start token.
                throw new LogoRunException(errStart, errStart, ParserMessages.ExpectedValue);
            }
        }
        #endregion

        #region IMemberActionCall members

        /// <summary>
        /// Convert expression into a member function call.
        /// </summary>
        /// <returns>Prepared library function call</returns>
        public ActionTask ConvertToMemberCall()
        {
            // This method replaces expression with a block that fills a one-slot object array with
            // the palette value.
            var argsE = Expression.Variable(typeof(object[]), "args");

            // sets args array
            expression = Expression.Block(typeof(object[]), new[] { argsE },
                Expression.Assign(argsE, Expression.New(c_ObjectArray_int, Expression.Constant(1))),
                Expression.Call(argsE, m_Array_SetValue_o_int, Expression.Convert(palExpr, typeof(object)), Expression.Constant(0)),
                argsE);

            Action<Workspace, object[]> fn =
                delegate (Workspace w, object[] args)
                {
                    // The delegate passes slot 0 unchanged, together with this instance's error
                    // tokens.
                    SetPaletteStatement.Result(w, args[0], errStartToken, errStopToken);
                };

            // The flags combine a preference for a remote call with running only on a remote
            // object.
            return new ActionTask(fn, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
        }
        #endregion
    }
}
