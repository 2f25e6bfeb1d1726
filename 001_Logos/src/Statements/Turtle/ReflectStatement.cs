/*
 * Parses the reflect command, which takes one collection argument and mirrors the turtle by that
 * vector. The constructor checks the command token, parses and validates the argument, and
 * compiles a call to the static Result with the workspace, the collection, and the argument's
 * first and last tokens for error reporting. Result converts the collection to a vector and picks
 * the 2D or 3D reflection by its length. ConvertToMemberCall reuses the stored vector expression
 * and tokens to build an argument array and a matching action for remote calls.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

using Logos.Expressions;

namespace Logos
{
    public sealed class ReflectStatement : LogoExpression, IMemberActionCall
    {
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;
        static readonly int hashReflect = TurtleCmdNames.REFLECT.GetHashCode();
        /// <summary>
        /// Kept after construction because ConvertToMemberCall packs this value into its argument
        /// array.
        /// </summary>
        readonly Expression vecExpr;
        /// <summary>
        /// Span of the argument's source tokens, passed to every run-time error so the message
        /// points at the argument.
        /// </summary>
        readonly Token errStartToken, errStopToken;
        /// <summary>
        /// Result is private and static, so NonPublic | Static is needed for this reflection lookup
        /// to find it.
        /// </summary>
        static readonly MethodInfo m_Result = typeof(ReflectStatement).GetMethod("Result", BindingFlags.NonPublic | BindingFlags.Static);

        static ReflectStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new ReflectStatement(scan, parent, wExpr);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
            }
            return null;
        }

        private ReflectStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.REFLECT;
            ParseFirstToken();
            if (FirstToken.Hash == hashReflect)
            {
                LogoExpression x = ParseArgExpression(mainInputScan, this, wExpr, false);
                if (x == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                subexprList.Add(x);
                LastToken = End = x.LastToken;
                // LastToken and End are set before this check, so a rejected argument still
                // reports its full span.
                if (!x.IsCorrect || !IsCollectionValue(x))
                {
                    IsCorrect = false;
                    return;
                }
                RepCounting = x.RepCounting;
                errStartToken = x.FirstToken;
                errStopToken = x.LastToken;
                vecExpr = ParseCollectionValue(x, wExpr);

                // The tokens are embedded as constants, so each compiled call carries its own
                // error location.
                expression = Expression.Call(m_Result, wExpr, vecExpr, Expression.Constant(errStartToken, typeof(Token)), Expression.Constant(errStopToken, typeof(Token)));
                return;
            }
            Error = ParserMessages.UnexpectedToken;
        }

        /// <summary>
        /// Any conversion failure is rethrown as LogoRunException over the argument's tokens.
        /// Length selects the operation: [1 0] goes to ReflectByVector2D, [1 0 0] to
        /// ReflectByVector3D, and any other length fails with CollectionLengthError formatted with
        /// "2-3".
        /// </summary>
        static void Result(Workspace w, ILogoRCollection pos, Token errStart, Token errStop)
        {
            double[] vector;
            try
            {
                vector = pos.ToVector();
            }
            catch (Exception ex)
            {
                throw new LogoRunException(errStart, errStop, ex.Message);
            }
            if (vector.Length == 2)
            {
                w.ReflectByVector2D(vector);
            }
            else if (vector.Length == 3)
            {
                w.ReflectByVector3D(vector);
            }
            else
                throw new LogoRunException(errStart, errStop, string.Format(ParserMessages.CollectionLengthError, "2-3"));
        }

        public ActionTask ConvertToMemberCall()
        {
            ParameterExpression args = Expression.Variable(typeof(object[]), "args");
            // The block evaluates vecExpr once, boxes it into slot 0 of a one-element array, and
            // yields that array as the call's arguments.
            expression = Expression.Block(typeof(object[]), new ParameterExpression[] { args },
                Expression.Assign(args, Expression.New(c_ObjectArray_int, Expression.Constant(1, typeof(int)))),
                Expression.Call(args, m_Array_SetValue_o_int, Expression.Convert(vecExpr, typeof(object)), Expression.Constant(0, typeof(int))),
                args);
            // The lambda captures this instance's tokens, so each statement gets its own delegate;
            // the cast expects slot 0 to hold the collection stored by the block above.
            Action<Workspace, object[]> a = (w, args2) => Result(w, (ILogoRCollection)args2[0], errStartToken, errStopToken);
            return new ActionTask(a, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
        }
    }
}
