/*
 * Parses the move-direction primitive into an expression that calls GetTurtleMoveDir on the
 * workspace and yields an array. The private constructor accepts a first token only if its hash
 * matches the command name. GetImplementation turns any exception thrown while building into a
 * null result, plus a ParserStopped error if the buffer was still correct. ConvertToMemberCall
 * swaps the compiled expression for a null argument array and returns f, which runs the same
 * method on a remote workspace.
 */
using System;
using System.Linq.Expressions;

using Logos.Expressions;

namespace Logos
{
    public sealed class MoveDirStatement : LogoExpression, IMemberFunctionCall
    {
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;
        static readonly int hashMoveDir = TurtleCmdNames.MOVEDIR.GetHashCode();
        static readonly Func<Workspace, object[], object> f = (w, args) => w.GetTurtleMoveDir();

        static MoveDirStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new MoveDirStatement(scan, parent, wExpr);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
            }
            return null;
        }

        private MoveDirStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.MOVEDIR;
            ParseFirstToken();
            if (FirstToken.Hash == hashMoveDir)
            {
                // GetMethod resolves the method by name at parse time; a failed lookup makes
                // Expression.Call throw, which GetImplementation catches.
                expression = Expression.Call(wExpr, typeof(Workspace).GetMethod("GetTurtleMoveDir"));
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
