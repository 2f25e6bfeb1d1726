/*
 * Parses the NEWTURTLE and ANEWTURTLE statements, each also accepted in its abbreviated form, into
 * an expression tree that creates a child turtle through the workspace parent's Ctrl. GetSync and
 * GetAsync both go through the one private constructor. They differ only in the keyword pair they
 * accept, the Name they record and the boolean mode constant passed to AddChild: true for the
 * synchronous pair, false for the asynchronous one. The constructor finds the nearest enclosing
 * Function to pass as owner. It then builds either a bare AddChild call or, when enclosed with
 * arguments, turns the first argument into the child's code and packs the rest into an object
 * array. Each generated block throws a LogoRunException with the workspace error if AddChild
 * returns null; otherwise the block evaluates to the new turtle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using AssemblyBuilder = System.Reflection.Emit.AssemblyBuilder;


namespace Logos
{
    public sealed class NewturtleStatement : LogoExpression
    {
        /// <summary>
        /// Public factory entry points; both are static fields initialised to the private
        /// implementations below, so callers receive a finished node or null.
        /// </summary>
        public static Func<TokenQueue,Parser,ParameterExpression,bool,LogoExpression> GetSync = GetSyncImplementation;
        public static Func<TokenQueue,Parser,ParameterExpression,bool,LogoExpression> GetAsync = GetAsyncImplementation;

        /// <summary>
        /// Precomputed hashes of the four keywords, compared against FirstToken.Hash to decide
        /// whether the statement is recognised.
        /// </summary>
        private static readonly int hashNewT = Keywords.NEWT.GetHashCode();
        private static readonly int hashNewTurtle = Keywords.NEWTURTLE.GetHashCode();
        private static readonly int hashANewT = Keywords.ANEWT.GetHashCode();
        private static readonly int hashANewTurtle = Keywords.ANEWTURTLE.GetHashCode();


        private enum Mode { Sync, Async};

        private static NewturtleStatement GetSyncImplementation(TokenQueue scan, Parser parent,
                                                            ParameterExpression wExpr, bool enclosed)
        {
            // Any exception thrown while parsing becomes a null result; ParserStopped is recorded
            // on the scan buffer only if that buffer has no earlier error, so the first error is
            // kept.
            try { return new NewturtleStatement(scan, parent, wExpr, Mode.Sync, enclosed); }
            catch {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }


        private static NewturtleStatement GetAsyncImplementation(TokenQueue scan, Parser parent,
                                                             ParameterExpression wExpr, bool enclosed)
        {
            try { return new NewturtleStatement(scan, parent, wExpr, Mode.Async, enclosed); }
            catch {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }


        private NewturtleStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr,
                                   Mode m, bool enclosed)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Keyword;
            int hashNew = 0, hashNewAbbrev = 0;
            Expression modeExpr = null;

            // Picks the keyword pair to accept and the mode flag that is later passed as the last
            // AddChild argument.
            switch (m)
            {
            case Mode.Sync:
                hashNew = hashNewTurtle;  hashNewAbbrev = hashNewT;
                modeExpr = Expression.Constant(true,typeof(bool));
                Name = Keywords.NEWTURTLE;
                break;
            case Mode.Async:
                hashNew = hashANewTurtle;  hashNewAbbrev = hashANewT;
                modeExpr = Expression.Constant(false,typeof(bool));
                Name = Keywords.ANEWTURTLE;
                break;
            }

            Function ownerFn = null;

            // Walks up the parser chain and stops at the first Function ancestor; at top level
            // ownerFn stays null and a typed null constant is passed as owner.
            while (parent != null && ownerFn == null)
            {
                ownerFn = parent as Function;
                parent = parent.Parent;
            }

            var ownerExpr = Expression.Constant(ownerFn,typeof(Function));

            ParseFirstToken();

            if (FirstToken.Hash == hashNewAbbrev || FirstToken.Hash == hashNew)
            {
                var tVar = Expression.Variable(typeof(TurtleControl),"tNew");

                // Arguments are read only in the enclosed form with tokens left; otherwise control
                // goes to the bare AddChild overload further down.
                if (enclosed && mainInputScan.Count > 0)
                {
                var subexpr0
                    = ParseArgExpression(mainInputScan,this,wExpr,false,default(CancellationToken),FnCallMode.Call,"arg");
                if (subexpr0 == null)
                    { Error = ParserMessages.ExprFormat;  return; }

                subexpr0.BreakStackIdx = true;
                LastToken = subexpr0.LastToken;
                subexprList.Add(subexpr0);

                // The first argument must parse correctly and be a list or function value;
                // otherwise the node is marked incorrect without setting its own Error.
                if (!subexpr0.IsCorrect || !IsListOrFuncValue(subexpr0))
                    { IsCorrect = false;  return; }

                RepCounting = subexpr0.RepCounting;
                // The first argument becomes nameExpr, which is passed to AddChild on its own and
                // is never placed in the argument array.
                var nameExpr = ParseAsAnonymous(subexpr0,wExpr,0);

                var subexprs = new List<LogoExpression>();

                // Every remaining token is consumed as an extra argument; parsing stops at the
                // first argument that fails.
                while (mainInputScan.Count > 0)
                {
                    var subexpr
                        = ParseArgExpression(mainInputScan,this,wExpr,false,default(CancellationToken),FnCallMode.Call,"arg");
                    if (subexpr == null)
                        { Error = ParserMessages.ExprFormat;  return; }
                    // A valueless argument or a line end is flagged on the argument itself before
                    // the correctness check below.
                    if (subexpr.RunType == ReturnType.Null)
                        subexpr.Error = ParserMessages.ExpectedValue;
                    if (subexpr.RunType == ReturnType.Newline)
                        subexpr.Error = ParserMessages.UnexpectedEnd;
                    if (!subexpr.IsCorrect)
                        {  IsCorrect = false;  return;  }

                    // RepCounting is OR-combined, so one counting argument makes the whole
                    // statement counting.
                    RepCounting |= subexpr.RepCounting;
                    LastToken = subexpr.LastToken;
                    subexprList.Add(subexpr);
                    subexprs.Add(subexpr);
                }

                // When CreateCode is off, only the parse result is wanted and the expression
                // becomes a typed null constant.
                if (CreateCode)
                {
                if (subexprs.Count > 0)
                {
                var e = new List<Expression>();
                var vArray = Expression.Variable(typeof(object[]),"args");

                // The array length equals the number of extra arguments: with a function value
                // followed by two more arguments, subexprs.Count is 2, so a 2-element array is
                // filled at indexes 0 and 1.
                e.Add(Expression.Assign(vArray,Expression.New(c_ObjectArray_int,Expression.Constant(subexprs.Count,typeof(int)))));

                int j;
                LogoExpression x;
                Expression y;
                ParameterExpression z;

                for (j = 0; j < subexprs.Count; j++)
                {
                    x = subexprs[j];
                    y = Expression.Constant(j,typeof(int));

                    z = Expression.Variable(typeof(object),"value");

                    // Four cases: Var results are checked for null, arguments that can output a
                    // block are checked with ThrowIfOutputReq, and other values are just boxed to
                    // object.
                    if (!x.CanOutputBlock)
                    {
                    if (x.RunType == ReturnType.Var)
                    {
                        e.Add(Expression.Block(new[] {z},
                                               Expression.Assign(z,x.Expr),
                                               ThrowIfNull(z,wExpr,x),
                                               Expression.Call(vArray,m_Array_SetValue_o_int,z,y)));
                    }
                    else
                        e.Add(Expression.Call(vArray,m_Array_SetValue_o_int,Expression.Convert(x.Expr,typeof(object)),y));
                    }
                    else if (x.RunType == ReturnType.Var)
                    {
                        e.Add(Expression.Block(new[] {z},
                                               Expression.Assign(z,x.Expr),
                                               ThrowIfOutputReq(wExpr,x),
                                               ThrowIfNull(z,wExpr,x),
                                               Expression.Call(vArray,m_Array_SetValue_o_int,z,y)));
                    }
                    else
                    {
                        e.Add(Expression.Block(new[] {z},
                                               Expression.Assign(z,Expression.Convert(x.Expr,typeof(object))),
                                               ThrowIfOutputReq(wExpr,x),
                                               Expression.Call(vArray,m_Array_SetValue_o_int,z,y)));
                    }
                }

                // Creates the child through the parent's Ctrl, passing owner, the code from the
                // first argument, the packed arguments and the mode flag.
                e.Add(Expression.Assign(tVar, Expression.Call(Expression.Property(Expression.Property(wExpr,"Parent"),"Ctrl"),
                                                              TurtleControl.m_AddChild_func_o_array_bool, ownerExpr, nameExpr,
                                                              vArray, modeExpr)));
                // A null child means creation failed; the thrown exception spans the statement's
                // tokens and carries the workspace's error text.
                e.Add(Expression.IfThen(Expression.Equal(tVar,Expression.Constant(null)),
                         Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str,
                                                         Expression.Constant(FirstToken,typeof(Token)),
                                                         Expression.Constant(LastToken,typeof(Token)),
                                                         Expression.Call(wExpr,Workspace.m_getError)))));
                e.Add(tVar);

                // The block's value is its last expression, tVar, so the statement yields the new
                // TurtleControl.
                expression = Expression.Block(typeof(TurtleControl),new[] {vArray,tVar},e);
                }
                else
                    expression = Expression.Block(typeof(TurtleControl),new[] {tVar},
                                                  Expression.Assign(tVar, Expression.Call(Expression.Property(Expression.Property(wExpr,"Parent"),"Ctrl"),
                                                                                          TurtleControl.m_AddChild_func_o_array_bool, ownerExpr, nameExpr,
                                                                                          Expression.New(c_ObjectArray_int,Expression.Constant(0,typeof(int))), modeExpr)),
                                                  Expression.IfThen(Expression.Equal(tVar,Expression.Constant(null)),
                                                         Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str,
                                                                                         Expression.Constant(FirstToken,typeof(Token)),
                                                                                         Expression.Constant(LastToken,typeof(Token)),
                                                                                         Expression.Call(wExpr,Workspace.m_getError)))),
                                                  tVar);
                }
                else
                    expression = Expression.Constant(null,typeof(TurtleControl));
                }
                else
                {
                if (CreateCode)
                {
                // Bare form with no arguments: AddChild receives only the owner, and the same null
                // check and result apply.
                expression = Expression.Block(typeof(TurtleControl),new[] {tVar},
                                              Expression.Assign(tVar, Expression.Call(Expression.Property(Expression.Property(wExpr,"Parent"),"Ctrl"),
                                                                                      TurtleControl.m_AddChild_func, ownerExpr)),
                                              Expression.IfThen(Expression.Equal(tVar,Expression.Constant(null)),
                                                     Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str,
                                                                                     Expression.Constant(FirstToken,typeof(Token)),
                                                                                     Expression.Constant(LastToken,typeof(Token)),
                                                                                     Expression.Call(wExpr,Workspace.m_getError)))),
                                              tVar);
                }
                else
                    expression = Expression.Constant(null,typeof(TurtleControl));
                }

                // Set only after a keyword match; an unmatched first token leaves RunType as Null
                // and sets UnexpectedToken.
                RunType = ReturnType.Turtle;
                End = LastToken;
            }
            else
                Error = ParserMessages.UnexpectedToken;
        }
    }
}
