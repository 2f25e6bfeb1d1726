/*
 * Parses the STOP keyword, which takes no argument, into a single OutputRequest call on the
 * workspace. Unlike OUTPUT, it sets no output value, but it is still marked CanOutputBlock and
 * classed as a function exit.
 */
using System;
using System.Linq.Expressions;

namespace Logos
{
    public sealed class StopStatement : LogoExpression
    {
        static readonly int hashStop = Keywords.STOP.GetHashCode();

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        static StopStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new StopStatement(scan, parent, wExpr); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                {
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }
                return null;
            }
        }

        private StopStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr) : 
            base(scan, parent, ReturnType.Null)
        {
            this.Class = UiClass.FnExit;
            Name = Keywords.STOP;
            CanOutputBlock = true;
            ParseFirstToken();
            if (this.FirstToken.Hash == hashStop)
            {
                // No SetOutput call precedes the request, so no value is stored before it.
                this.expression = Expression.Call(wExpr, Workspace.m_OutputRequest);
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }
    }
}
