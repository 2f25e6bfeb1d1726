/*
 * Parses a LOCAL, GLOBAL or SHARED statement and builds a LINQ expression tree that calls the
 * matching Workspace allocation method at run time. Three public delegate fields wrap the private
 * constructor with a mode. Each wrapper turns any exception into a null result and records
 * ParserStopped on the token buffer. The constructor picks the keyword hash and two Workspace
 * method names by mode, checks the first token and parses one argument. It then either emits code
 * chosen by that argument's runtime type, or, when enclosed with more tokens left, parses every
 * remaining argument as a string and allocates each in order. Parse errors are reported through
 * Error or IsCorrect, not by throwing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq.Expressions;

namespace Logos {
    public sealed class AllocateStatement : LogoExpression {

        /// <summary>
        /// Keyword hashes are computed once; the constructor compares FirstToken.Hash against the
        /// one chosen by mode.
        /// </summary>
        private static readonly int hashLocal = Keywords.LOCAL.GetHashCode();
        private static readonly int hashGlobal = Keywords.GLOBAL.GetHashCode();
        private static readonly int hashShared = Keywords.SHARED.GetHashCode();

        private enum Mode {
            Local,
            Global,
            Shared
        }

        private static AllocateStatement GetLocalImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed) {
            try { return new AllocateStatement(scan, parent, wExpr, enclosed, Mode.Local); }
            catch {
                // ParserStopped is written only while the buffer is still marked correct, so an
                // error recorded earlier on the buffer is kept.
                if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private static AllocateStatement GetGlobalImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed) {
            try { return new AllocateStatement(scan, parent, wExpr, enclosed, Mode.Global); }
            catch {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private static AllocateStatement GetSharedImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed) {
            try { return new AllocateStatement(scan, parent, wExpr, enclosed, Mode.Shared); }
            catch {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        /// <summary>
        /// All three share one signature; the bool is passed to the constructor as the enclosed
        /// flag.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetLocal = GetLocalImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetGlobal = GetGlobalImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetShared = GetSharedImplementation;

        private AllocateStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed, Mode m)
            : base(scan, parent, ReturnType.Null) {
            Class = UiClass.Keyword;
            // ifString and ifList are looked up with typeof(Workspace).GetMethod when the tree is
            // built, so they must match Workspace method names exactly; GetMethod returns null for
            // a name it cannot find.
            int thisKeyword = 0;
            string ifString = String.Empty;
            string ifList = String.Empty;
            switch (m) {
                case Mode.Local:
                    Name = Keywords.LOCAL;
                    thisKeyword = hashLocal;
                    ifString = "AllocateLocalVariable";
                    ifList = "AllocateLocalVariables";
                    break;
                case Mode.Global:
                    Name = Keywords.GLOBAL;
                    thisKeyword = hashGlobal;
                    ifString = "AllocateGlobalVariable";
                    ifList = "AllocateGlobalVariables";
                    break;
                case Mode.Shared:
                    Name = Keywords.SHARED;
                    thisKeyword = hashShared;
                    ifString = "AllocateSharedVariable";
                    ifList = "AllocateSharedVariables";
                    break;
            }
            ParseFirstToken();
            // A first token that is not this mode's keyword gives UnexpectedToken and builds no
            // expression.
            if (FirstToken.Hash == thisKeyword) {
                var arg = ParseArgExpression(mainInputScan, this, wExpr);
                if (arg == null) {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                LastToken = arg.LastToken;
                subexprList.Add(arg);
                // The first argument must parse correctly and be a string or list value; otherwise
                // the node is marked incorrect with no expression built.
                if (!arg.IsCorrect || !IsStringOrListValue(arg)) {
                    IsCorrect = false;
                    return;
                }
                RepCounting = arg.RepCounting;
                // Used when a Var value turns out to be none of string, list or double: it stores
                // ExpectedStringOrList in the workspace, then throws a LogoRunException spanning
                // the argument's tokens with that text.
                var assignErrorAST =
                    Expression.Block(
                        Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(ParserMessages.ExpectedStringOrList)),
                        Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(arg.FirstToken, typeof(Token)),Expression.Constant(arg.LastToken, typeof(Token)),
                                    Expression.Call(wExpr, Workspace.m_getError))));
                // Unlike assignErrorAST, this throws with whatever error the workspace currently
                // holds, without setting one first; it follows a false result from the list
                // allocation method.
                var assignError =
                    Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(arg.FirstToken, typeof(Token)), Expression.Constant(arg.LastToken, typeof(Token)),
                                Expression.Call(wExpr, Workspace.m_getError)));
                // Block temporaries: obj and str belong to the Var block, list is scoped to the
                // inner blocks, and num is used only in the double case.
                var ppVar = Expression.Variable(typeof(Object), "obj");
                var pStr = Expression.Variable(typeof(string), "str");
                var pList = Expression.Variable(typeof(LogoList), "list");
                var pNum = Expression.Variable(typeof(double), "num");
                var assignStmList = new List<Expression>();
                // Equivalent to !enclosed || mainInputScan.Count == 0, so an enclosed statement
                // with a single argument takes the same single-argument path as an unenclosed one.
                if (!enclosed || (enclosed && mainInputScan.Count == 0)) {
                    switch (arg.RunType) {
                        case LogoExpression.ReturnType.String:
                            // When the argument can output, its value is stored first so
                            // ThrowIfOutputReq runs between evaluation and the allocation call.
                            if (!arg.CanOutputBlock)
                                expression = Expression.Call(wExpr, typeof(Workspace).GetMethod(ifString), arg.Expr);
                            else
                                expression = Expression.Block(new[] { pStr },
                                    Expression.Assign(pStr, arg.Expr), ThrowIfOutputReq(wExpr, arg),
                                    Expression.Call(wExpr, typeof(Workspace).GetMethod(ifString), (pStr as Expression)));
                            break;
                        case LogoExpression.ReturnType.List:
                            // The list method returns a bool; false triggers assignError.
                            if (!arg.CanOutputBlock)
                                expression = Expression.IfThen(Expression.IsFalse(
                                        Expression.Call(wExpr, typeof(Workspace).GetMethod(ifList), arg.Expr)),
                                        assignError);
                            else
                                expression = Expression.Block(new[] { pList },
                                    Expression.Assign(pList, arg.Expr), ThrowIfOutputReq(wExpr, arg), Expression.Call(wExpr, typeof(Workspace).GetMethod(ifList), pList));
                            break;
                        // A number is formatted with Configuration.NumFormat and allocated as a
                        // single name through the string method.
                        case LogoExpression.ReturnType.Double:
                            if (!arg.CanOutputBlock)
                                expression = Expression.Call(wExpr, typeof(Workspace).GetMethod(ifString),
                                        Expression.Call(arg.Expr, m_Double_ToString, Expression.Constant(Configuration.NumFormat)));
                            else
                                expression = Expression.Block(new[] { pNum },
                                    Expression.Assign(pNum, arg.Expr),
                                    ThrowIfOutputReq(wExpr, arg),
                                    Expression.Call(wExpr, typeof(Workspace).GetMethod(ifString),
                                        Expression.Call(pNum, m_Double_ToString, Expression.Constant(Configuration.NumFormat)))
                                    );
                            break;
                        // Runtime dispatch: the value is stored in obj, passed through
                        // ProcessPromise, checked for output and null, then tried as string, then
                        // as LogoList, then as double, with anything else throwing
                        // ExpectedStringOrList.
                        case LogoExpression.ReturnType.Var:
                            assignStmList.Add(Expression.Assign(ppVar, arg.Expr));
                            assignStmList.Add(ProcessPromise(ppVar));
                            if (arg.CanOutputBlock) assignStmList.Add(ThrowIfOutputReq(wExpr, arg));
                            assignStmList.Add(ThrowIfNull(ppVar, wExpr, arg));
                            assignStmList.Add(Expression.Assign(pStr, Expression.TypeAs(ppVar, typeof(string))));
                            assignStmList.Add(Expression.IfThenElse(
                                    Expression.NotEqual(pStr, Expression.Constant(null)),
                                    Expression.Call(wExpr, typeof(Workspace).GetMethod(ifString), pStr),
                                    Expression.Block(
                                        new[] { pList },
                                        Expression.Assign(pList, Expression.TypeAs(ppVar, typeof(LogoList))),
                                        Expression.IfThenElse(
                                            Expression.NotEqual(pList, Expression.Constant(null)),
                                            Expression.IfThen(Expression.IsFalse(
                                                Expression.Call(wExpr, typeof(Workspace).GetMethod(ifList), pList)),
                                                assignError),
                                            Expression.IfThenElse( // nested - TypeIs
                                                Expression.TypeIs(ppVar, typeof(double)),
                                                Expression.Call(wExpr, typeof(Workspace).GetMethod(ifString),
                                                 Expression.Call(Expression.Convert(ppVar, typeof(double)),
                                                    m_Double_ToString, Expression.Constant(Configuration.NumFormat))), assignErrorAST)))));
                            expression = Expression.Block(new[] { ppVar, pStr }, assignStmList);
                            break;
                        default:
                            break;
                    }
                }
                else {
                    // Enclosed with more arguments: every argument must be string-valued, so lists
                    // are refused on this path.
                    if (!IsStringValue(arg)) {
                        IsCorrect = false;
                        return;
                    }
                    // The first name is allocated before the loop, so three string arguments yield
                    // three single-name calls in source order.
                    assignStmList.Add(Expression.Call(wExpr, typeof(Workspace).GetMethod(ifString), ParseStringValue(arg, wExpr)));
                    // Each further argument updates LastToken, subexprList and RepCounting, so
                    // RepCounting ends up taken from the last argument; any bad argument stops
                    // parsing at once.
                    while (mainInputScan.Count > 0) {
                        var tmparg = ParseArgExpression(mainInputScan, this, wExpr);
                        if (tmparg == null) {
                            Error = ParserMessages.ExprFormat;
                            return;
                        }
                        LastToken = tmparg.LastToken;
                        subexprList.Add(tmparg);
                        if (!tmparg.IsCorrect || !IsStringValue(tmparg)) {
                            IsCorrect = false;
                            return;
                        }
                        RepCounting = tmparg.RepCounting;
                        assignStmList.Add(Expression.Call(wExpr, typeof(Workspace).GetMethod(ifString), ParseStringValue(tmparg, wExpr)));
                    }
                    expression = Expression.Block(assignStmList);
                }
                // End is set only on the success path; early returns leave it unset.
                End = LastToken;
            }
            else Error = ParserMessages.UnexpectedToken;
        }
    }

}
