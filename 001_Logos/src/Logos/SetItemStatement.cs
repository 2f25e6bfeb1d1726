/*
 * Parses setitem, also accepted when spelled set, with index, collection and value arguments, and
 * builds an expression tree that stores the value into a writable collection. PrepareSetValue does
 * the building and is public and static. It takes a prototype statement, the positions of its
 * collection and index subexpressions and an InPlaceOp, so it can also build read-modify-write
 * stores that subtract, multiply, divide, add, or apply bitwise or and and. Getter and setter
 * overloads are chosen by the index type and by whether Configuration.DefOriginValue is zero. Any
 * exception while the tree runs goes through ItemStatement.m_RethrowException.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace Logos
{
    /// <summary>
    /// Представляет оператор setitem.
    /// </summary>
    public sealed class SetItemStatement : LogoExpression
    {
        /// <summary>
        /// Two keyword hashes, since the first token may be either set or setitem.
        /// </summary>
        private static readonly int hashSet = Keywords.SET.GetHashCode();
        private static readonly int hashSetItem = Keywords.SETITEM.GetHashCode();

        /// <summary>
        /// Parser entry point, same delegate shape as CountStatement.Get, pointing at
        /// GetImplementation.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        private static SetItemStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new SetItemStatement(scan, parent, wExpr); }
            catch
            {
                // Construction exceptions become null; ParserStopped only replaces a buffer error
                // when none was recorded yet.
                if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        /// <summary>
        /// Arguments are read strictly as index, collection, value; LastToken grows after each one,
        /// so an error found later still spans everything read so far.
        /// </summary>
        private SetItemStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr) : base(scan, parent, ReturnType.Null)
        {
            this.Class = UiClass.Keyword;
            this.Name = Keywords.SETITEM;
            ParseFirstToken();

            if (FirstToken.Hash != hashSet && FirstToken.Hash != hashSetItem)
            {
                this.Error = ParserMessages.UnexpectedToken;
                return;
            }

            LogoExpression idxExpr = ParseArgExpression(this.mainInputScan, this, wExpr);
            if (idxExpr == null) { this.Error = ParserMessages.ExprFormat; return; }
            this.LastToken = idxExpr.LastToken;
            this.subexprList.Add(idxExpr);
            // A faulty or non-numeric index marks the statement incorrect and stops before the
            // collection is parsed.
            if (!idxExpr.IsCorrect) { this.IsCorrect = false; return; }
            else if (!IsNumValue(idxExpr))
            {
                this.IsCorrect = false;
                return;
            }

            LogoExpression collExpr = ParseArgExpression(this.mainInputScan, this, wExpr);
            if (collExpr == null) { this.Error = ParserMessages.ExprFormat; return; }
            this.LastToken = collExpr.LastToken;
            this.subexprList.Add(collExpr);
            // The collection must pass IsArrayValue, or parsing stops before the value is read.
            if (!collExpr.IsCorrect) { this.IsCorrect = false; return; }
            else if (!IsArrayValue(collExpr))
            {
                this.IsCorrect = false;
                return;
            }

            LogoExpression valueExpr = ParseArgExpression(this.mainInputScan, this, wExpr);
            if (valueExpr == null) { this.Error = ParserMessages.ExprFormat; return; }
            this.LastToken = valueExpr.LastToken;
            this.subexprList.Add(valueExpr);
            // Any value type is allowed except Null, which puts ExpectedValue on the value itself,
            // and Newline, meaning the line ended first, reported on this statement as
            // UnexpectedEnd.
            if (!valueExpr.IsCorrect) { this.IsCorrect = false; return; }
            else if (valueExpr.RunType == ReturnType.Null)
            {
                valueExpr.Error = ParserMessages.ExpectedValue;
                this.IsCorrect = false;
                return;
            }
            else if (valueExpr.RunType == ReturnType.Newline)
            {
                this.Error = ParserMessages.UnexpectedEnd;
                return;
            }

            // If any of the three arguments asks for repetition counting, the whole statement
            // does.
            this.RepCounting = valueExpr.RepCounting || idxExpr.RepCounting || collExpr.RepCounting;

            this.End = this.LastToken;

            // The 1 and 0 pick the collection and the index by the order they were added to the
            // subexpression list above.
            this.expression = PrepareSetValue(this, 1, 0, valueExpr, wExpr, InPlaceOp.Assign);
        }

        /// <summary>
        /// Returns null when the index type has no accessor overloads, when a constant operand
        /// fails to parse, or when a constant divisor is zero without AllowInfNaN. The first and
        /// last of these set an Error on the offending argument here.
        /// </summary>
        public static Expression PrepareSetValue(LogoExpression prototype,
            int collArgIdx, int idxArgIdx,
            LogoExpression valueArg, 
            ParameterExpression wExpr,
            InPlaceOp op = InPlaceOp.Assign)
        {
            LogoExpression collExpr = prototype.Subexpr[collArgIdx];
            LogoExpression idxArg = prototype.Subexpr[idxArgIdx];

            Expression idxExpr;
            MethodInfo miGetter, miSetter;
            switch (idxArg.RunType)
            {
                case LogoExpression.ReturnType.Double:
                    // With origin zero the plain overloads take the index alone; otherwise the
                    // _int overloads also receive DefOriginValue, passed below as indOrig.
                    if (Configuration.DefOriginValue == 0)
                    {
                        miGetter = m_ILogoRCollection_getItem_d;
                        miSetter = m_ILogoRWCollection_setItem_d;
                    }
                    else
                    {
                        miGetter = m_ILogoRCollection_getItem_d_int;
                        miSetter = m_ILogoRWCollection_setItem_d_int;
                    }
                    // When an output check is needed, the index is evaluated into dval first, so
                    // ThrowIfOutputReq runs after the index is computed but before it is used.
                    if (idxArg.CanOutputBlock)
                    {
                        ParameterExpression dval = Expression.Variable(typeof(double), "dval");
                        idxExpr = Expression.Block(typeof(double), new ParameterExpression[] { dval },
                            Expression.Assign(dval, idxArg.Expr),
                            ThrowIfOutputReq(wExpr, idxArg),
                            dval);
                    }
                    else idxExpr = idxArg.Expr;
                    break;
                case LogoExpression.ReturnType.String:
                    if (Configuration.DefOriginValue == 0)
                    {
                        miGetter = m_ILogoRCollection_getItem_str;
                        miSetter = m_ILogoRWCollection_setItem_str;
                    }
                    else
                    {
                        miGetter = m_ILogoRCollection_getItem_str_int;
                        miSetter = m_ILogoRWCollection_setItem_str_int;
                    }
                    if (idxArg.CanOutputBlock)
                    {
                        ParameterExpression sval = Expression.Variable(typeof(string), "sval");
                        idxExpr = Expression.Block(typeof(string), new ParameterExpression[] { sval },
                            Expression.Assign(sval, idxArg.Expr),
                            ThrowIfOutputReq(wExpr, idxArg),
                            sval);
                    }
                    else idxExpr = idxArg.Expr;
                    break;
                case LogoExpression.ReturnType.Var:
                    if (Configuration.DefOriginValue == 0)
                    {
                        miGetter = m_ILogoRCollection_getItem_o;
                        miSetter = m_ILogoRWCollection_setItem_o;
                    }
                    else
                    {
                        miGetter = m_ILogoRCollection_getItem_o_int;
                        miSetter = m_ILogoRWCollection_setItem_o_int;
                    }
                    // A Var index is always boxed and run through ProcessPromise and ThrowIfNull;
                    // the two branches differ only in the output check inserted between those
                    // steps.
                    if (!idxArg.CanOutputBlock)
                    {
                        ParameterExpression oval = Expression.Variable(typeof(object), "oval");
                        idxExpr = Expression.Block(typeof(object), new ParameterExpression[] { oval },
                            Expression.Assign(oval, Expression.Convert(idxArg.Expr, typeof(object))),
                            ProcessPromise(oval),
                            ThrowIfNull(oval, wExpr, idxArg),
                            oval);
                    }
                    else
                    {
                        ParameterExpression oval = Expression.Variable(typeof(object), "oval");
                        idxExpr = Expression.Block(typeof(object), new ParameterExpression[] { oval },
                            Expression.Assign(oval, Expression.Convert(idxArg.Expr, typeof(object))),
                            ProcessPromise(oval),
                            ThrowIfOutputReq(wExpr, idxArg),
                            ThrowIfNull(oval, wExpr, idxArg),
                            oval);
                    }
                    break;
                default:
                    // Only double, string and Var indexes have accessor overloads; any other index
                    // type gets ExpectedString at parse time.
                    idxArg.Error = ParserMessages.ExpectedString;
                    return null;
            }

            ParameterExpression val = Expression.Variable(typeof(object), "val");
            ParameterExpression set = Expression.Variable(typeof(ILogoRWCollection));
            Expression indOrig = Expression.Constant(Configuration.DefOriginValue, typeof(int));

            List<Expression> block = new List<Expression>();
            // Plain assignment: the value is boxed, checked for output and, when typed only at run
            // time, for null; the block's result is val itself.
            if (op == InPlaceOp.Assign)
            {
                block.Add(Expression.Assign(val, Expression.Convert(valueArg.Expr, typeof(object))));
                if (valueArg.CanOutputBlock) block.Add(ThrowIfOutputReq(wExpr, valueArg));
                if (valueArg.RunType == ReturnType.Var)
                    block.Add(ThrowIfNull(val, wExpr, valueArg));
                block.Add(val);
            }
            else
            {
                int i = 0;
                double d = 0.0;
                Expression cexpr;
                // Bitwise operations use an int operand, the others a double. A constant operand
                // becomes a constant node now, and failing to parse it returns null. Otherwise a
                // run-time conversion is built.
                if (op.HasFlag(InPlaceOp.Bitwise))
                {
                    if (valueArg.IsConstant)
                    {
                        if (ParseIntConst(valueArg, out i))
                            cexpr = Expression.Constant(i, typeof(int));
                        else
                            return null;
                    }
                    else cexpr = ParseIntValue(valueArg, wExpr);
                }
                else if (valueArg.IsConstant)
                {
                    // d keeps the parsed constant because the division branch below tests it for
                    // zero while parsing.
                    if (ParseNumConst(valueArg, out d))
                        cexpr = Expression.Constant(d, typeof(double));
                    else
                        return null;
                }
                else cexpr = ParseNumValue(valueArg, wExpr);

                Expression[] idxGetParams;
                if (Configuration.DefOriginValue == 0)
                    idxGetParams = new Expression[] { idxExpr };
                else
                    idxGetParams = new Expression[] { idxExpr, indOrig };
                // The current item is read from set, which collVar assigns before the setter's
                // arguments are evaluated, so the read and the write use the same collection.
                block.Add(Expression.Assign(val, Expression.Call(set, miGetter, idxGetParams)));

                switch (op)
                {
                    // Example: a stored item 10 with operand 4 gives 6, boxed to object before it
                    // is passed to the setter.
                    case InPlaceOp.Sub:
                        block.Add(Expression.Convert(Expression.Subtract(ParseNumFromObj(val, collExpr, wExpr), cexpr), typeof(object)));
                        break;
                    case InPlaceOp.Mul:
                        block.Add(Expression.Convert(Expression.Multiply(ParseNumFromObj(val, collExpr, wExpr), cexpr), typeof(object)));
                        break;
                    case InPlaceOp.Div:
                        // With AllowInfNaN a zero divisor yields infinity or NaN; otherwise a
                        // constant zero is rejected while parsing and a computed one is checked at
                        // run time.
                        if (Configuration.AllowInfNaN)
                        {
                            block.Add(Expression.Convert(Expression.Divide(ParseNumFromObj(val, collExpr, wExpr), cexpr), typeof(object)));
                        }
                        else
                        {
                            if (valueArg.IsConstant && d == 0.0)
                            {
                                valueArg.Error = ParserMessages.DivideByZero;
                                return null;
                            }
                            ParameterExpression divResult = Expression.Variable(typeof(double));
                            // The divisor is computed once into divResult. When nonzero it is
                            // replaced by the quotient, e.g. 10 divided by 4 gives 2.5. When zero,
                            // the workspace error is set and a LogoRunException over the value's
                            // tokens is thrown.
                            block.Add(Expression.Block(typeof(object), new ParameterExpression[] { divResult },
                                Expression.Assign(divResult, cexpr),
                                Expression.IfThenElse(
                                    Expression.NotEqual(divResult, Expression.Constant(0.0, typeof(double))),
                                    Expression.Assign(divResult, Expression.Divide(ParseNumFromObj(val, collExpr, wExpr), divResult)),
                                    Expression.Block(Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(ParserMessages.DivideByZero)),
                                    Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(valueArg.FirstToken), Expression.Constant(valueArg.LastToken), Expression.Call(wExpr, Workspace.m_getError))))),
                                    Expression.Convert(divResult, typeof(object))));
                        }
                        break;
                    case InPlaceOp.Add:
                        block.Add(Expression.Convert(Expression.Add(ParseNumFromObj(val, collExpr, wExpr), cexpr), typeof(object)));
                        break;
                    // Bitwise or and and are selected by the Add and Mul flags: an item 6 with
                    // operand 3 gives 7 for or and 2 for and, converted to double before boxing.
                    case InPlaceOp.Bitwise | InPlaceOp.Add:
                        block.Add(Expression.Convert(Expression.Convert(Expression.Or(ParseIntFromObj(val, collExpr, wExpr), cexpr), typeof(double)), typeof(object)));
                        break;
                    case InPlaceOp.Bitwise | InPlaceOp.Mul:
                        block.Add(Expression.Convert(Expression.Convert(Expression.And(ParseIntFromObj(val, collExpr, wExpr), cexpr), typeof(double)), typeof(object)));
                        break;
                }
            }

            // val is scoped to this block, so the whole value computation, including the read of
            // the current item, runs as the setter's last argument.
            Expression valueBlock = Expression.Block(typeof(object), new ParameterExpression[] { val }, block);

            Expression[] settParams;
            if (Configuration.DefOriginValue == 0)
                settParams = new Expression[] { idxExpr, valueBlock };
            else
                settParams = new Expression[] { idxExpr, indOrig, valueBlock };

            // Assigns the collection argument, as an ILogoRWCollection from
            // ParseRWCollectionValue, to set; this runs first inside the try block, ahead of the
            // setter call.
            Expression collVar = Expression.Assign(set, ParseRWCollectionValue(collExpr, wExpr));

            // перехватываем исключения
            ParameterExpression exVal = Expression.Variable(typeof(Exception), "e");
            // Exceptions from evaluating the collection, index or value, or from the getter or
            // setter, go to ItemStatement.m_RethrowException with the workspace, the statement's,
            // collection's and index's token spans, and the index text.
            Expression tryBlock = Expression.TryCatch(Expression.Block(new ParameterExpression[] { set }, new Expression[] { collVar, Expression.Call(set, miSetter, settParams) }),
                        Expression.Catch(exVal, Expression.Call(ItemStatement.m_RethrowException,
                        new Expression[]{
                            exVal,
                            wExpr,
                            Expression.Constant(prototype.FirstToken, typeof(Token)),
                            Expression.Constant(prototype.LastToken, typeof(Token)),
                            Expression.Constant(collExpr.FirstToken, typeof(Token)),
                            Expression.Constant(collExpr.LastToken, typeof(Token)),
                            Expression.Constant(idxArg.ToString(), typeof(string)),
                            Expression.Constant(idxArg.FirstToken, typeof(Token)),
                            Expression.Constant(idxArg.LastToken, typeof(Token))
                        })));

            return tryBlock;
        }
    }
}
