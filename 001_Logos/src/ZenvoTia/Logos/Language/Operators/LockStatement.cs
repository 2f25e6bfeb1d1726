/*
 * Parses LOCK with a name expression and a command block, then compiles code that looks up a
 * workspace Variable for that name and runs the block while holding a Monitor lock on that
 * Variable object. If the lookup returns null, a LogoRunException is thrown spanning the name's
 * tokens, and the block does not run. The block's output behaviour is passed up so that an output
 * request inside the lock reaches the enclosing code.
 */
using System;
using System.Linq.Expressions;
using System.Threading;

namespace Logos
{
    public sealed class LockStatement : LogoExpression
    {
        static readonly int hashLock = Keywords.LOCK.GetHashCode();

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;


        static LockStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            // A failed parse becomes null, and the buffer's error is changed only while it is
            // still marked correct.
            try { return new LockStatement(scan, parent, wExpr, enclosed); }
            catch (Exception e)
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                {
                    if (e.Message != string.Empty)
                    {
                        scan.Buffer.Error = e.Message;
                    }
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }
                return null;
            }
        }

        private LockStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed = false) : 
            base(scan, parent, ReturnType.Null)
        {
            this.Class = UiClass.Keyword;


            this.ParseFirstToken();
            if (this.FirstToken.Hash == hashLock)
            {
                // Keyword

                Name = Keywords.LOCK;

                // Arguments

                LogoExpression argStr = this.ParseArgExpression(this.mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");

                if (argStr == null) { Error = ParserMessages.ExprFormat; return; }
                subexprList.Add(argStr);
                this.LastToken = argStr.LastToken;

                // The name must be a string value, either constant or computed at run time.
                if (!argStr.IsCorrect || !IsStringValue(argStr)) { IsCorrect = false; return; }
                RepCounting = argStr.RepCounting;

                // Commands

                LogoExpression cmdBloc = RunStatement.GetRunBlock(this.mainInputScan, this, wExpr);

                // RunStatement.GetRunBlock supplies the block. A null return means no block could
                // be read.
                if (cmdBloc == null) { Error = ParserMessages.ExprFormat; return; }
                this.LastToken = cmdBloc.LastToken;
                subexprList.Add(cmdBloc);
                if (!cmdBloc.IsCorrect) { IsCorrect = false; return; }

                this.RepCounting |= cmdBloc.RepCounting;

                Expression f;

                string str;
                int hash;

                // For a constant name, the string and its hash are computed once at parse time and
                // passed to the overload that takes both. A computed name uses the overload that
                // takes only the string.
                if (argStr.IsConstant)
                {
                    str = argStr.ConstValue as string;
                    hash = str.GetHashCode();
                    f = Expression.Call(wExpr, Workspace.m_Variable_str_int_bool, Expression.Constant(str, typeof(string)),
                                                                                  Expression.Constant(hash, typeof(int)),
                                                                                  Expression.Constant(false, typeof(bool)));
                }
                else { f = Expression.Call(wExpr, Workspace.m_Variable_str_bool, ParseStringValue(argStr, wExpr), Expression.Constant(false, typeof(bool))); }

                ParameterExpression var = Expression.Variable(typeof(Variable), "v");

                // Monitor.Enter runs before the try, and Monitor.Exit runs in the finally, so the
                // lock is released even if the block throws.
                this.expression = Expression.Block(new ParameterExpression[] { var }, Expression.Assign(var, f),
                                                   Expression.IfThenElse(Expression.NotEqual(var, Expression.Constant(null)),
                                                                         Expression.Block(Expression.Call(typeof(Monitor).GetMethod("Enter", new Type[] { typeof(object) }), var),
                                                                            Expression.TryFinally(cmdBloc.Expr, Expression.Call(typeof(Monitor).GetMethod("Exit"), var))),
                                                    Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(argStr.FirstToken, typeof(Token)), Expression.Constant(argStr.LastToken, typeof(Token)), Expression.Call(wExpr, Workspace.m_getError)))));


                // These values are copied from the block so that callers treat this statement like
                // its body when it can produce output.
                this.CanOutputBlock = cmdBloc.CanOutputBlock;
                this.OutType = cmdBloc.OutType;
                this.End = LastToken;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }
    }
}
