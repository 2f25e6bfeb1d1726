/*
 * Parses SETNAME with one string argument into a call to the static TurtleControl.Rename on the
 * workspace parent's Ctrl, throwing a LogoRunException when Rename returns false. The name
 * expression is kept in nExpr so that ConvertToMemberCall, usable only after a successful parse,
 * can rebuild the statement as a member call. In that form the expression yields only the packed
 * argument array, and the returned action performs the rename on whichever workspace runs it.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;


namespace Logos
{
    public sealed class SetNameStatement : LogoExpression, IMemberActionCall
    {
        /// <summary>
        /// Name-producing expression built by the constructor; ConvertToMemberCall reuses it.
        /// </summary>
        private readonly Expression nExpr;

        public static Func<TokenQueue,Parser,ParameterExpression,bool,LogoExpression> Get = GetImplementation;

        private static readonly int hashSetName = Keywords.SETNAME.GetHashCode();


        private static SetNameStatement GetImplementation(TokenQueue scan, Parser parent,
                                                          ParameterExpression wExpr, bool enclosed)
        {
            // Any exception while parsing becomes null; ParserStopped is recorded only if the
            // buffer has no earlier error.
            try { return new SetNameStatement(scan, parent, wExpr); }
            catch {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }


        private SetNameStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Keyword;
            Name = Keywords.SETNAME;

            ParseFirstToken();

            if (FirstToken.Hash == hashSetName)
            {
                var subexpr0 = ParseArgExpression(mainInputScan,this,wExpr,false,default(CancellationToken),FnCallMode.Call,"arg");
                if (subexpr0 == null)
                    { Error = ParserMessages.ExprFormat;  return; }

                subexprList.Add(subexpr0);
                // End is set before validation, so even a rejected argument marks how far the
                // statement reached.
                LastToken = subexpr0.LastToken;  End = LastToken;

                // The single argument must be correct and string-valued; otherwise the node is
                // marked incorrect without its own error message.
                if (!subexpr0.IsCorrect || !IsStringValue(subexpr0))
                    { IsCorrect = false;  return; }

                RepCounting = subexpr0.RepCounting;
                nExpr = ParseStringValue(subexpr0,wExpr,false);

                // Rename is called as a static method taking the control and the new name; a false
                // result throws using the workspace's current error text.
                expression
                    = Expression.IfThen(Expression.IsFalse(
                                            Expression.Call(typeof(TurtleControl).GetMethod("Rename"),
                                                            Expression.Property(Expression.Property(wExpr,"Parent"),"Ctrl"),nExpr)),
                                        Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str,
                                                         Expression.Constant(FirstToken,typeof(Token)),
                                                         Expression.Constant(LastToken,typeof(Token)),
                                                         Expression.Call(wExpr,Workspace.m_getError))));
                RunType = ReturnType.Null;
            }
            else
                Error = ParserMessages.UnexpectedToken;
        }


        public ActionTask ConvertToMemberCall()
        {
            var vArgs = Expression.Variable(typeof(object[]),"args");
            // Replaces the expression so that it evaluates to a one-element object array holding
            // the name at index 0.
            expression = Expression.Block(typeof(object[]),new[] {vArgs},
                                          Expression.Assign(vArgs,Expression.New(c_ObjectArray_int,
                                                                                 Expression.Constant(1,typeof(int)))),
                                          Expression.Call(vArgs,m_Array_SetValue_o_int,
                                                          Expression.Convert(nExpr,typeof(object)),
                                                          Expression.Constant(0,typeof(int))),vArgs);

            // Runs the rename against the workspace it receives, reading the name back from
            // args[0] as a string.
            Action<Workspace,object[]> b = (w,args) => {
                                              if (!TurtleControl.Rename(w.Parent.Ctrl,(string)args[0]))
                                                  throw new LogoRunException(FirstToken,LastToken,w.Error);
                                          };

            return new ActionTask(b,MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
        }
    }
}
