/*
 * Parses the set-color command: a numeric index, a color value of any type, and, when enclosed, an
 * optional numeric alpha. It compiles these into a call to Result that stores the color in the
 * workspace's TurtleColors palette. Arguments are read left to right from mainInputScan, and each
 * must pass its check before the next is read, so the first bad argument ends parsing. The first
 * and last tokens of the color argument are kept so that run-time palette errors point at that
 * argument. ConvertToMemberCall reuses the three stored expressions to fill an object array for a
 * delegate that calls the same Result.
 */
using System;
using System.Text;
using System.Threading;

using System.Linq.Expressions;
using System.Reflection;

namespace Logos
{
    /// <summary>
    /// Set turtle color
    /// </summary>
    public sealed class SetColorStatement : LogoExpression, IMemberActionCall
    {
        /// <summary>
        /// Compared with FirstToken.Hash so that only the set-color command is accepted.
        /// </summary>
        private static readonly int hashSetColor = Logos.Expressions.TurtleCmdNames.SETCOLOR.GetHashCode();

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
                return new SetColorStatement(scan, parent, wExpr, enclosed);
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

        #region SetColor

        // arguments
        private readonly Expression iExpr;
        /// <summary>
        /// The color value is boxed to object because any type is accepted here; only the palette
        /// checks it when run.
        /// </summary>
        private readonly Expression vExpr;
        /// <summary>
        /// Alpha as a double expression, which is the constant 100.0 when no alpha argument is
        /// given.
        /// </summary>
        private readonly Expression aExpr;

        // tokens for error marking
        private readonly Token vErrStartToken;
        /// <summary>
        /// These two tokens bound the color argument and are passed into Result, so errors mark
        /// only that argument.
        /// </summary>
        private readonly Token vErrStopToken;

        // ctor.
        private SetColorStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = Expressions.TurtleCmdNames.SETCOLOR;

            ParseFirstToken();

            if (FirstToken.Hash == SetColorStatement.hashSetColor)
            {
                // first argument. index
                var iTmp = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");

                if (iTmp == null)
                {
                    // mark scan line as possible infinite loop for linecache
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                subexprList.Add(iTmp);
                LastToken = iTmp.LastToken;
                End = LastToken;

                // The index must be numeric, and ParseIntValue then turns it into an int
                // expression for Result.
                if (!iTmp.IsCorrect || !IsNumValue(iTmp))
                {
                    IsCorrect = false;
                    return;
                }

                iExpr = ParseIntValue(iTmp, wExpr);

                // second argument. color spec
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

                // The color argument only has to be correct and yield a value. A Null result sets
                // ExpectedValue and a Newline result sets UnexpectedEnd, both on the argument
                // itself rather than on the statement.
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

                RepCounting = iTmp.RepCounting || vTmp.RepCounting;
                vErrStartToken = vTmp.FirstToken;
                vErrStopToken = vTmp.LastToken;

                // there can be any value
                vExpr = Expression.Convert(vTmp.Expr, typeof(object));

                // Alpha is parsed only when enclosed is true and tokens remain; otherwise 100.0 is
                // used.
                if (enclosed && mainInputScan.Count > 0)
                {
                    var aTmp = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");

                    if (aTmp == null)
                    {
                        // mark scan line as possible infinite loop for linecache
                        Error = ParserMessages.ExprFormat;
                        return;
                    }

                    subexprList.Add(aTmp);
                    LastToken = aTmp.LastToken;
                    End = LastToken;

                    if (!aTmp.IsCorrect || !IsNumValue(aTmp))
                    {
                        IsCorrect = false;
                        return;
                    }

                    // The statement counts for RepCounting if any of its three arguments does.
                    RepCounting |= aTmp.RepCounting;
                    aExpr = ParseNumValue(aTmp, wExpr);
                }
                else
                {
                    aExpr = Expression.Constant(100.0, typeof(double));
                }

                // ready to run
                expression = Expression.Call(m_Result, wExpr, iExpr, vExpr, aExpr,
                    Expression.Constant(vErrStartToken, typeof(Token)), Expression.Constant(vErrStopToken, typeof(Token)));
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }

        static readonly MethodInfo m_Result =
            typeof(SetColorStatement).GetMethod("Result", BindingFlags.Static | BindingFlags.NonPublic);

        /// <summary>
        /// Runs the set-color step: it resolves the color, chooses an AddColor overload from alpha,
        /// and turns palette errors into LogoRunException.
        /// </summary>
        private static void Result(Workspace w, int idx, object color, double alpha,
            Token errStart, Token errStop)
        {
            // ProcessPromise runs before the palette call, so the color passed on is whatever it
            // leaves in color.
            ProcessPromise(ref color);

            try
            {
                // An alpha of 100 or more uses the two-argument AddColor. For example, alpha 100
                // or 150 takes this branch, while 50 is passed on as 50.
                if (alpha >= 100.0)
                {
                    w.TurtleColors.AddColor(idx, color);
                }
                else
                {
                    w.TurtleColors.AddColor(idx, color, alpha);
                }
            }
            catch (Exception ex)
            {
                // Any palette error becomes a LogoRunException spanning the color argument and
                // carrying the original message.
                throw new LogoRunException(errStart, errStop, ex.Message);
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
            // This method replaces expression with a block that fills a three-slot object array:
            // index, color, alpha.
            var argsE = Expression.Variable(typeof(object[]), "args");

            // sets args array
            expression = Expression.Block(typeof(object[]), new[] { argsE },
                Expression.Assign(argsE, Expression.New(c_ObjectArray_int, Expression.Constant(3))),
                Expression.Call(argsE, m_Array_SetValue_o_int, Expression.Convert(iExpr, typeof(object)), Expression.Constant(0)),
                Expression.Call(argsE, m_Array_SetValue_o_int, vExpr, Expression.Constant(1)),
                Expression.Call(argsE, m_Array_SetValue_o_int, Expression.Convert(aExpr, typeof(object)), Expression.Constant(2)),
                argsE);

            Action<Workspace, object[]> fn =
                delegate (Workspace w, object[] args)
                {
                    // The delegate unboxes an int from slot 0 and a double from slot 2, and passes
                    // the color in slot 1 unchanged. The error tokens come from this instance's
                    // fields.
                    SetColorStatement.Result(w, (int)args[0], args[1], (double)args[2], vErrStartToken, vErrStopToken);
                };

            // The flags combine a preference for a remote call with running only on a remote
            // object.
            return new ActionTask(fn, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
        }
        #endregion
    }
}
