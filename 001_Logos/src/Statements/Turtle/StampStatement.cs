/*
 * Parses the stamp command, which takes an image argument and, when enclosed, an optional numeric
 * alpha, and compiles a call to Workspace.StampImage with both. Get wraps the private constructor
 * and returns null on any construction exception. The image and alpha expressions are kept in
 * fields. ConvertToMemberCall packs them into a two-element array for a delegate that calls
 * StampImage on a given workspace.
 */
using System;
using System.Text;
using System.Threading;

using System.Linq.Expressions;
using System.Reflection;

namespace Logos
{
    /// <summary>
    /// Stamp an image onto the canvas
    /// </summary>
    public sealed class StampStatement : LogoExpression, IMemberActionCall
    {
        /// <summary>
        /// Compared with FirstToken.Hash so that only the stamp command is accepted.
        /// </summary>
        private static readonly int hashStamp = Expressions.TurtleCmdNames.STAMP.GetHashCode();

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
                return new StampStatement(scan, parent, wExpr, enclosed);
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

        #region Stamp

        // caller, alpha
        private readonly Expression imgExpr;
        /// <summary>
        /// Alpha as a double expression, which is the constant 100.0 when no alpha argument is
        /// given.
        /// </summary>
        private readonly Expression alphaExpr;

        // ctor.
        private StampStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = Expressions.TurtleCmdNames.STAMP;

            ParseFirstToken();

            if (FirstToken.Hash == StampStatement.hashStamp)
            {
                var imgTmp = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");

                if (imgTmp == null)
                {
                    // mark scan line as possible infinite loop for linecache
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                LastToken = imgTmp.LastToken;
                subexprList.Add(imgTmp);

                // The first argument must be correct and must yield an image; otherwise the
                // statement is marked incorrect without a message.
                if (!imgTmp.IsCorrect || !IsImageValue(imgTmp))
                {
                    IsCorrect = false;
                    return;
                }

                RepCounting = imgTmp.RepCounting;
                // imgExpr keeps the converted image for the member-call path.
                imgExpr = ParseImageValue(imgTmp, wExpr);

                // Alpha is parsed only when enclosed is true and tokens remain; otherwise 100.0 is
                // used.
                if (enclosed == false || mainInputScan.Count == 0)
                {
                    alphaExpr = Expression.Constant(100.0, typeof(double));
                }
                else
                {
                    var alphaTmp = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");

                    if (alphaTmp == null)
                    {
                        // mark scan line as possible infinite loop for linecache
                        Error = ParserMessages.ExprFormat;
                        return;
                    }

                    LastToken = alphaTmp.LastToken;
                    subexprList.Add(alphaTmp);

                    if (!alphaTmp.IsCorrect || !IsNumValue(alphaTmp))
                    {
                        IsCorrect = false;
                        return;
                    }

                    RepCounting |= alphaTmp.RepCounting;

                    // A constant alpha is embedded directly as a double constant taken from
                    // ConstValue. Other numeric expressions go through ParseNumValue.
                    if (alphaTmp.IsConstant)
                        alphaExpr = Expression.Constant((double)alphaTmp.ConstValue, typeof(double));
                    else
                        alphaExpr = ParseNumValue(alphaTmp, wExpr);
                }

                // Reflection selects the StampImage overload that takes a LogoImage and a double,
                // matching the two arguments built above.
                expression = Expression.Call(wExpr,
                    typeof(Workspace).GetMethod("StampImage", new Type[] { typeof(LogoImage), typeof(double) }),
                    ParseImageValue(imgTmp, wExpr), alphaExpr);
            
                RunType = ReturnType.Null;
                // End is set only here, after both arguments have parsed; the earlier returns
                // leave it as the base constructor left it.
                End = LastToken;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }
        #endregion

        #region IMemberActionCall members

        /// <summary>
        /// Convert expression into a member function call.
        /// </summary>
        public ActionTask ConvertToMemberCall()
        {
            // This method replaces expression with a block that fills a two-slot object array:
            // image, then alpha.
            var argsE = Expression.Variable(typeof(object[]), "args");

            expression = Expression.Block(typeof(object[]), new[] { argsE },
                Expression.Assign(argsE, Expression.New(c_ObjectArray_int, Expression.Constant(2))),
                Expression.Call(argsE, m_Array_SetValue_o_int, Expression.Convert(imgExpr, typeof(object)), Expression.Constant(0)),
                Expression.Call(argsE, m_Array_SetValue_o_int, Expression.Convert(alphaExpr, typeof(object)), Expression.Constant(1)),
                argsE);

            Action<Workspace, object[]> fn =
                delegate (Workspace w, object[] args)
                {
                    // The delegate casts slot 0 to LogoImage and unboxes slot 1 as a double,
                    // matching the order in which the block fills them.
                    w.StampImage((LogoImage)args[0], (double)args[1]);
                };

            // The flags combine a preference for a remote call with running only on a remote
            // object.
            return new ActionTask(fn, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
        }
        #endregion
    }
}
