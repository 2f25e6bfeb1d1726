/*
 * Builds the expression tree for a Logo loop that runs its bracketed run block a given number of
 * times. The constructor checks the keyword and parses a numeric count argument followed by the
 * run block. It then emits a block-local counter, which is tested before each pass and decremented
 * after it. The loop can also end early on pending output, or by a LogoRunException when
 * cancellation detection is configured. Callers use the Get delegate, which turns any construction
 * exception into null.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;

namespace Logos
{
    public sealed class RepeatStatement : LoopExpression
    {
        /// <summary>
        /// Exceptions during parsing become null; ParserStopped is written only if the buffer
        /// carries no earlier error.
        /// </summary>
        private static RepeatStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            { return new RepeatStatement(scan, parent, wExpr); }
            catch { 
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return (null); 
            }
        }
        private RepeatStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr) : base(scan, parent)
        {
            Class = UiClass.Keyword;
            Name = Keywords.REPEAT;

            ParseFirstToken();

            if (FirstToken.Hash == hashRepeat)    // 	Parse "repeat" keyword. 
            {
                LogoExpression times = ParseArgExpression(mainInputScan, this, wExpr);  // Get the "repeat <times>" argument
                if (times == null)
                { Error = ParserMessages.ExprFormat; return;  }
                LastToken = times.LastToken;
                subexprList.Add(times);
                // A faulty or non-numeric count marks the statement incorrect without adding a
                // message of its own.
                if (!times.IsCorrect || !IsNumValue(times))
                { IsCorrect = false; return; }

                // The count becomes an int expression that is assigned to the counter once, before
                // the loop, so it is evaluated a single time per execution.
                Expression repetitions = ParseIntValue(times, wExpr);

                ExitTarget = Expression.Label("repeatExit");
                LogoExpression exprBlock = RunStatement.GetRunBlock(mainInputScan, this, wExpr);  // Get the "run [<statement>]" block after the times expression.
                if (exprBlock == null)
                { Error = ParserMessages.ExprFormat; return; }
                LastToken = exprBlock.LastToken;
                subexprList.Add(exprBlock);
                if (!exprBlock.IsCorrect)
                { IsCorrect = false; return; }

                ParameterExpression repeatCounter = Expression.Variable(typeof(int));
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
                // Decrementing at the end of each pass, after the optional output exit, drives the
                // loop test below.
                LoopSeq.Add(Expression.PreDecrementAssign(repeatCounter));
                Expression loop = Expression.Block(LoopSeq);

                List<Expression> Seq = new List<Expression>();
                Seq.Add(Expression.Assign(repeatCounter, repetitions));
                if (exprBlock.RepCounting)
                    Seq.Add(Expression.Call(wExpr, typeof(Workspace).GetMethod("RepCounterInit")));
                // Example: a count of 3 runs the body with the counter at 3, 2 and 1; at 0 the
                // test fails and control jumps to the exit. A count of 0 or less never runs the
                // body.
                Seq.Add( 
                    Expression.Loop(
                        Expression.IfThenElse(Expression.GreaterThan(repeatCounter, Expression.Constant(0)), 
                        loop,
                        Expression.Goto(ExitTarget)))
                );
                Seq.Add(Expression.Label(ExitTarget)); // Add <exit label>:
                if (exprBlock.RepCounting)
                    Seq.Add(Expression.Call(wExpr, typeof(Workspace).GetMethod("RepCounterClear")));

                // The counter is declared as a variable of this block, so it is scoped to this
                // statement's expression.
                expression = Expression.Block(new ParameterExpression[] { repeatCounter }, Seq);

                CanOutputBlock = exprBlock.CanOutputBlock;
                // The statement's repeat counting comes from its count argument; the body's
                // counting is bracketed by the Init and Clear calls inside the expression.
                RepCounting = times.RepCounting;
                OutType = exprBlock.OutType;
                End = LastToken;
            }
            else
                Error = ParserMessages.UnexpectedToken;

        }
        public static System.Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        private static readonly int hashRepeat = Keywords.REPEAT.GetHashCode();
    }
}
