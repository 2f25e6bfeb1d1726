/*
 * Parses NEWTURTLES or ANEWTURTLES into an expression that, at run time, asks the turtle control
 * of the workspace's Parent to create new turtles. The Sync and Async factories differ only in the
 * keyword they expect, the Name they set and the boolean passed to AddChildren. The constructor
 * finds the nearest enclosing Function and parses a count. If the statement is enclosed and tokens
 * remain, it also parses an instruction list and any number of value expressions, which are packed
 * into an object array. Each generated call is wrapped in a try/catch that builds a
 * LogoRunException spanning the statement, stores it on the workspace's Exception property and
 * rethrows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Logos
{
    /// <summary>
    /// "NEWTURTLES" or "ANEWTURTLES", followed by a number of turtles to be created, and
    /// followed by a [ ... ] list of statements for those turtles to run, and followed by an
    /// optional list of initial values for each new turtle's special variables.
    /// </summary>
    public sealed class NewturtlesStatement : LogoExpression { 
        // returns null on any error

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
            GetSync = GetSyncImplementation;
        /// <summary>
        /// Same shape as GetSync; only the Mode passed differs.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
            GetAsync = GetAsyncImplementation;

        private static NewturtlesStatement GetSyncImplementation(TokenQueue scan, Parser parent,
                ParameterExpression wExpr, bool enclosed)
        {
            try {
                return new NewturtlesStatement(scan, parent, wExpr, Mode.Sync, enclosed);
            } catch {
                // The buffer error is set only if none was recorded before, so an earlier, more
                // specific message survives.
                if (scan.Buffer != null && scan.Buffer.IsCorrect) {
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }
                return null;
            }
        }

        private static NewturtlesStatement GetAsyncImplementation(TokenQueue scan, Parser parent,
                ParameterExpression wExpr, bool enclosed)
        {
            try {
                return new NewturtlesStatement(scan, parent, wExpr, Mode.Async, enclosed);
            } catch {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) {
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }
                return null;
            }
        }

        /// <summary>
        /// Chooses the expected keyword hash, the isSync constant and Name in the constructor.
        /// </summary>
        private enum Mode { Sync, Async };

        /// <summary>
        /// Hashes are computed once and compared with FirstToken.Hash.
        /// </summary>
        private static readonly int hashNewturtles = Keywords.NEWTURTLES.GetHashCode();
        private static readonly int hashANewturtles = Keywords.ANEWTURTLES.GetHashCode();


        private NewturtlesStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr,
                Mode m, bool enclosed) : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Keyword;
            // Both defaults are always replaced, because the switch covers both Mode values.
            int keywordHash = 0;
            Expression isSync = null;

            switch (m) {
                case Mode.Sync:
                    keywordHash = hashNewturtles;
                    isSync = Expression.Constant(true, typeof(bool));
                    Name = Keywords.NEWTURTLES;
                    break;
                case Mode.Async:
                    keywordHash = hashANewturtles;
                    isSync = Expression.Constant(false, typeof(bool));
                    Name = Keywords.ANEWTURTLES;
                    break;
            }

            // Get parent function, for use in creating new turtles.
            Function parFunction = null;

            // The increment casts before stepping up, so the immediate parent is tested first,
            // then each ancestor. The loop stops at the first Function or at the root. If no
            // Function is found, parFunction stays null.
            for ( ; parent != null && parFunction == null;
                    parFunction = parent as Function, parent = parent.Parent) { }

            // Embeds the found function object, or null, in the tree as a constant typed Function.
            // It is passed to every AddChildren call.
            ConstantExpression parFnExpr = Expression.Constant(parFunction, typeof(Function));
            ParseFirstToken();

            if (FirstToken.Hash == keywordHash) { // Might have been checked by before now
                LogoExpression numexpr = ParseArgExpression(mainInputScan, this, wExpr,
                        false, default(System.Threading.CancellationToken));
                if (numexpr == null) {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                LastToken = numexpr.LastToken;
                subexprList.Add(numexpr);

                // The count must parse correctly and be numeric; otherwise construction stops with
                // the statement marked incorrect.
                if (!numexpr.IsCorrect || !IsNumValue(numexpr)) {
                    IsCorrect = false;
                    return;
                }

                RepCounting = numexpr.RepCounting;
                // The integer expression built from the count becomes the first argument of
                // AddChildren.
                Expression xint = ParseIntValue(numexpr, wExpr);

                // One catch variable is shared by all three try/catch forms built below.
                ParameterExpression exc = Expression.Variable(typeof(LogoRunException), "exc");

                // Newturtles with instructions and initial
                // value lists: return the new turtle.

                if (enclosed && mainInputScan.Count > 0) {
                    LogoExpression instexpr = ParseArgExpression(mainInputScan, this, wExpr,
                            false, default(System.Threading.CancellationToken));
                    if (instexpr == null) {
                        Error = ParserMessages.ExprFormat;
                        return;
                    }

                    instexpr.BreakStackIdx = true;
                    LastToken = instexpr.LastToken;
                    subexprList.Add(instexpr);

                    // The second argument must be a list or function value.
                    if (!instexpr.IsCorrect || !IsListOrFuncValue(instexpr)) {
                        IsCorrect = false;
                        return;
                    }

                    RepCounting |= instexpr.RepCounting;
                    // The result is passed to AddChildren after the parent function.
                    Expression xinst = ParseAsAnonymous(instexpr, wExpr, 0);
                    List<LogoExpression> pairslist = new List<LogoExpression>();

                    // unlimited number of variable lists

                    while (mainInputScan.Count > 0) {
                        // Each remaining argument becomes one initial value, with no upper limit
                        // on the count.
                        LogoExpression varexpr = ParseArgExpression(mainInputScan, this,
                                wExpr, false, default(System.Threading.CancellationToken));
                        if (varexpr == null) {
                            Error = ParserMessages.ExprFormat;
                            return;
                        }

                        // An argument with no value, or one that reaches end of line, gets an
                        // error on itself before the IsCorrect check.
                        if (varexpr.RunType == ReturnType.None) {
                            varexpr.Error = ParserMessages.ExpectedValue;
                        }
                        if (varexpr.RunType == ReturnType.Newline) {
                            varexpr.Error = ParserMessages.UnexpectedEnd;
                        }
                        if (!varexpr.IsCorrect) {
                            IsCorrect = false;
                            return;
                        }

                        RepCounting |= varexpr.RepCounting;
                        LastToken = varexpr.LastToken;
                        subexprList.Add(varexpr);
                        pairslist.Add(varexpr);
                    }

                    // When no code is built, the constant null at the end of this branch is never
                    // evaluated.
                    if (CreateCode) {
                        // Any initial values for variables?
                        if (pairslist.Count > 0) {
                            // The array is sized to the number of values. For example, three
                            // values give new object[3], filled at indexes 0, 1 and 2 by the
                            // statements below.
                            List<Expression> args = new List<Expression>();
                            ParameterExpression aset = Expression.Variable(
                                    typeof(object[]), "args");
                            args.Add(Expression.Assign(aset, Expression.New(
                                c_ObjectArray_int,
                                Expression.Constant(pairslist.Count, typeof(int)))));

                            for (int i = 0; i < pairslist.Count; ++i) {
                                LogoExpression aVal = pairslist[i];
                                Expression iExpr = Expression.Constant(i, typeof(int));
                                ParameterExpression aValue = Expression.Variable(
                                        typeof(object), "value");

                                // Values that cannot output a block are evaluated once into a
                                // temporary or converted straight to object. Var results also pass
                                // ThrowIfNull before being stored.
                                if (!aVal.CanOutputBlock) {
                                    // Use final results inside block, without
                                    // side-effect of re-running formals
                                    if (aVal.RunType == ReturnType.Var) {
                                        // Variable may be assigned null, which is set nowhere
                                        // else in lists like this
                                        args.Add(Expression.Block(new ParameterExpression[]{aValue},
                                            Expression.Assign(aValue, aVal.Expr),
                                            ThrowIfNull(aValue, wExpr, aVal),
                                            Expression.Call(aset, m_Array_SetValue_o_int,
                                                aValue, iExpr)
                                        ));
                                    }
                                    else args.Add(Expression.Call(aset, m_Array_SetValue_o_int,
                                        Expression.Convert(aVal.Expr, typeof(object)), iExpr));
                                }
                                else {
                                    // For block-capable values, ThrowIfOutputReq runs after
                                    // evaluation and before storing. Var results then also pass
                                    // ThrowIfNull, so the order is assign, output check, null
                                    // check, store.
                                    if (aVal.RunType == ReturnType.Var) {
                                        // Now need a variable to hold the value, to feed to
                                        // m_Array_SetValue_o_int
                                        args.Add(Expression.Block(new ParameterExpression[]{aValue},
                                            Expression.Assign(aValue, aVal.Expr),
                                            ThrowIfOutputReq(wExpr, aVal),
                                            ThrowIfNull(aValue, wExpr, aVal),
                                            Expression.Call(aset, m_Array_SetValue_o_int, aValue, iExpr)
                                        ));
                                    }
                                    else args.Add(Expression.Block(new ParameterExpression[]{aValue},
                                        Expression.Assign(aValue, Expression.Convert(aVal.Expr, typeof(object))),
                                        ThrowIfOutputReq(wExpr, aVal),
                                        Expression.Call(aset, m_Array_SetValue_o_int, aValue, iExpr)
                                    ));
                                }
                            }

                            // The last statement of the block, so its LogoList is the block's
                            // value. The catch records a LogoRunException from FirstToken,
                            // LastToken and the workspace's current error text, then throws it.
                            // The trailing null gives the catch body the same LogoList type as the
                            // try.
                            args.Add(Expression.TryCatch(Expression.Call(
                                Expression.Property(Expression.Property(wExpr, "Parent"), "Ctrl"),
                                TurtleControl.m_AddChildren_int_proc_o_array_bool,
                                        xint, parFnExpr, xinst, aset, isSync),
                                Expression.Catch(exc, Expression.Block(typeof(LogoList),
                                    Expression.Assign(Expression.Property(wExpr,
                                        "Exception"), Expression.New(
                                            LogoRunException.c_Token_Token_str,
                                        Expression.Constant(FirstToken, typeof(Token)),
                                        Expression.Constant(LastToken, typeof(Token)),
                                        Expression.Call(wExpr,
                                            Workspace.m_getError))),
                                    Expression.Throw(Expression.Property(wExpr,
                                        "Exception")),
                                    Expression.Constant(null, typeof(LogoList))))));

                            // Typed LogoList with aset as its only local, so its value is the
                            // AddChildren result.
                            expression = Expression.Block(typeof(LogoList), new ParameterExpression[] {
                                aset }, args);
                        }
                        else {
                            // With no values, an empty object[0] is passed, so AddChildren always
                            // receives an array.
                            expression = Expression.TryCatch(Expression.Call(
                                Expression.Property(Expression.Property(wExpr, "Parent"), "Ctrl"),
                                TurtleControl.m_AddChildren_int_proc_o_array_bool, xint,
                                parFnExpr, xinst,
                                Expression.New(c_ObjectArray_int,
                                    Expression.Constant(0, typeof(int))), isSync),
                                Expression.Catch(exc, Expression.Block(typeof(LogoList),
                                    Expression.Assign(Expression.Property(wExpr,
                                        "Exception"), Expression.New(
                                            LogoRunException.c_Token_Token_str,
                                        Expression.Constant(FirstToken, typeof(Token)),
                                        Expression.Constant(LastToken, typeof(Token)),
                                        Expression.Call(wExpr,
                                            Workspace.m_getError))),
                                    Expression.Throw(Expression.Property(wExpr,
                                        "Exception")),
                                    Expression.Constant(null, typeof(LogoList)))));
                        }
                    }
                    else {
                        expression = Expression.Constant(null, typeof(LogoList)); // will never eval
                    }
                }

                // Newturtles with no instructions: return nothing.
                else if (CreateCode) {
                    // Without an instruction list, the overload taking only the count and parent
                    // function is called. It has the same catch wrapping.
                    expression = Expression.TryCatch(Expression.Call(
                        Expression.Property(Expression.Property(wExpr, "Parent"), "Ctrl"),
                        TurtleControl.m_AddChildren_int_proc, xint, parFnExpr),
                        Expression.Catch(exc, Expression.Block(
                            typeof(LogoList),
                            Expression.Assign(Expression.Property(wExpr,
                                "Exception"), Expression.New(
                                    LogoRunException.c_Token_Token_str,
                                Expression.Constant(FirstToken, typeof(Token)),
                                Expression.Constant(LastToken, typeof(Token)),
                                Expression.Call(wExpr,
                                    Workspace.m_getError))),
                            Expression.Throw(Expression.Property(wExpr,
                                "Exception")),
                            Expression.Constant(null, typeof(LogoList)))));
                }
                else {
                    // Never evaluated, because no code is being built.
                    expression = Expression.Constant(null, typeof(LogoList)); // will never eval
                }

                // Set on every successful path, including the one without instructions. End takes
                // the last parsed argument's token.
                RunType = ReturnType.List;
                End = LastToken;
            }
            else {
                Error = ParserMessages.UnexpectedToken;
            }
        }
    }
}
