/*
 * Turns Logo primitives for signals, synchronisation, timers and time queries into LINQ expression
 * trees that run against a workspace parameter. Each statement class exposes a static delegate
 * that wraps a private constructor in a try/catch. When construction throws, the delegate returns
 * null and marks the token buffer as stopped. Each constructor first checks that the keyword
 * token's hash matches its keyword. It then pulls arguments from mainInputScan with
 * ParseArgExpression, records them in subexprList and carries LastToken and RepCounting upward.
 * Finally it stores in expression a call to a Workspace or TimerControl member, with RunType
 * describing the result.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text;
using System.Threading;
using System.Reflection;
using System.Reflection.Emit;
using Microsoft.Win32;

namespace Logos
{
    /// <summary>
    /// Parses WAITSIGNAL, which takes a string signal name and, when enclosed, an optional target
    /// and an optional numeric count; the target's run type selects which of four Workspace wait
    /// overloads the expression calls.
    /// </summary>
    public sealed class WaitSignalStatement : LogoExpression
    {
        /// <summary>
        /// Entry point the parser invokes with the token queue, parent parser, workspace parameter
        /// and enclosed flag; it points at GetImplementation so failures come back as null instead
        /// of exceptions.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        /// <summary>
        /// Swallows every exception from the constructor and returns null; the buffer's Error is
        /// set to ParserStopped only if no error was recorded yet, so an earlier, more specific
        /// message is kept.
        /// </summary>
        static LogoExpression GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new WaitSignalStatement(scan, parent, wExpr, enclosed); }
            catch
            {
                if ((scan.Buffer != null) && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        /// <summary>
        /// Computed once per type and compared against FirstToken.Hash, so recognising the keyword
        /// depends on hash equality alone.
        /// </summary>
        static readonly int hashWaitSignal = Keywords.WAITSIGNAL.GetHashCode();

        /// <summary>
        /// Errors are reported by setting Error or IsCorrect to false and returning early, which
        /// leaves expression unset; callers must check correctness before using it.
        /// </summary>
        WaitSignalStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Keyword;
            Name = Keywords.WAITSIGNAL;

            // ParseFirstToken consumes the keyword token; a token whose hash differs from
            // WAITSIGNAL's is rejected with UnexpectedToken.
            ParseFirstToken();
            if (FirstToken.Hash != hashWaitSignal)
            {
                Error = ParserMessages.UnexpectedToken;
                return;
            }

            LogoExpression arg1;

            // The first argument is the signal name and must be string-valued; a null result means
            // the tokens did not form any expression.
            arg1 = ParseArgExpression(mainInputScan, this, wExpr, false);
            if (arg1 == null)
            {
                Error = ParserMessages.ExprFormat;
                return;
            }
            // The argument is recorded and LastToken advanced before the validity check, so a
            // rejected argument still counts toward this statement's token span.
            subexprList.Add(arg1);
            LastToken = arg1.LastToken;
            if (!arg1.IsCorrect || !IsStringValue(arg1))
            {
                IsCorrect = false;
                return;
            }

            // RepCounting is inherited from the arguments and OR-ed with each later one, so any
            // argument that sets it sets it for the whole statement.
            RepCounting = arg1.RepCounting;
            Expression signalExpr = ParseStringValue(arg1, wExpr, false);
            // A count of -1 is passed whenever no third argument is supplied.
            Expression totalSignalsExpr = Expression.Constant(-1, typeof(int));

            // Extra arguments are read only when enclosed is true and tokens remain; otherwise the
            // expression calls the overload that takes just the signal name and the count of -1.
            if (enclosed && (mainInputScan.Count > 0))
            {
                LogoExpression arg2;

                arg2 = ParseArgExpression(mainInputScan, this, wExpr, false);
                if (arg2 == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                subexprList.Add(arg2);
                LastToken = arg2.LastToken;
                if (!arg2.IsCorrect)
                {
                    IsCorrect = false;
                    return;
                }

                // The optional third argument is a numeric signal count that replaces the -1
                // default.
                RepCounting |= arg2.RepCounting;
                if (mainInputScan.Count > 0)
                {
                    LogoExpression arg3;

                    arg3 = ParseArgExpression(mainInputScan, this, wExpr, false);
                    if (arg3 == null)
                    {
                        Error = ParserMessages.ExprFormat;
                        return;
                    }
                    subexprList.Add(arg3);
                    LastToken = arg3.LastToken;
                    if (!arg3.IsCorrect || !IsNumValue(arg3))
                    {
                        IsCorrect = false;
                        return;
                    }

                    RepCounting |= arg3.RepCounting;
                    // A constant count is folded at parse time: ParseNumConst yields a double and
                    // the cast truncates toward zero, so 3.7 becomes 3 and -2.5 becomes -2; a
                    // non-constant count is converted to int at run time instead.
                    if (arg3.IsConstant)
                    {
                        double dbl;
                        if (!ParseNumConst(arg3, out dbl))
                        {
                            IsCorrect = false;
                            return;
                        }
                        totalSignalsExpr = Expression.Constant((int)dbl, typeof(int));
                    }
                    else
                        totalSignalsExpr = Expression.Convert(ParseNumValue(arg3, wExpr), typeof(int));
                }

                // The second argument's static run type decides the overload; the choice is fixed
                // at parse time except for Var, whose real type is known only when the code runs.
                switch (arg2.RunType)
                {
                    // Lists and arrays share one overload that receives the collection produced by
                    // ParseCollectionValue.
                    case ReturnType.List:
                    case ReturnType.Array:
#pragma warning disable 219
                        expression = Expression.Call(wExpr, Workspace.m_WaitForSignal_coll_str_int, ParseCollectionValue(arg2, wExpr), signalExpr, totalSignalsExpr);
#pragma warning restore 219
                        break;
                    // For a Var target the value is stored in a block-scoped object variable. The
                    // steps run in this order: resolve a promise, reject an output request if the
                    // argument can output a block, then reject null, and only then wait.
                    case ReturnType.Var:
                        ParameterExpression obj;
                        List<Expression> varExpr;

                        obj = Expression.Variable(typeof(object), "obj");
                        varExpr = new List<Expression>();
                        varExpr.Add(Expression.Assign(obj, arg2.Expr));
                        varExpr.Add(ProcessPromise(obj));
                        if (arg2.CanOutputBlock)
                            varExpr.Add(ThrowIfOutputReq(wExpr, arg2));
                        varExpr.Add(ThrowIfNull(obj, wExpr, arg2));
                        // A LogoRunException from the wait is re-thrown as a new one spanning the
                        // target argument's first and last tokens, carrying the workspace's
                        // current Error text, so the reported location points at the target.
                        varExpr.Add(Expression.TryCatch(
                              Expression.Call(wExpr, Workspace.m_WaitForSignal_o_str_int, obj, signalExpr, totalSignalsExpr),
                              Expression.Catch(typeof(LogoRunException),
                                 Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(arg2.FirstToken), Expression.Constant(arg2.LastToken), Expression.Property(wExpr, "Error")))
                              )
                         ));
#pragma warning disable 219
                        // The block declares obj so the temporary exists only for this statement's
                        // evaluation.
                        expression = Expression.Block(
                            new ParameterExpression[] { obj },
                            varExpr
                        );
#pragma warning restore 219
                        break;
                    // A turtle target uses its own overload with the value from ParseTurtleValue.
                    case ReturnType.Turtle:
#pragma warning disable 219
                        expression = Expression.Call(wExpr, Workspace.m_WaitForSignal_tc_str_int, ParseTurtleValue(arg2, wExpr), signalExpr, totalSignalsExpr);
#pragma warning restore 219
                        break;
                    // Any other target type is not rejected during parsing: the built expression
                    // sets Error to ExpectedTurtleOrCollection and throws a LogoRunException
                    // spanning the target argument when it runs.
                    default:
                        expression = Expression.Block(
                                            Expression.Assign(Expression.Property(wExpr, "Error"),
                                            Expression.Constant(ParserMessages.ExpectedTurtleOrCollection, typeof(string))),
                                         Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(arg2.FirstToken), Expression.Constant(arg2.LastToken), Expression.Property(wExpr, "Error")))
                        );
                        break;
                }
            }

            else
#pragma warning disable 219
                expression = Expression.Call(wExpr, Workspace.m_WaitForSignal_str_int, signalExpr, totalSignalsExpr);
#pragma warning restore 219

            // The statement produces no value.
            RunType = ReturnType.Null;
            // End is set only on success; early returns leave it at whatever the base constructor
            // set.
            End = LastToken;
            return;
        }
    }

    /// <summary>
    /// Parses SYNC and SYNCR, which share one numeric argument and differ only in the refresh flag
    /// passed to Workspace.Sync.
    /// </summary>
    public sealed class SyncStatement : LogoExpression
    {
        /// <summary>
        /// Two delegates build the same class with refresh true or false; the enclosed flag they
        /// receive is ignored because the statement has no optional arguments.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetWithRefresh = GetWithRefreshImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetNoRefresh = GetNoRefreshImplementation;

        /// <summary>
        /// Same failure handling as the other entry points: any exception yields null, and
        /// ParserStopped is set only when the buffer has no earlier error.
        /// </summary>
        static LogoExpression GetWithRefreshImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new SyncStatement(scan, parent, wExpr, true); }
            catch
            {
                if ((scan.Buffer != null) && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        static LogoExpression GetNoRefreshImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            { return new SyncStatement(scan, parent, wExpr, false); }
            catch
            {
                if ((scan.Buffer != null) && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        /// <summary>
        /// One cached hash per keyword; the constructor picks which to match according to refresh.
        /// </summary>
        static readonly int hashSync = Keywords.SYNC.GetHashCode();
        static readonly int hashSyncR = Keywords.SYNCR.GetHashCode();

        /// <summary>
        /// refresh selects both the displayed Name and the keyword hash the first token must match,
        /// so SYNCR text passed to GetNoRefresh is rejected as UnexpectedToken.
        /// </summary>
        SyncStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool refresh)
            : base(scan, parent, ReturnType.Null)
        {
            int hash;

            Class = UiClass.Primitive;
            if (refresh)
            {
                Name = Keywords.SYNCR;
                hash = hashSyncR;
            }
            else
            {
                Name = Keywords.SYNC;
                hash = hashSync;
            }

            ParseFirstToken();
            if (FirstToken.Hash != hash)
            {
                Error = ParserMessages.UnexpectedToken;
                return;
            }

            LogoExpression arg1;
            // The single argument must be numeric.
            arg1 = ParseArgExpression(mainInputScan, this, wExpr, false);
            if (arg1 == null)
            {
                Error = ParserMessages.ExprFormat;
                return;
            }
            subexprList.Add(arg1);
            LastToken = arg1.LastToken;
            // End is set before the validity check here, so the span covers the argument even when
            // it is rejected.
            End = LastToken;
            if (!arg1.IsCorrect || !IsNumValue(arg1))
            {
                IsCorrect = false;
                return;
            }
            RepCounting = arg1.RepCounting;

#pragma warning disable 219
            // Sync is looked up by name on Workspace. The numeric value is converted to int at run
            // time, and a double such as 2.9 is truncated to 2. The refresh flag is embedded as a
            // constant.
            expression = Expression.Call(wExpr, typeof(Workspace).GetMethod("Sync"),
                                          Expression.Convert(ParseNumValue(arg1, wExpr), typeof(int)),
                                          Expression.Constant(refresh, typeof(bool)));
#pragma warning restore 219
            RunType = ReturnType.Null;
            return;
        }
    }

    /// <summary>
    /// Parses TIMER into an expression that builds a TimerControl. It takes an action (string,
    /// number, list, function or variable) and a numeric interval. When enclosed, it also takes an
    /// optional updater rank and then an optional repeat count. The statement's value has the Timer
    /// run type.
    /// </summary>
    public sealed class TimerStatement : LogoExpression
    {
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        /// <summary>
        /// Failure handling matches the other entry points.
        /// </summary>
        static LogoExpression GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new TimerStatement(scan, parent, wExpr, enclosed); }
            catch
            {
                if ((scan.Buffer != null) && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        /// <summary>
        /// Cached hash of the TIMER keyword, checked against the first token.
        /// </summary>
        static readonly int hashTimer = Keywords.TIMER.GetHashCode();

        TimerStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
           : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = Keywords.TIMER;

            ParseFirstToken();
            if (FirstToken.Hash != hashTimer)
            {
                Error = ParserMessages.UnexpectedToken;
                return;
            }

            LogoExpression arg1;

            // The first argument is the action run by the timer; it must be a string, list or
            // function value, or a value whose type is known only at run time.
            arg1 = ParseArgExpression(mainInputScan, this, wExpr, false);
            if (arg1 == null)
            {
                Error = ParserMessages.ExprFormat;
                return;
            }
            arg1.BreakStackIdx = true;
            LastToken = arg1.LastToken;
            subexprList.Add(arg1);
            if (!arg1.IsCorrect || !IsStringOrListOrFuncValue(arg1))
            {
                IsCorrect = false;
                return;
            }

            LogoExpression arg2;
            // The second argument is the interval, which is required and numeric.
            arg2 = ParseArgExpression(mainInputScan, this, wExpr, false);
            if (arg2 == null)
            {
                Error = ParserMessages.ExprFormat;
                return;
            }
            LastToken = arg2.LastToken;
            subexprList.Add(arg2);
            if (!arg2.IsCorrect || !IsNumValue(arg2))
            {
                IsCorrect = false;
                return;
            }

            // RepCounting is true if either required argument has it set.
            RepCounting = arg1.RepCounting || arg2.RepCounting;
            // Defaults when optional arguments are absent: repeat count -1 and updater rank 0.
            Expression argExprInt = Expression.Convert(ParseNumValue(arg2, wExpr), typeof(int));
            Expression argRepInt = Expression.Constant(-1, typeof(int));
            Expression argUpdaterRank = Expression.Constant(0, typeof(int));

            // Optional arguments are read in the order rank then repeat count, while every
            // TimerControl factory takes interval, repeat, rank; a call with three arguments
            // therefore sets only the rank.
            if (enclosed && (mainInputScan.Count > 0))
            {
                LogoExpression arg3;
                arg3 = ParseArgExpression(mainInputScan, this, wExpr, false);
                if (arg3 == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                LastToken = arg3.LastToken;
                subexprList.Add(arg3);
                if (!arg3.IsCorrect || !IsNumValue(arg3))
                {
                    IsCorrect = false;
                    return;
                }

                RepCounting |= arg3.RepCounting;
                // The rank is converted to int at run time, so a double value is truncated.
                argUpdaterRank = Expression.Convert(ParseNumValue(arg3, wExpr), typeof(int));
                if (mainInputScan.Count > 0)
                {
                    LogoExpression arg4;
                    arg4 = ParseArgExpression(mainInputScan, this, wExpr, false);
                    if (arg4 == null)
                    {
                        Error = ParserMessages.ExprFormat;
                        return;
                    }
                    LastToken = arg4.LastToken;
                    subexprList.Add(arg4);
                    if (!arg4.IsCorrect || !IsNumValue(arg4))
                    {
                        IsCorrect = false;
                        return;
                    }

                    RepCounting |= arg4.RepCounting;
                    // The repeat count, converted the same way, replaces the -1 default.
                    argRepInt = Expression.Convert(ParseNumValue(arg4, wExpr), typeof(int));
                }
            }


            // The action's static run type chooses the TimerControl constructor or factory.
            switch (arg1.RunType)
            {
                case ReturnType.List:
                    // A list action is compiled through ParseListOrFuncValue with its flag set to
                    // true; a null result marks the statement incorrect rather than building a
                    // timer.
                    Expression argStmtExpr = ParseListOrFuncValue(arg1, wExpr, true);
                    if (argStmtExpr == null)
                    {
                        IsCorrect = false;
                        return;
                    }
#pragma warning disable 219
                    // The timer is bound to the control at wExpr.Parent.Ctrl, passed as a
                    // TurtleControl, together with the list, interval, repeat count and rank.
                    expression = Expression.New(typeof(TimerControl).GetConstructor(new Type[] { typeof(TurtleControl), typeof(LogoList), typeof(int), typeof(int), typeof(int) }),
                                                Expression.Property(Expression.Property(wExpr, "Parent"), "Ctrl"),
                                                argStmtExpr,
                                                argExprInt,
                                                argRepInt,
                                                argUpdaterRank);
#pragma warning restore 219
                    break;
                // A function action is checked at run time for its defined argument count. Above
                // 4, Error is set by formatting TooManyArgs with the actual count and 4; for
                // example, a five-argument function formats with 5 and 4. A LogoRunException
                // spanning the action argument is then thrown.
                case ReturnType.Function:
                    Expression argFunExpr = ParseListOrFuncValue(arg1, wExpr, true);
                    if (argFunExpr == null)
                    {
                        IsCorrect = false;
                        return;
                    }
                    ParameterExpression functionExpr;
#pragma warning disable 219
                    // The function is held in a block variable so ArgDefCount is read from the
                    // same evaluated value that is later passed to the constructor.
                    functionExpr = Expression.Variable(typeof(Function), "proc");
                    expression = Expression.Block(
                            typeof(TimerControl),
                            new ParameterExpression[] { functionExpr },
                            new Expression[] {
                                Expression.Assign(functionExpr, argFunExpr),
                                Expression.IfThen(Expression.GreaterThan(Expression.Property(functionExpr, "ArgDefCount"), Expression.Constant(4, typeof(int))),
                                    Expression.Block(
                                        Expression.Assign(Expression.Property(wExpr, "Error"),
                                            Expression.Call(typeof(String).GetMethod("Format", new Type[] { typeof(string), typeof(object), typeof(object)}),
                                                                Expression.Constant(Functions.FunctionMessages.TooManyArgs, typeof(string)),
                                                                Expression.Convert(Expression.Property(functionExpr, "ArgDefCount"), typeof(object)),
                                                                Expression.Convert(Expression.Constant(4, typeof(int)), typeof(object)))),
                                        Expression.Throw(Expression.New(typeof(LogoRunException).GetConstructor(new Type[] { typeof(Token), typeof(Token), typeof(string)}),
                                                                Expression.Constant(arg1.FirstToken),
                                                                Expression.Constant(arg1.LastToken),
                                                                Expression.Property(wExpr, "Error"))))),
                                Expression.New(typeof(TimerControl).GetConstructor(new Type[] { typeof(TurtleControl), typeof(Function), typeof(int), typeof(int), typeof(int) }),
                                                Expression.Property(Expression.Property(wExpr, "Parent"), "Ctrl"),
                                                functionExpr,
                                                argExprInt,
                                                argRepInt,
                                                argUpdaterRank) }
                        );
#pragma warning restore 219
                    break;
                // A Var action is resolved at run time through the static TimerControl.Get taking
                // an object. Before the call the value goes through promise resolution, an
                // output-request check when the argument can output a block, and a null check.
                case ReturnType.Var:
                    ParameterExpression stmtObj;
                    List<Expression> varExprs = new List<Expression>();

                    stmtObj = Expression.Variable(typeof(object), "obj");
                    varExprs.Add(Expression.Assign(stmtObj, arg1.Expr));
                    varExprs.Add(ProcessPromise(stmtObj));
                    if (arg1.CanOutputBlock)
                        varExprs.Add(ThrowIfOutputReq(wExpr, arg1));
                    varExprs.Add(ThrowIfNull(stmtObj, wExpr, arg1));
#pragma warning disable 219
                    // The catch re-throws with the action argument's token span; the trailing null
                    // constant gives the catch body the TimerControl type that TryCatch requires
                    // of both branches.
                    varExprs.Add(Expression.TryCatch(
                                Expression.Call(
                                typeof(TimerControl).GetMethod("Get", new Type[] { typeof(TurtleControl), typeof(object), typeof(int), typeof(int), typeof(int)}),
                                       Expression.Property(Expression.Property(wExpr, "Parent"), "Ctrl"),
                                        stmtObj,
                                    argExprInt,
                                    argRepInt,
                                    argUpdaterRank),
                                Expression.Catch(typeof(LogoRunException),
                                   Expression.Block(
                                       typeof(TimerControl),
                                       Expression.Throw(Expression.New(typeof(LogoRunException).GetConstructor(new Type[] { typeof(Token), typeof(Token), typeof(string)}),
                                            Expression.Constant(arg1.FirstToken), Expression.Constant(arg1.LastToken), Expression.Property(wExpr, "Error"))),
                                        Expression.Constant(null, typeof(TimerControl)))
                                    )
                   ));
                    // The block is typed TimerControl so its value, the last expression, is the
                    // created timer.
                    expression = Expression.Block(
                                    typeof(TimerControl),
                                        new ParameterExpression[] { stmtObj },
                                        varExprs);
                    break;
                // A numeric action is handled like a string: ParseStringValue turns it into the
                // text given to the string-taking constructor.
                case ReturnType.Double:
                case ReturnType.String:
                    expression = Expression.New(typeof(TimerControl).GetConstructor(new Type[] { typeof(TurtleControl), typeof(string), typeof(int), typeof(int), typeof(int) }),
                                                Expression.Property(Expression.Property(wExpr, "Parent"), "Ctrl"),
                                                ParseStringValue(arg1, wExpr, false),
                                                argExprInt,
                                                argRepInt,
                                                argUpdaterRank);
                    break;
            }
#pragma warning restore 219

            // The Timer run type lets later statements such as STOPTIMER accept this value through
            // IsTimerValue.
            RunType = ReturnType.Timer;
            End = LastToken;
            return;
        }

    }

    /// <summary>
    /// Parses STOPTIMER, which takes one timer-valued argument and calls Stop on it; the statement
    /// keeps the Null run type set by the base constructor.
    /// </summary>
    public sealed class StopTimerStatement : LogoExpression
    {
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        /// <summary>
        /// The enclosed flag is dropped because STOPTIMER has no optional arguments.
        /// </summary>
        static LogoExpression GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new StopTimerStatement(scan, parent, wExpr); }
            catch
            {
                if ((scan.Buffer != null) && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        /// <summary>
        /// Cached hash of the STOPTIMER keyword.
        /// </summary>
        static readonly int hashStoptimer = Keywords.STOPTIMER.GetHashCode();


        StopTimerStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
           : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = Keywords.STOPTIMER;

            ParseFirstToken();
            if (FirstToken.Hash != hashStoptimer)
            {
                Error = ParserMessages.UnexpectedToken;
                return;
            }

            LogoExpression arg;
            arg = ParseArgExpression(mainInputScan, this, wExpr, false);
            if (arg == null)
            {
                Error = ParserMessages.ExprFormat;
                return;
            }
            LastToken = arg.LastToken;
            subexprList.Add(arg);
            End = LastToken;
            // IsTimerValue restricts the argument to values whose run type qualifies as a timer,
            // such as the result of TIMER.
            if (!arg.IsCorrect || !IsTimerValue(arg))
            {
                IsCorrect = false;
                return;
            }

            RepCounting = arg.RepCounting;
#pragma warning disable 219
            // Stop is an instance call on the TimerControl produced by ParseTimerValue and is
            // resolved by name.
            expression = Expression.Call(ParseTimerValue(arg, wExpr), typeof(TimerControl).GetMethod("Stop"));
#pragma warning restore 219

            return;
        }
    }

    /// <summary>
    /// Parses TIMEMILLI, which takes no arguments and evaluates to TimerControl's static ElapsedMs
    /// property as a Double.
    /// </summary>
    public sealed class TimestampStatement : LogoExpression
    {
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        static LogoExpression GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new TimestampStatement(scan, parent, wExpr); }
            catch
            {
                if ((scan.Buffer != null) && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        /// <summary>
        /// Cached hash of the TIMEMILLI keyword.
        /// </summary>
        static readonly int hashTimemilli = Keywords.TIMEMILLI.GetHashCode();

        TimestampStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
           : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = Keywords.TIMEMILLI;

            ParseFirstToken();
            if (FirstToken.Hash != hashTimemilli)
            {
                Error = ParserMessages.UnexpectedToken;
                return;
            }

            // Passing null as the instance makes this a static property access; the property is
            // read each time the compiled expression runs, not once at parse time.
            expression = Expression.Property(null, typeof(TimerControl), "ElapsedMs");
            RunType = ReturnType.Double;

            return;
        }
    }

    /// <summary>
    /// Parses TIMENOW, which takes no arguments and evaluates to TimerControl's static TimeNow
    /// property as a Double.
    /// </summary>
    public sealed class TimeNowStatement : LogoExpression
    {
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        static LogoExpression GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new TimeNowStatement(scan, parent, wExpr); }
            catch
            {
                if ((scan.Buffer != null) && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        /// <summary>
        /// Cached hash of the TIMENOW keyword.
        /// </summary>
        static readonly int hashTimeNow = Keywords.TIMENOW.GetHashCode();

        TimeNowStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
           : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = Keywords.TIMENOW;

            ParseFirstToken();
            if (FirstToken.Hash != hashTimeNow)
            {
                Error = ParserMessages.UnexpectedToken;
                return;
            }

            // A static property read, evaluated each time the statement runs.
            expression = Expression.Property(null, typeof(TimerControl), "TimeNow");
            RunType = ReturnType.Double;

            return;
        }
    }

    /// <summary>
    /// Parses TIME2WORD, which takes one numeric argument and returns TimerControl.Time2String of
    /// it as a String value.
    /// </summary>
    public sealed class Time2WordStatement : LogoExpression
    {
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        static LogoExpression GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new Time2WordStatement(scan, parent, wExpr); }
            catch
            {
                if ((scan.Buffer != null) && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        /// <summary>
        /// Cached hash of the TIME2WORD keyword.
        /// </summary>
        static readonly int hashTime2Word = Keywords.TIME2WORD.GetHashCode();

        Time2WordStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
           : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = Keywords.TIME2WORD;

            ParseFirstToken();
            if (FirstToken.Hash != hashTime2Word)
            {
                Error = ParserMessages.UnexpectedToken;
                return;
            }

            LogoExpression arg;
            arg = ParseArgExpression(mainInputScan, this, wExpr, false);
            if (arg == null)
            {
                Error = ParserMessages.ExprFormat;
                return;
            }
            subexprList.Add(arg);
            LastToken = arg.LastToken;
            End = LastToken;
            // Only numeric arguments are accepted; the value is passed without conversion to
            // whatever type ParseNumValue yields.
            if (!arg.IsCorrect || !IsNumValue(arg))
            {
                IsCorrect = false;
                return;
            }

            RepCounting = arg.RepCounting;
#pragma warning disable 219
            // Time2String is found by name alone with GetMethod, which throws an
            // AmbiguousMatchException if more than one public method has that name, and is called
            // statically.
            expression = Expression.Call(typeof(TimerControl).GetMethod("Time2String"), ParseNumValue(arg, wExpr));
#pragma warning restore 219
            RunType = ReturnType.String;

            return;
        }
    }


}
