/*
 * Parses the towards function, which takes a two-item position collection and returns the heading
 * from the turtle to that point as a double. The constructor checks the command token, parses and
 * validates the argument, and compiles a call to the static Result, embedding the argument's
 * tokens for error reporting. Result checks the item count, reads both items as doubles, and
 * delegates to the workspace's TurtleHeadingTowards2D. ConvertToMemberCall reuses the stored
 * position expression to build an argument array and a function delegate for remote calls.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

using Logos.Expressions;

namespace Logos
{
    public sealed class TowardsStatement : LogoExpression, IMemberFunctionCall
    {
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;
        static readonly int hashTowards = TurtleCmdNames.TOWARDS.GetHashCode();
        /// <summary>
        /// Kept after construction because ConvertToMemberCall packs this value into its argument
        /// array.
        /// </summary>
        readonly Expression posExpr;
        readonly Token errStartToken, errStopToken;
        /// <summary>
        /// NonPublic | Static is required because Result is a private static method.
        /// </summary>
        static readonly MethodInfo m_Result = typeof(TowardsStatement).GetMethod("Result", BindingFlags.NonPublic | BindingFlags.Static);

        static TowardsStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new TowardsStatement(scan, parent, wExpr);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
            }
            return null;
        }

        private TowardsStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.TOWARDS;
            ParseFirstToken();
            if (FirstToken.Hash == hashTowards)
            {
                LogoExpression x = ParseArgExpression(mainInputScan, this, wExpr, false);
                if (x == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                subexprList.Add(x);
                LastToken = End = x.LastToken;
                if (!x.IsCorrect || !IsCollectionValue(x))
                {
                    IsCorrect = false;
                    return;
                }
                RepCounting = x.RepCounting;
                errStartToken = x.FirstToken;
                errStopToken = x.LastToken;
                posExpr = ParseCollectionValue(x, wExpr);

                // The argument's token span is baked into the call as constants, so run-time
                // errors point at the position argument.
                expression = Expression.Call(m_Result, wExpr, posExpr, Expression.Constant(errStartToken, typeof(Token)), Expression.Constant(errStopToken, typeof(Token)));
                RunType = ReturnType.Double;
                return;
            }
            Error = ParserMessages.UnexpectedToken;
        }

        /// <summary>
        /// Only a collection of exactly two items is accepted: [3 4] calls
        /// TurtleHeadingTowards2D(3, 4), while [1 2 3] or [5] throws CollectionLengthError
        /// formatted with 2. A failure converting either item is rethrown as LogoRunException over
        /// the same tokens.
        /// </summary>
        static double Result(Workspace w, ILogoRCollection pos, Token errStart, Token errStop)
        {
            if (pos.Count == 2)
            {
                double x, y;
                try
                {
                    x = pos.ItemAsDouble(0);
                    y = pos.ItemAsDouble(1);
                }
                catch (Exception ex)
                {
                    throw new LogoRunException(errStart, errStop, ex.Message);
                }
                return w.TurtleHeadingTowards2D(x, y);
            }
            throw new LogoRunException(errStart, errStop, string.Format(ParserMessages.CollectionLengthError, 2));
        }

        public FunctionTask ConvertToMemberCall()
        {
            ParameterExpression args = Expression.Variable(typeof(object[]), "args");
            // The block evaluates posExpr once, boxes it into slot 0 of a one-element array, and
            // returns the array as the remote call's arguments.
            expression = Expression.Block(typeof(object[]), new ParameterExpression[] { args },
                Expression.Assign(args, Expression.New(c_ObjectArray_int, Expression.Constant(1, typeof(int)))),
                Expression.Call(args, m_Array_SetValue_o_int, Expression.Convert(posExpr, typeof(object)), Expression.Constant(0, typeof(int))),
                args);
            // This delegate is built per call because it captures the instance's error tokens; it
            // casts slot 0 back to the collection that the block above stored.
            Func<Workspace, object[], object> f = (w, args2) => Result(w, (ILogoRCollection)args2[0], errStartToken, errStopToken);
            return new FunctionTask(f, MemberCallMode.OnlyOnRemoteObject);
        }
    }
}
