/*
 * Builds a LINQ expression tree that yields a value with its first or last item removed, for the
 * BUTFIRST/BF and BUTLAST/BL keywords. The two public factory delegates call a private constructor
 * that checks the keyword, parses a single argument and picks a tree shape from the argument's
 * static RunType. Lists, arrays and property lists go through the collection's own
 * ButFirst/ButLast method. Numbers and booleans are turned into text, and strings are cut with
 * Substring. A Var argument is tested at run time. The whole tree is wrapped in a try/catch that
 * turns runtime failures into LogoRunExceptions tagged with this statement's tokens.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq.Expressions;
using System.Threading;
using System.Reflection;
using Logos.Variables;

namespace Logos
{
    /// <summary>
    /// Returns everything but first or last item(s).
    /// </summary>
    public sealed class ButFirstLastStatement : LogoExpression
    {
        /// <summary>
        /// Keyword hashes are computed once, so the constructor can match the parsed token by
        /// comparing an int instead of a string.
        /// </summary>
        private static readonly int hashBFirst = Keywords.BUTFIRST.GetHashCode();
        private static readonly int hashBLast = Keywords.BUTLAST.GetHashCode();
        private static readonly int hashBF = Keywords.BF.GetHashCode();
        private static readonly int hashBL = Keywords.BL.GetHashCode();
        private enum Mode : byte
        {
            ButFirst,
            ButLast
        }

        /// <summary>
        /// Resolved on FirstLastStatement, not on this class; the generated catch block calls
        /// whatever this lookup finds.
        /// </summary>
        private static readonly MethodInfo m_RethrowException =
            typeof(FirstLastStatement).GetMethod("RethrowException", new Type[] { typeof(Exception), typeof(Workspace), typeof(Token), typeof(Token) });

        /// <summary>
        /// These are public, writable static fields, so the parser calls through them and they can
        /// be repointed to a different factory.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetBFirst =
            GetBFirstImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetBLast =
            GetBLastImplementation;
        private static ButFirstLastStatement GetBFirstImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            // Any exception thrown while parsing becomes a null result rather than escaping the
            // parser.
            try
            {
                return new ButFirstLastStatement(scan, parent, wExpr, Mode.ButFirst);
            }
            catch
            {
                // ParserStopped is set only while the buffer is still marked correct, so an
                // earlier and more specific error is not overwritten.
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                {
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }
            }

            return null;
        }
        private static ButFirstLastStatement GetBLastImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new ButFirstLastStatement(scan, parent, wExpr, Mode.ButLast);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                {
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }
            }

            return null;
        }
        private ButFirstLastStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, Mode m)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Keyword;

            // Both hashes stay 0 if the mode matches no case; the token check below then accepts
            // only a token whose hash is 0.
            int hash = 0;
            int altHash = 0;
            switch (m)
            {
                case Mode.ButFirst:
                    hash = hashBFirst;
                    altHash = hashBF;
                    break;
                case Mode.ButLast:
                    hash = hashBLast;
                    altHash = hashBL;
                    break;
            }
            ParseFirstToken();
            Name = FirstToken.CodeLower;
            // Either the long keyword or its two-letter short form is accepted for the chosen
            // mode.
            if (FirstToken.Hash == hash || FirstToken.Hash == altHash)
            {
                // Exactly one argument is parsed from the main input queue.
                LogoExpression arg = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");

                if (arg == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                LastToken = arg.LastToken;
                // The argument is recorded as a subexpression before its correctness is checked,
                // so it stays in the list even when parsing stops here.
                subexprList.Add(arg);
                if (!arg.IsCorrect) { IsCorrect = false; return; }
                if (!LogoExpression.IsStringOrCollectionValue(arg, true)) { IsCorrect = false; return; }

                // The argument's RepCounting is taken over as this statement's own.
                this.RepCounting = arg.RepCounting;

                ParameterExpression collExpr = Expression.Variable(typeof(ILogoRCollection), "coll");
                ParameterExpression retExpr = Expression.Variable(typeof(string), "str");
                ParameterExpression numExpr = Expression.Variable(typeof(double), "num");
                ParameterExpression bExpr = Expression.Variable(typeof(bool), "bvalue");
                ParameterExpression oExpr = Expression.Variable(typeof(object), "obj");

                Expression getExpr = null;
                MethodInfo m_op = null;
                switch (m)
                {
                    case Mode.ButFirst:
                        m_op = m_ILogoRCollection_getButFirst;
                        // For a string s this is s.Substring(1, s.Length - 1); "hello" gives
                        // Substring(1, 4) = "ello". An empty string gives a length of -1, which
                        // throws and is caught by the outer try/catch.
                        getExpr = Expression.Call(retExpr, m_String_Substring_int_int, Expression.Constant(1, typeof(int)), Expression.Subtract(Expression.Property(retExpr, "Length"), Expression.Constant(1, typeof(int))));
                        break;
                    case Mode.ButLast:
                        m_op = m_ILogoRCollection_getButLast;
                        // For a string s this is s.Substring(0, s.Length - 1); "hello" gives
                        // Substring(0, 4) = "hell".
                        getExpr = Expression.Call(retExpr, m_String_Substring_int_int, Expression.Constant(0, typeof(int)), Expression.Subtract(Expression.Property(retExpr, "Length"), Expression.Constant(1, typeof(int))));
                        break;
                }
                List<Expression> exprList = new List<Expression>();

                switch (arg.RunType)
                {
                    case LogoExpression.ReturnType.List:
                        // If the argument cannot raise an output request, the collection method is
                        // called on the argument directly, with no temporary.
                        if (!arg.CanOutputBlock)
                        {
                            expression = Expression.Convert(Expression.Call(arg.Expr, m_op), typeof(LogoList));
                        }
                        else {
                            // Otherwise the argument is stored first so that ThrowIfOutputReq runs
                            // after it is evaluated but before ButFirst/ButLast is applied.
                            expression = Expression.Block(typeof(LogoList), new ParameterExpression[] { collExpr },
                            Expression.Assign(collExpr, arg.Expr),
                            LogoExpression.ThrowIfOutputReq(wExpr, arg),
                            Expression.Convert(Expression.Call(collExpr, m_op), typeof(LogoList)));
                        }
                        RunType = ReturnType.List;
                        break;
                    case LogoExpression.ReturnType.Array:
                        if (!arg.CanOutputBlock)
                        {
                            expression = Expression.Convert(Expression.Call(arg.Expr, m_op), typeof(LogoArray));
                        }
                        else
                        {
                            expression = Expression.Block(typeof(LogoArray), new ParameterExpression[] { collExpr },
                            Expression.Assign(collExpr, arg.Expr),
                            LogoExpression.ThrowIfOutputReq(wExpr, arg),
                            Expression.Convert(Expression.Call(collExpr, m_op), typeof(LogoArray)));
                        }
                        RunType = ReturnType.Array;
                        break;
                    case LogoExpression.ReturnType.PList:
                        if (!arg.CanOutputBlock)
                        {
                            expression = Expression.Convert(Expression.Call(arg.Expr, m_op), typeof(LogoDictionary));
                        }
                        else
                        {
                            expression = Expression.Block(typeof(LogoDictionary), new ParameterExpression[] { collExpr },
                            Expression.Assign(collExpr, arg.Expr),
                            LogoExpression.ThrowIfOutputReq(wExpr, arg),
                            Expression.Convert(Expression.Call(collExpr, m_op), typeof(LogoDictionary)));
                        }
                        RunType = ReturnType.PList;
                        break;
                    // getExpr reads retExpr, so the argument must be assigned to retExpr before
                    // getExpr appears in the block.
                    case LogoExpression.ReturnType.String:
                        exprList.Add(Expression.Assign(retExpr, arg.Expr));
                        if (arg.CanOutputBlock) { exprList.Add(LogoExpression.ThrowIfOutputReq(wExpr, arg)); }
                        exprList.Add(getExpr);
                        expression = Expression.Block(typeof(string), new ParameterExpression[] { retExpr }, exprList);
                        RunType = ReturnType.String;
                        break;
                    case LogoExpression.ReturnType.Double:
                        exprList.Add(Expression.Assign(numExpr, arg.Expr));
                        if (arg.CanOutputBlock) { exprList.Add(LogoExpression.ThrowIfOutputReq(wExpr, arg)); }
                        // The number is formatted with Configuration.NumFormat before cutting, so
                        // the result depends on that format's text and not on the raw double.
                        exprList.Add(Expression.Assign(retExpr, Expression.Call(numExpr, m_Double_ToString, Expression.Constant(Configuration.NumFormat))));
                        exprList.Add(getExpr);
                        expression = Expression.Block(typeof(string), new ParameterExpression[] { numExpr, retExpr }, exprList);
                        // Number and boolean arguments produce a string, not their own type.
                        RunType = ReturnType.String;
                        break;
                    case LogoExpression.ReturnType.Bool:
                        exprList.Add(Expression.Assign(bExpr, arg.Expr));
                        if (arg.CanOutputBlock) { exprList.Add(LogoExpression.ThrowIfOutputReq(wExpr, arg)); }
                        exprList.Add(Expression.Assign(retExpr, Expression.Call(bExpr, m_Bool_ToString)));
                        exprList.Add(getExpr);
                        expression = Expression.Block(typeof(string), new ParameterExpression[] { bExpr, retExpr }, exprList);
                        RunType = ReturnType.String;
                        break;
                    case LogoExpression.ReturnType.Var:
                        // The result type is known only at run time, so the branch is decided on
                        // the actual value and the result is held in an object variable.
                        ParameterExpression wordExpr = Expression.Variable(typeof(object));
                        exprList.Add(Expression.Assign(oExpr, Expression.Convert(arg.Expr, typeof(object))));
                        // ProcessPromise runs on the value before any null or type test.
                        exprList.Add(LogoExpression.ProcessPromise(oExpr));
                        if (arg.CanOutputBlock) { exprList.Add(LogoExpression.ThrowIfOutputReq(wExpr, arg)); }
                        exprList.Add(ThrowIfNull(oExpr, wExpr, arg));
                        // TypeAs yields null for a non-collection, which sends control to the word
                        // path.
                        exprList.Add(Expression.Assign(collExpr, Expression.TypeAs(oExpr, typeof(ILogoRCollection))));
                        exprList.Add(Expression.IfThenElse(
                            Expression.NotEqual(collExpr, Expression.Constant(null)),
                            Expression.Assign(wordExpr, Expression.Convert(Expression.Call(collExpr, m_op), typeof(object))),
                            Expression.Block(new ParameterExpression[] { retExpr },
                                Expression.Assign(retExpr, Expression.Call(m_String_TryToWord_o, oExpr)),
                                Expression.IfThenElse(
                                Expression.NotEqual(retExpr, Expression.Constant(null)),
                                Expression.Assign(wordExpr, Expression.Convert(getExpr, typeof(object))),
                                Expression.Block(
                                    Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(ParserMessages.ExpectedStringOrCollection)),
                                    Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(arg.FirstToken, typeof(Token)), Expression.Constant(arg.LastToken, typeof(Token)), Expression.Call(wExpr, Workspace.m_getError)))))
                                )));
                        exprList.Add(wordExpr);
                        expression = Expression.Block(typeof(object), new ParameterExpression[] { oExpr, collExpr, wordExpr }, exprList);
                        RunType = LogoExpression.ReturnType.Var;
                        break;
                    default:
                        // The error is set on the argument, not on this statement, and no
                        // expression is built.
                        arg.Error = ParserMessages.ExpectedStringOrCollection;
                        return;
                }

                Type errType;
                Expression errExpr;
                // errExpr gives the catch body the same type as the try body, which
                // Expression.TryCatch requires. Strings use string.Empty and every other type uses
                // a typed null.
                switch(RunType)
                {
                    case ReturnType.List:
                        errExpr = Expression.Constant(null, typeof(LogoList));
                        errType = typeof(LogoList);
                        break;
                    case ReturnType.Array:
                        errExpr = Expression.Constant(null, typeof(LogoArray));
                        errType = typeof(LogoArray);
                        break;
                    case ReturnType.PList:
                        errExpr = Expression.Constant(null, typeof(LogoDictionary));
                        errType = typeof(LogoDictionary);
                        break;
                    case ReturnType.String:
                        errExpr = Expression.Constant(string.Empty, typeof(string));
                        errType = typeof(string);
                        break;
                    case ReturnType.Var:
                    default:
                        errExpr = Expression.Constant(null, typeof(object));
                        errType = typeof(object);
                        break;
                }
                ParameterExpression exceptionExpr = Expression.Variable(typeof(Exception), "e");
                // Every exception raised inside the generated code, including Substring's range
                // error on an empty string, is passed to the resolved rethrow method with this
                // statement's token span.
                expression = Expression.TryCatch(expression,
                    Expression.Catch(exceptionExpr,
                    Expression.Block(errType,
                        Expression.Call(m_RethrowException, exceptionExpr, wExpr, Expression.Constant(FirstToken, typeof(Token)), Expression.Constant(LastToken, typeof(Token)))
                    , errExpr)
                    ));

            }
            else
            {
                // The first token matched neither spelling of the keyword for this mode.
                Error = ParserMessages.UnexpectedToken;
            }
        }

        /// <summary>
        /// Never returns normally; every path throws. Index, argument-range, null-reference and
        /// missing-key errors are reported as OutOfRange, formatted with
        /// Configuration.DefOriginValue. A LogoRunException without both tokens is rewrapped with
        /// p0 and p1, and one that has both is rethrown as is. Any other exception is wrapped with
        /// its own message, and w.Error is updated on every path.
        /// </summary>
        public static void RethrowException(Exception e, Workspace w, Token p0, Token p1)
        {
            if (e is IndexOutOfRangeException || e is ArgumentOutOfRangeException || e is NullReferenceException || e is KeyNotFoundException)
            {
                w.Error = string.Format(VariableMessages.OutOfRange, Configuration.DefOriginValue.ToString());
                throw new LogoRunException(p0, p1, w.Error);
            }
            else
                if (e is LogoRunException)
                {
                    w.Error = e.Message;
                    LogoRunException ex = (e as LogoRunException);
                    if (ex.FirstToken == null || ex.LastToken == null)
                    {
                        throw new LogoRunException(p0, p1, ex.Message);
                    }
                    else
                    {
                        throw e;
                    }
                }
                else
                {
                    w.Error = e.Message;
                    throw new LogoRunException(p0, p1, w.Error);
                }
        }
    }
}
