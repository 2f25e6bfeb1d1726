/*
 * Turns the WAIT and SIGNAL/SIGNALW keywords into LINQ expression trees that run later against the
 * workspace parameter wExpr. Each statement class exposes a static factory delegate that wraps its
 * private constructor and turns any exception into a null result. The constructor checks the first
 * token's hash against the keyword, parses the argument from mainInputScan, checks its type and
 * then builds `expression`. On any failure it sets Error or IsCorrect and returns early, so
 * `expression` stays unset. WAIT becomes a Thread.Sleep call; SIGNAL and SIGNALW become a
 * workspace method call that takes the signal name, optional data and a hash.
 */
using System;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Threading;
using Logos.Expressions;
using Logos.Functions;

namespace Logos
{
    public sealed class WaitStatement : LogoExpression
    {
        public static Func<TokenQueue, Parser, ParameterExpression, Boolean, LogoExpression> Get = GetImplementation;

        /// <summary>
        /// Computed once, so each parse compares two integers against FirstToken.Hash instead of
        /// comparing strings.
        /// </summary>
        readonly static Int32 hashWait = Keywords.WAIT.GetHashCode();

        /// <summary>
        /// The catch sets ParserStopped only while the buffer is still marked correct, so an error
        /// reported earlier is not overwritten.
        /// </summary>
        static WaitStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, Boolean enclosed)
        {
            try
            {
                return new WaitStatement(scan, parent, wExpr);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                {
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }

                return null;
            }
        }
        WaitStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr) :
            base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = Keywords.WAIT;

            ParseFirstToken();

            if (hashWait == FirstToken.Hash)
            {
                // A new CancellationToken() can never be cancelled, so nothing can cancel this
                // argument parse.
                var arg = ParseArgExpression(mainInputScan, this, wExpr, false, new CancellationToken(), FnCallMode.Call, "arg");

                if (arg == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                subexprList.Add(arg);
                // LastToken and End are set before the type check, so an error span still covers
                // the whole argument when validation fails.
                LastToken = arg.LastToken;
                End = LastToken;

                // Marks only this statement incorrect and leaves Error unset; the argument
                // expression keeps whatever state it carries.
                if (!arg.IsCorrect || !IsNumValue(arg))
                {
                    IsCorrect = false;
                    return;
                }

                RepCounting = arg.RepCounting;

                // Thread.Sleep(Int32) takes milliseconds. A negative value other than -1 makes it
                // throw at run time, and -1 waits forever. If the numeric value is a Double, the
                // Convert truncates toward zero, so an argument of 2.9 sleeps 2 ms.
                expression = Expression.Call(typeof(Thread).GetMethod(nameof(Thread.Sleep), new[]{ typeof(Int32) }),
                    Expression.Convert(ParseNumValue(arg, wExpr), typeof(Int32)));

                RunType = ReturnType.Null;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }
    }

    public sealed class SignalStatement : LogoExpression
    {
        /// <summary>
        /// Both factories share one constructor and differ only in the Mode they pass.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, Boolean, LogoExpression> GetFree = GetFreeImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, Boolean, LogoExpression> GetBlocking = GetBlockingImplementation;

        readonly static Int32 hashSignal = Keywords.SIGNAL.GetHashCode();
        readonly static Int32 hashSignalW = Keywords.SIGNALW.GetHashCode();

        /// <summary>
        /// Selects the keyword name, the hash to match and the workspace method that the call is
        /// built on.
        /// </summary>
        enum Mode : Byte
        {
            Free,
            Blocking
        }

        static SignalStatement GetFreeImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, Boolean enclosed)
        {
            try
            {
                return new SignalStatement(scan, parent, wExpr, Mode.Free, enclosed);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                {
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }

                return null;
            }
        }
        static SignalStatement GetBlockingImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, Boolean enclosed)
        {
            try
            {
                return new SignalStatement(scan, parent, wExpr, Mode.Blocking, enclosed);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                {
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }

                return null;
            }
        }
        SignalStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, Mode m, Boolean enclosed) :
            base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Keyword;
            var hashSig = 0;
            System.Reflection.MethodInfo waitMethod = null;

            // The switch covers both Mode values, so hashSig and waitMethod are always set before
            // the first token is compared.
            switch (m)
            {
                case Mode.Free:
                    Name = Keywords.SIGNAL;
                    hashSig = hashSignal;
                    waitMethod = Workspace.m_OnSignal_str_o_int;
                    break;
                case Mode.Blocking:
                    Name = Keywords.SIGNALW;
                    hashSig = hashSignalW;
                    waitMethod = Workspace.m_OnBlockingSignal_str_o_int;
                    break;
            }

            ParseFirstToken();

            if (hashSig == FirstToken.Hash)
            {
                var arg = ParseArgExpression(mainInputScan, this, wExpr, false, new CancellationToken(), FnCallMode.Call, "arg");

                if (arg == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                LastToken = arg.LastToken;
                subexprList.Add(arg);

                if (!arg.IsCorrect || !IsStringValue(arg))
                {
                    IsCorrect = false;
                    return;
                }

                RepCounting = arg.RepCounting;

                Expression streamExpr, hashExpr;

                // For a constant signal name, the hash is worked out at parse time from ONSIGNAL
                // plus the lower-cased name concatenation. A name computed at run time passes 0
                // instead.
                if (arg.IsConstant)
                {
                    // A constant argument can still fail to yield a string; the statement is then
                    // marked incorrect.
                    if (!ParseStringConst(arg, out var signal))
                    {
                        IsCorrect = false;
                        return;
                    }

                    streamExpr = Expression.Constant(signal, typeof(String));
                    hashExpr = Expression.Constant((EventHandleNames.ONSIGNAL + signal).ToLower().GetHashCode(), typeof(Int32));
                }
                else
                {
                    streamExpr = ParseStringValue(arg, wExpr, false);
                    hashExpr = Expression.Constant(0, typeof(Int32));
                }

                // The optional data argument is read only when the call is enclosed and tokens
                // remain after the signal name.
                if (enclosed && mainInputScan.Count > 0)
                {
                    var defArg = ParseArgExpression(mainInputScan, this, wExpr, false, new CancellationToken(), FnCallMode.Call, "arg");

                    if (defArg == null)
                    {
                        Error = ParserMessages.ExprFormat;
                        return;
                    }

                    LastToken = defArg.LastToken;
                    subexprList.Add(defArg);

                    if (!defArg.IsCorrect)
                    {
                        IsCorrect = false;
                        return;
                    }
                    else if (ReturnType.Null == defArg.RunType)
                    {
                        // A statement that produces no value can't be sent as data. The error goes
                        // on the data argument itself, and this statement is only marked
                        // incorrect.
                        defArg.Error = ParserMessages.ExpectedValue;
                        IsCorrect = false;
                        return;
                    }
                    else if (ReturnType.Newline == defArg.RunType)
                    {
                        Error = ParserMessages.UnexpectedEnd;
                        return;
                    }

                    // |= keeps the repeat-counting flag of the signal argument as well as that of
                    // the data argument.
                    RepCounting |= defArg.RepCounting;

                    var data = Expression.Variable(typeof(Object), "data");
                    var vexprs = new List<Expression>();

                    // Run-time order: evaluate and box the data, check the output request if the
                    // argument can output, reject null, then call the workspace method. Null is
                    // rejected before the call, so a null data value never reaches waitMethod.
                    vexprs.Add(Expression.Assign(data, Expression.Convert(defArg.Expr, typeof(Object))));

                    if (defArg.CanOutputBlock)
                    {
                        vexprs.Add(ThrowIfOutputReq(wExpr, defArg));
                    }

                    vexprs.Add(ThrowIfNull(data, wExpr, defArg));
                    vexprs.Add(Expression.Call(wExpr, waitMethod, streamExpr, data, hashExpr));

                    expression = Expression.Block(new[] { data }, vexprs);
                }
                else
                {
                    // Without a data argument, the workspace method gets a constant null as its
                    // data.
                    expression = Expression.Call(wExpr, waitMethod, streamExpr, Expression.Constant(null), hashExpr);
                }

                // Here End is set only after the optional data argument, so the span includes it.
                End = LastToken;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }
    }
}
