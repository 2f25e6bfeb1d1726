using System;
using System.Linq.Expressions;
using Logos.Functions;

namespace Logos
{
    /// <summary>
    /// Implements the logo destroy keyword. It is mapped as a 
    /// member function call on the root workspace.
    /// </summary>
    public sealed class DestroyStatement : LogoExpression, IMemberActionCall
    {
        static readonly int hashDestroy = Keywords.DESTROY.GetHashCode();

        /// <summary>
        /// Implements the factory pattern.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get =
            new Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>(GetImplementation);

        private static DestroyStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new DestroyStatement(scan, parent, wExpr, enclosed);
            }
            catch
            {
                // Only the first error is kept on the buffer; a null result tells the caller that
                // parsing stopped.
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;

                return null;
            }
        }

        private DestroyStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed) : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.FnExit;
            Name = Keywords.DESTROY;
            CanOutputBlock = true;  //allow an output token to follow.

            ParseFirstToken();
            if (FirstToken.Hash == hashDestroy)
            {
                // Used when destroy is compiled inline, as a direct call to the workspace's
                // DestroyRequest.
                expression = Expression.Call(
                    wExpr,
                    typeof(Workspace).GetMethod("DestroyRequest"));
            }
            else Error = ParserMessages.UnexpectedToken;
        }

        /// <summary>
        /// A single shared delegate that ignores its arguments, so every conversion reuses the same
        /// instance.
        /// </summary>
        private static readonly Action<Workspace, object[]> destroyAction
            = (w, args) => w.DestroyRequest();

        /// <summary>
        /// Converts the destroy command to a member function call.
        /// </summary>
        public ActionTask ConvertToMemberCall()
        {
            // Destroy takes no arguments, so the argument array is a null constant.
            expression = Expression.Constant(null, typeof(object[]));
            // Destroy is only allowed on a remote object, and a remote call is preferred.
            return new ActionTask(destroyAction, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
        }
    }
}
