/*
 * Builds the expression tree for a Logo loop that runs its bracketed run block with no count and
 * no condition. The constructor checks the keyword, parses the block, and wraps the block's
 * expression in an endless Expression.Loop. Its only exits are a jump to the exit label, taken
 * when the workspace reports pending output, and a LogoRunException, thrown on cancellation when
 * break detection is configured. Callers use the Get delegate, which turns any construction
 * exception into null.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;

namespace Logos
{
    public sealed class ForeverStatement : LoopExpression
    {
        /// <summary>
        /// Any exception while parsing yields null. ParserStopped is written only when the buffer
        /// is still marked correct, so an earlier and more specific error is kept.
        /// </summary>
        private static ForeverStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            { return new ForeverStatement(scan, parent, wExpr); }
            catch { 
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return (null); }
        }
        private ForeverStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr) : base(scan, parent)
        {
            Class = UiClass.Keyword;
            Name = Keywords.FOREVER;

            ParseFirstToken();

            if (FirstToken.Hash == hashForever)    // 	Parse "Forever" keyword. 
            {
                ExitTarget = Expression.Label("foreverExit");
                LogoExpression exprBlock = RunStatement.GetRunBlock(mainInputScan, this, wExpr);  // Get the "run [<statement>]" block.
                if (exprBlock == null)
                { Error = ParserMessages.ExprFormat; return; }
                LastToken = exprBlock.LastToken;
                subexprList.Add(exprBlock);
                if (!exprBlock.IsCorrect)
                { IsCorrect = false; return; }

                // Each pass can first test the workspace cancel flag, record the cancel message
                // and throw with the statement's first and last tokens. It then runs the body and
                // bumps the repeat counter if the body uses it.
                List<Expression> LoopSeq = new List<Expression>();
                if (Configuration.DetectExprBreak)
                    LoopSeq.Add(
                        Expression.IfThen(Expression.Call(wExpr, Workspace.m_Cancelled),
                            Expression.Block(
                                Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(TurtleCtrlNames.TurtleCancelled, typeof(string))),
                                Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(FirstToken, typeof(Token)), Expression.Constant(LastToken, typeof(Token)), 
                                    Expression.Call(wExpr, Workspace.m_getError))
                        ))));
                
                LoopSeq.Add(exprBlock.Expr); 
                if (exprBlock.RepCounting)
                    LoopSeq.Add(Expression.Call(wExpr, typeof(Workspace).GetMethod("RepCounterInc")));
                if (exprBlock.CanOutputBlock)
                    LoopSeq.Add(Expression.IfThen(Expression.Property(wExpr, typeof(Workspace).GetProperty("PendingOutput").GetGetMethod()), Expression.Goto(ExitTarget)));
                Expression loop = Expression.Block(LoopSeq);

                // The counter is initialised before the loop and cleared after the exit label.
                // Since the label is the loop's only non-exception exit, a thrown exception skips
                // the clear.
                List<Expression> Seq = new List<Expression>();
                if (exprBlock.RepCounting)
                    Seq.Add(Expression.Call(wExpr, typeof(Workspace).GetMethod("RepCounterInit")));
                Seq.Add(Expression.Loop(loop));
                Seq.Add(Expression.Label(ExitTarget)); // Add <exit label>:
                if (exprBlock.RepCounting)
                    Seq.Add(Expression.Call(wExpr, typeof(Workspace).GetMethod("RepCounterClear")));

                expression = Expression.Block(Seq);
                // The statement has no counted argument of its own, so it reports no repeat
                // counting; the body's counting is bracketed by the Init and Clear calls above.
                RepCounting = false;
                CanOutputBlock = exprBlock.CanOutputBlock;
                OutType = exprBlock.OutType;
                End = LastToken;
            }
            else
                Error = ParserMessages.UnexpectedToken;

        }
        public static System.Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        private static readonly int hashForever = Keywords.FOREVER.GetHashCode();
    }
}
