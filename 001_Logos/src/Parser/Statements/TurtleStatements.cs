/*
 * Parses SETTURTLECOLOR or its short form SETTC into an expression tree that calls the static
 * Result. Result gets the workspace, the colour boxed to object, an alpha and the colour
 * argument's token span. Alpha comes from an optional second numeric argument, read only when the
 * call is enclosed and tokens remain; otherwise it is 100. The colour and alpha expressions and
 * the error tokens are kept in fields. ConvertToMemberCall uses them to rebuild `expression` as a
 * two-element object array and to return an action that unpacks that array and calls Result.
 */
using System;
using System.Linq.Expressions;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using Logos.Functions;
using Logos.Expressions;

namespace Logos
{
    public sealed class SetTurtleColorStatement : LogoExpression, IMemberActionCall
    {
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        readonly static Int32 hashSetTurtleColor = TurtleCmdNames.SETTURTLECOLOR.GetHashCode();
        readonly static Int32 hashSetTC = TurtleCmdNames.SETTC.GetHashCode();
        /// <summary>
        /// Expression.Call needs a MethodInfo. Result is private and static, so both binding flags
        /// are required; without them GetMethod returns null.
        /// </summary>
        readonly static System.Reflection.MethodInfo m_Result = typeof(SetTurtleColorStatement).GetMethod(nameof(Result), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

        /// <summary>
        /// Filled in only by a successful parse; ConvertToMemberCall reads these afterwards.
        /// </summary>
        readonly Expression vExpr;
        readonly Expression aExpr;
        readonly Token vErrStartToken;
        readonly Token vErrStopToken;

        static SetTurtleColorStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, Boolean enclosed)
        {
            try
            {
                return new SetTurtleColorStatement(scan, parent, wExpr, enclosed);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                {
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }

                return null;
            }
        }
        SetTurtleColorStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, Boolean enclosed) :
            base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.SETTURTLECOLOR;

            ParseFirstToken();

            // Either spelling is accepted, and both give the statement the same Name.
            if (hashSetTC == FirstToken.Hash || hashSetTurtleColor == FirstToken.Hash)
            {
                var vExprMain = ParseArgExpression(mainInputScan, this, wExpr, false, new CancellationToken(), FnCallMode.Call, "arg");

                if (vExprMain == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                subexprList.Add(vExprMain);
                LastToken = vExprMain.LastToken;
                End = LastToken;

                if (!vExprMain.IsCorrect)
                {
                    IsCorrect = false;
                    return;
                }
                else if (ReturnType.Null == vExprMain.RunType)
                {
                    vExprMain.Error = ParserMessages.ExpectedValue;
                    return;
                }
                else if (ReturnType.Newline == vExprMain.RunType)
                {
                    vExprMain.Error = ParserMessages.UnexpectedEnd;
                    return;
                }

                RepCounting = vExprMain.RepCounting;

                // The tokens are embedded as constants, so a run-time failure points at the colour
                // argument rather than at the whole statement.
                vErrStartToken = vExprMain.FirstToken;
                vErrStopToken = vExprMain.LastToken;
                vExpr = Expression.Convert(vExprMain.Expr, typeof(object));

                if (enclosed && mainInputScan.Count > 0)
                {
                    var vExprAlpha = ParseExpression(mainInputScan, this, wExpr, false, new CancellationToken(), FnCallMode.Call);

                    if (vExprAlpha == null)
                    {
                        Error = ParserMessages.ExprFormat;
                        return;
                    }

                    subexprList.Add(vExprAlpha);
                    LastToken = vExprAlpha.LastToken;
                    End = LastToken;

                    if (!vExprAlpha.IsCorrect || !IsNumValue(vExprAlpha))
                    {
                        IsCorrect = false;
                        return;
                    }

                    RepCounting |= vExprAlpha.RepCounting;
                    aExpr = ParseNumValue(vExprAlpha, wExpr);
                }
                else
                {
                    // With no alpha given, the default is the Double constant 100.
                    aExpr = Expression.Constant(100d, typeof(Double));
                }

                expression = Expression.Call(m_Result, wExpr, vExpr, aExpr,
                    Expression.Constant(vErrStartToken, typeof(Token)),
                    Expression.Constant(vErrStopToken, typeof(Token)));
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }

        /// <summary>
        /// color is passed by ref to ProcessPromise, which may replace it before the colour
        /// conversion runs.
        /// </summary>
        static void Result(Workspace w, object color, Double alpha, Token errStart, Token errStop)
        {
            ProcessPromise(ref color);

            try
            {
                // Any exception from the conversion is rethrown as a LogoRunException spanning the
                // colour argument. Only the message is kept.
                w.TurtleImgColor = w.TurtleColors.FromResult(color, alpha);
            }
            catch (Exception e)
            {
                throw new LogoRunException(errStart, errStop, e.Message);
            }
        }

        /// <summary>
        /// Call this only on a statement that parsed correctly; otherwise vExpr and aExpr are null
        /// and Expression.Convert throws. It replaces `expression`, so the tree now returns [color,
        /// alpha] instead of calling Result.
        /// </summary>
        public ActionTask ConvertToMemberCall()
        {
            var args = Expression.Variable(typeof(Object[]), "args");

            expression = Expression.Block(typeof(Object[]), new[] { args },
            Expression.Assign(args, Expression.New(c_ObjectArray_int, Expression.Constant(2))),
            Expression.Call(args, m_Array_SetValue_o_int, Expression.Convert(vExpr, typeof(Object)), Expression.Constant(0)),
            Expression.Call(args, m_Array_SetValue_o_int, Expression.Convert(aExpr, typeof(Object)), Expression.Constant(1)), args);

            // Unpacks the array in the same order: index 0 is the colour and index 1 is unboxed as
            // Double. The error tokens come from this instance.
            Action<Workspace, Object[]> lambda = (w, values) => Result(w, values[0], (Double)values[1], vErrStartToken, vErrStopToken);
            return new ActionTask(lambda, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
        }
    }
}
