/*
 * Parses the WHO keyword into a read of the workspace parent's Name as a String.
 * ConvertToMemberCall swaps in a null argument array and returns a function that reads the same
 * name from whichever workspace it receives, restricted to remote objects.
 */
using System;
using System.Linq.Expressions;


namespace Logos
{
    public sealed class WhoStatement : LogoExpression, IMemberFunctionCall
    {
        /// <summary>
        /// The member-call form of WHO: it ignores args and returns the receiving workspace
        /// parent's Name.
        /// </summary>
        private static readonly Func<Workspace,object[],object> f
                 = (w,args) => w.Parent.Name;
        private static Func<Workspace,object[],object> hr;

        public static Func<TokenQueue,Parser,ParameterExpression,bool,LogoExpression> Get = GetImplementation;

        private static readonly int hashWho = Keywords.WHO.GetHashCode();


        private static WhoStatement GetImplementation(TokenQueue scan, Parser parent,
                                                      ParameterExpression wExpr, bool enclosed)
        {
            // Any exception while parsing becomes null; ParserStopped is recorded only if the
            // buffer has no earlier error.
            try { return new WhoStatement(scan, parent, wExpr); }
            catch {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }


        private WhoStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Keyword;
            Name = Keywords.WHO;

            ParseFirstToken();

            if (FirstToken.Hash == hashWho)
            {
                expression = Expression.Property(Expression.Property(wExpr,"Parent"),"Name");
                RunType = ReturnType.String;
            }
            else
                Error = ParserMessages.UnexpectedToken;
        }


        public FunctionTask ConvertToMemberCall()
        {
            // WHO takes no arguments, so the argument-array expression is a typed null.
            expression = Expression.Constant(null,typeof(object[]));
            return new FunctionTask(f,MemberCallMode.OnlyOnRemoteObject);
        }
    }
}
