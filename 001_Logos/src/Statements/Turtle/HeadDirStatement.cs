/*
 * Parses the head-direction primitive into an expression that calls GetTurtleDir on the workspace
 * and yields an array. The private constructor accepts a first token only if its hash matches the
 * command name. GetImplementation turns any exception thrown while building into a null result,
 * plus a ParserStopped error if the buffer was still correct. ConvertToMemberCall swaps the
 * compiled expression for a null argument array and returns f for calls on remote objects.
 */
using System;
using System.Linq.Expressions;

using Logos.Expressions;

namespace Logos
{
    public sealed class HeadDirStatement : LogoExpression, IMemberFunctionCall
    {
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;
        /// <summary>
        /// Cached once, so each parse compares only integer hashes against FirstToken.Hash.
        /// </summary>
        static readonly int hashHeadDir = TurtleCmdNames.HEADDIR.GetHashCode();
        static readonly Func<Workspace, object[], object> f = (w, args) => w.GetTurtleDir();

        static HeadDirStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new HeadDirStatement(scan, parent, wExpr);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
            }
            return null;
        }

        private HeadDirStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.HEADDIR;
            ParseFirstToken();
            if (FirstToken.Hash == hashHeadDir)
            {
                // If GetMethod found no such method, Expression.Call would throw here, and
                // GetImplementation would report ParserStopped.
                expression = Expression.Call(wExpr, typeof(Workspace).GetMethod("GetTurtleDir"));
                RunType = ReturnType.Array;
                return;
            }
            Error = ParserMessages.UnexpectedToken;
        }

        public FunctionTask ConvertToMemberCall()
        {
            expression = Expression.Constant(null, typeof(object[]));
            return new FunctionTask(f, MemberCallMode.OnlyOnRemoteObject);
        }
    }
}
