/*
 * Parses OUTPUT, or its short form OP, followed by one value, and compiles code that stores that
 * value as the workspace output through SetOutput and then calls OutputRequest. The node is marked
 * CanOutputBlock and classed as a function exit. OutType records the value's run type for callers.
 */
using System;
using System.Linq.Expressions;
using System.Text;
using System.Threading;

namespace Logos
{
    public sealed class OutputStatement : LogoExpression
    {
        static readonly int hashOp = Keywords.OP.GetHashCode();
        static readonly int hashOutput = Keywords.OUTPUT.GetHashCode();

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        static OutputStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new OutputStatement(scan, parent, wExpr); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                {
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }
                return null;
            }
        }

        private OutputStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr) : 
            base(scan, parent, ReturnType.Null)
        {
            this.Class = UiClass.FnExit;

            Name = Keywords.OUTPUT;
            CanOutputBlock = true;
            ParseFirstToken();
            // Either spelling is accepted, because both precomputed hashes are compared.
            if (this.FirstToken.Hash == hashOutput || this.FirstToken.Hash == hashOp)
            {
                LogoExpression value = ParseArgExpression(this.mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");

                if (value == null) { Error = ParserMessages.ExprFormat; return; }
                subexprList.Add(value);
                this.LastToken = value.LastToken;
                // End is set before the value is validated, so the node's span covers the value
                // even when it is rejected.
                this.End = LastToken;
                if (!value.IsCorrect) { IsCorrect = false; return; }

                // An expression with no value gets ExpectedValue on itself. An end of line gets
                // UnexpectedEnd on this node.
                if (value.RunType == ReturnType.Null) { value.Error = ParserMessages.ExpectedValue; IsCorrect = false; return;  }
                else if (value.RunType == ReturnType.Newline) 
                { 
                    Error = ParserMessages.UnexpectedEnd; 
                    return; 
                }

                this.RepCounting = value.RepCounting;

                // The request call is built once and placed last in every variant, so the output
                // is stored before OutputRequest runs.
                Expression req = Expression.Call(wExpr, Workspace.m_OutputRequest);
                ParameterExpression res = Expression.Variable(typeof(object), "value");

                // There are four shapes, as with call arguments. Var values are held in a
                // temporary for ThrowIfNull, and values that can output a block also get the
                // ThrowIfOutputReq check before being stored.
                if (!value.CanOutputBlock)
                {
                    if (value.RunType == ReturnType.Var)
                    {
                        this.expression = Expression.Block(new ParameterExpression[] { res },
                                      Expression.Assign(res, value.Expr), ThrowIfNull(res, wExpr, value),
                                      Expression.Call(wExpr, Workspace.m_SetOutput, new Expression[] { res }),
                                      req);
                    }
                    else
                    {
                        // A typed value that cannot output a block is boxed and passed straight to
                        // SetOutput, with no temporary.
                        this.expression = Expression.Block(Expression.Call(wExpr, Workspace.m_SetOutput, new Expression[] { Expression.Convert(value.Expr, typeof(object))}), req);
                    }
                }
                else {
                    if (value.RunType == ReturnType.Var)
                    {
                        this.expression = Expression.Block(new ParameterExpression[] { res },
                                      Expression.Assign(res, value.Expr),
                                      ThrowIfOutputReq(wExpr, value), ThrowIfNull(res, wExpr, value),
                                      Expression.Call(wExpr, Workspace.m_SetOutput, new Expression[] { res }),
                                      req);
                    }
                    else
                    {
                        this.expression = Expression.Block(new ParameterExpression[] { res },
                                      Expression.Assign(res, Expression.Convert(value.Expr, typeof(object))),
                                      ThrowIfOutputReq(wExpr, value),
                                      Expression.Call(wExpr, Workspace.m_SetOutput, new Expression[] { res }),
                                      req);
                    }
                }

                this.OutType = value.RunType;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }
    }
}
