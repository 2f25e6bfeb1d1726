/*
 * Parses the count keyword with one argument and builds an expression tree that yields the
 * argument's length as a double. A string gives its character count, a number gives the character
 * count of its text formatted with Configuration.NumFormat, and a list, property list or array
 * gives its ILogoRCollection Count. Callers reach the parser through the Get delegate, which wraps
 * the private constructor and turns any exception into a null result. When the argument's type is
 * known only at run time, the tree tests the value's type while running and throws
 * LogoRunException for any other kind.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text;
using System.Globalization;

namespace Logos
{
    /// <summary>
    /// Представляет оператор count.
    /// </summary>
    public sealed class CountStatement : LogoExpression
    {

        /// <summary>
        /// Compared against FirstToken.Hash, so the statement is accepted only when its first token
        /// hashes like the count keyword.
        /// </summary>
        private static readonly int hashCount = Keywords.COUNT.GetHashCode();

        /// <summary>
        /// Parser entry point, a delegate of the same shape as SetItemStatement.Get, pointing at
        /// GetImplementation.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        private static CountStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new CountStatement(scan, parent, wExpr); }
            catch
            {
                // ParserStopped is written only into a buffer still marked correct, so an earlier,
                // more specific error is not overwritten.
                if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }
        /// <summary>
        /// The base starts the statement as ReturnType.Null, and only a fully built tree sets
        /// RunType to Double at the end, so every early return leaves the statement typed Null.
        /// </summary>
        private CountStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr) : base(scan, parent, ReturnType.Null)
        {
            this.Class = UiClass.Keyword;
            this.Name = Keywords.COUNT;
            ParseFirstToken();
            if (FirstToken.Hash != hashCount) { this.Error = ParserMessages.UnexpectedToken; return; }

            // Exactly one argument is read from the main input; a null result means nothing could
            // be parsed at all and is reported here as a format error.
            LogoExpression a = ParseArgExpression(this.mainInputScan, this, wExpr);
            if (a == null) { this.Error = ParserMessages.ExprFormat; return; }
            this.subexprList.Add(a);
            this.LastToken = a.LastToken;
            this.End = this.LastToken;

            // An argument with its own error, or one that is not a string or collection value,
            // marks this statement incorrect without setting an Error on it here.
            if (!a.IsCorrect) { this.IsCorrect = false; return; }
            else if (!IsStringOrCollectionValue(a))
            {
                this.IsCorrect = false;
                return;
            }

            this.RepCounting = a.RepCounting;

            switch (a.RunType)
            {
                case ReturnType.String:
                    // With no output check, the length is taken straight from the argument's
                    // expression; otherwise the value is first stored in a variable so
                    // ThrowIfOutputReq runs after evaluation but before the length is read.
                    if (!a.CanOutputBlock) this.expression = Expression.Convert(Expression.Call(a.Expr, m_String_getLength), typeof(double));
                    else
                    {
                        ParameterExpression var = Expression.Variable(typeof(string));
                        this.expression = Expression.Block(typeof(double), new ParameterExpression[] { var },
                            Expression.Assign(var, a.Expr),
                            ThrowIfOutputReq(wExpr, a),
                            Expression.Convert(Expression.Call(var, m_String_getLength), typeof(double)));
                    }
                    break;
                case ReturnType.Double:
                    // Numbers are counted by their printed form: with a period as decimal
                    // separator, 3.5 becomes "3.5" and yields 3.
                    if (!a.CanOutputBlock) this.expression = Expression.Convert(Expression.Call(Expression.Call(a.Expr, m_Double_ToString, Expression.Constant(Configuration.NumFormat, typeof(NumberFormatInfo))), m_String_getLength), typeof(double));
                    else
                    {
                        ParameterExpression var = Expression.Variable(typeof(double));
                        this.expression = Expression.Block(typeof(double), new ParameterExpression[] { var },
                            Expression.Assign(var, a.Expr),
                            ThrowIfOutputReq(wExpr, a),
                            Expression.Convert(Expression.Call(Expression.Call(var, m_Double_ToString, Expression.Constant(Configuration.NumFormat, typeof(NumberFormatInfo))), m_String_getLength), typeof(double)));
                    }
                    break;
                case ReturnType.List:
                case ReturnType.PList:
                case ReturnType.Array:
                    // Lists, property lists and arrays all use the ILogoRCollection count,
                    // converted to double like the other branches.
                    if (!a.CanOutputBlock) this.expression = Expression.Convert(Expression.Call(a.Expr, m_ILogoRCollection_getCount), typeof(double));
                    else
                    {
                        ParameterExpression var = Expression.Variable(typeof(ILogoRCollection));
                        this.expression = Expression.Block(typeof(double), new ParameterExpression[] { var },
                            Expression.Assign(var, a.Expr),
                            ThrowIfOutputReq(wExpr, a),
                            Expression.Convert(Expression.Call(var, m_ILogoRCollection_getCount), typeof(double)));
                    }
                    break;
                // A Var argument has no static type, so the checks move into the tree: the value
                // is boxed to object, promise processing and the optional output check run, a null
                // value throws, then collection, string and double are tried in that order.
                case ReturnType.Var:
                    MethodCallExpression mexpr = Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(ParserMessages.ExpectedStringOrCollection));
                    // Fallback for any other run-time type: records ExpectedStringOrCollection in
                    // the workspace and throws a LogoRunException spanning the argument's tokens
                    // with that message.
                    Expression thrw = Expression.Block(mexpr, Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(a.FirstToken), Expression.Constant(a.LastToken), Expression.Call(wExpr, Workspace.m_getError))));
                    ParameterExpression o = Expression.Variable(typeof(object));
                    ParameterExpression coll = Expression.Variable(typeof(ILogoRCollection));
                    ParameterExpression str = Expression.Variable(typeof(string));
                    ParameterExpression len = Expression.Variable(typeof(int));
                    List<Expression> block = new List<Expression>();
                    block.Add(Expression.Assign(o, a.Expr));
                    block.Add(ProcessPromise(o));
                    if(a.CanOutputBlock) block.Add(ThrowIfOutputReq(wExpr, a));
                    block.Add(ThrowIfNull(o, wExpr, a));
                    // TypeAs yields null on a mismatch, so each type test is a null comparison;
                    // str lives in the inner block because it is needed only after the collection
                    // test fails.
                    block.Add(Expression.Assign(coll, Expression.TypeAs(o, typeof(ILogoRCollection))));
                    block.Add(Expression.IfThenElse(Expression.NotEqual(coll, Expression.Constant(null)),
                        Expression.Assign(len, Expression.Call(coll, m_ILogoRCollection_getCount)),
                            Expression.Block(new ParameterExpression[]{str},
                                Expression.Assign(str, Expression.TypeAs(o, typeof(string))),
                                Expression.IfThenElse(Expression.NotEqual(str, Expression.Constant(null)),
                                    Expression.Assign(len, Expression.Call(str, m_String_getLength)),
                                    Expression.IfThenElse(Expression.TypeIs(o, typeof(double)),
                                        Expression.Assign(len, Expression.Call(Expression.Call(Expression.Convert(o, typeof(double)), m_Double_ToString, Expression.Constant(Configuration.NumFormat, typeof(NumberFormatInfo))), m_String_getLength)), thrw)))));
                    block.Add(Expression.Convert(len, typeof(double)));
                    // len holds the int result and is converted to double last, so the block's
                    // value is the double count.
                    this.expression = Expression.Block(typeof(double), new ParameterExpression[] { o, coll, len }, block);
                    break;
            }
            this.RunType = ReturnType.Double;
        }
    }
}
