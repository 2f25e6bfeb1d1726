/*
 * Parses the heading primitive into an expression that reads the workspace's TurtleHeading2DDeg
 * property as a double. The private constructor accepts a first token only if its hash matches the
 * command name. GetImplementation turns any exception thrown while building into a null result,
 * plus a ParserStopped error if the buffer was still correct. ConvertToMemberCall swaps the
 * compiled expression for a null argument array and returns f, which reads the same property on a
 * remote workspace.
 */
using System;
using System.Linq.Expressions;

using Logos.Expressions;

namespace Logos
{
    public sealed class HeadingStatement : LogoExpression, IMemberFunctionCall
    {
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;
        static readonly int hashHeading = TurtleCmdNames.HEADING.GetHashCode();
        static readonly Func<Workspace, object[], object> f = (w, args) => w.TurtleHeading2DDeg;

        static HeadingStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new HeadingStatement(scan, parent, wExpr);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
            }
            return null;
        }

        private HeadingStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.HEADING;
            ParseFirstToken();
            if (FirstToken.Hash == hashHeading)
            {
                // The property is looked up by name when the statement is built, so a misspelt
                // name throws at parse time rather than at run time.
                expression = Expression.Property(wExpr, "TurtleHeading2DDeg");
                RunType = ReturnType.Double;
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
