/*
 * Parses an ASK or INVOKE statement into an expression tree that runs a list or function of
 * commands on a turtle or a collection of turtles. The statement has a target expression, then the
 * commands, and, when enclosed, any further expressions up to the end of the token queue, which
 * become call arguments. The compiled code packs those arguments into an object array and calls
 * the matching Ask or Invoke method on wExpr.Parent.Ctrl. The single-turtle or collection overload
 * is chosen at parse time from the target's RunType, or at run time when the target is a Var. Ask
 * yields a value (object, or LogoList for a collection), while Invoke yields none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading;

namespace Logos
{
    public sealed class AskInvokeStatement : LogoExpression
    {
        /// <summary>
        /// These entry points are public static fields, so they can be reassigned at run time; by
        /// default they point to the wrappers below, which turn a failed parse into null.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetAsk = GetAskImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetInvoke = GetInvokeImplementation;

        /// <summary>
        /// The keyword hashes are computed once and compared with FirstToken.Hash to check which
        /// keyword opened the statement.
        /// </summary>
        static readonly int hashAsk = Keywords.ASK.GetHashCode();
        static readonly int hashInvoke = Keywords.INVOKE.GetHashCode();

        enum Mode { Ask, Invoke }

        static AskInvokeStatement GetAskImplementation(TokenQueue scan, Parser parent, 
            ParameterExpression wExpr, bool enclosed)
        {
            // Any exception during parsing becomes a null result. ParserStopped is written to the
            // buffer only while it is still marked correct, so an earlier, more specific error is
            // kept.
            try { return new AskInvokeStatement(scan, parent, wExpr, Mode.Ask, enclosed); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                {
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }
                return null;
            }
        }

        static AskInvokeStatement GetInvokeImplementation(TokenQueue scan, Parser parent,
            ParameterExpression wExpr, bool enclosed)
        {
            try { return new AskInvokeStatement(scan, parent, wExpr, Mode.Invoke, enclosed); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                {
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }
                return null;
            }
        }

        /// <summary>
        /// Shared constructor for both keywords. The mode selects the name and the expected hash.
        /// The node starts with a Null return type, and RunType is set only once the tree is
        /// complete.
        /// </summary>
        AskInvokeStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, Mode mode, bool enclosed) : 
            base(scan, parent, ReturnType.Null)
        {
            this.Class = UiClass.Keyword;


            int hash = 0;
            switch (mode)
            {
                case Mode.Ask: Name = Keywords.ASK; hash = hashAsk; break;
                case Mode.Invoke: Name = Keywords.INVOKE; hash = hashInvoke; break;
            }

            this.ParseFirstToken();
            // A first token that does not match the chosen keyword falls through to
            // UnexpectedToken.
            if (this.FirstToken.Hash == hash)
            {

                // Target

                LogoExpression argExpr = this.ParseArgExpression(this.mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");

                if (argExpr == null) { Error = ParserMessages.ExprFormat; return; }
                // LastToken advances after each part is parsed so that error spans and the runtime
                // exception built below cover everything read so far.
                this.LastToken = argExpr.LastToken;
                subexprList.Add(argExpr);
                // The child has already recorded its own error, so only this node's IsCorrect is
                // cleared.
                if (!argExpr.IsCorrect) { IsCorrect = false; return; }
                
                // A Newline run type means the line ended before the command list.
                if (argExpr.RunType == ReturnType.Newline) 
                {
                    Error = ParserMessages.UnexpectedEnd; 
                    return; 
                }

                // Commands

                LogoExpression listExpr = this.ParseArgExpression(this.mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");

                if (listExpr == null) { Error = ParserMessages.ExprFormat; return; }
                this.LastToken = listExpr.LastToken;
                subexprList.Add(listExpr);
                // The commands must pass IsListOrFuncValue. ParseListOrFuncValue then turns them
                // into the func expression that is handed to Ask or Invoke.
                if (!listExpr.IsCorrect || !IsListOrFuncValue(listExpr)) { IsCorrect = false; return; }

                // RepCounting is the OR of every part, and the extra arguments below also OR into
                // it.
                this.RepCounting = argExpr.RepCounting || listExpr.RepCounting;

                Expression func = ParseListOrFuncValue(listExpr, wExpr);

                // These four variables are scoped to the final block. rTurtle or rTurtles holds
                // the target, args holds the extra arguments, and result holds Ask's output.
                ParameterExpression rTurtle = Expression.Variable(typeof(TurtleControl), "rTurtle");
                ParameterExpression rTurtles = Expression.Variable(typeof(ILogoRCollection), "rTurtles");
                ParameterExpression args = Expression.Variable(typeof(object[]), "args");
                ParameterExpression res = Expression.Variable(typeof(object), "result");

                List<Expression> assigns = new List<Expression>();
                
                // In enclosed form, every expression left in mainInputScan becomes an argument.
                // For example, three trailing values produce an object[3], with slot 0 filled
                // first.
                if (enclosed)
                {
                    List<LogoExpression> argsLst = new List<LogoExpression>();

                    while (this.mainInputScan.Count > 0)
                    {
                        LogoExpression tmp = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");

                        if (tmp == null) { Error = ParserMessages.ExprFormat; return; }
                        // An argument with no value or a bare end of line gets its error set on
                        // itself, so the message points at that argument before the IsCorrect
                        // check stops parsing.
                        if (tmp.RunType == ReturnType.Null) { tmp.Error = ParserMessages.ExpectedValue; }
                        else if (tmp.RunType == ReturnType.Newline) { tmp.Error = ParserMessages.UnexpectedEnd; }
                        if (!tmp.IsCorrect) { IsCorrect = false; return; }
                        this.RepCounting |= tmp.RepCounting;
                        this.LastToken = tmp.LastToken;
                        subexprList.Add(tmp);
                        argsLst.Add(tmp);
                    }

                    // Passed arguments

                    assigns.Add(Expression.Assign(args, Expression.New(c_ObjectArray_int, Expression.Constant(argsLst.Count))));
                    // Each argument is stored by index using one of four shapes, chosen by whether
                    // it can output a block and whether its type is known only at run time.
                    for (int i = 0; i < argsLst.Count; i++)
                    {
                        LogoExpression a = argsLst[i];
                        Expression index = Expression.Constant(i);

                        ParameterExpression val = Expression.Variable(typeof(object), "value");

                        // Var values go through a temporary so that ThrowIfNull can inspect them
                        // before they are stored. Typed values are boxed with Convert and stored
                        // directly.
                        if (!a.CanOutputBlock)
                        {
                            if (a.RunType == ReturnType.Var)
                            {
                                assigns.Add(Expression.Block(new ParameterExpression[] { val },
                                    Expression.Assign(val, a.Expr), ThrowIfNull(val, wExpr, a), Expression.Call(args, m_Array_SetValue_o_int, val, index)));
                            }
                            else
                            {
                                assigns.Add(Expression.Call(args, m_Array_SetValue_o_int, Expression.Convert(a.Expr, typeof(object)), index));
                            }
                        }
                        else
                        {
                            // For an argument that can output a block, the ThrowIfOutputReq check
                            // is placed right after evaluation and before the value goes into
                            // args.
                            if (a.RunType == ReturnType.Var)
                            {
                                assigns.Add(Expression.Block(new ParameterExpression[] { val },
                                    Expression.Assign(val, a.Expr),
                                    ThrowIfOutputReq(wExpr, a), ThrowIfNull(val, wExpr, a),
                                    Expression.Call(args, m_Array_SetValue_o_int, val, index)));
                            }
                            else
                            {
                                assigns.Add(Expression.Block(new ParameterExpression[] { val },
                                    Expression.Assign(val, Expression.Convert(a.Expr, typeof(object))),
                                    ThrowIfOutputReq(wExpr, a),
                                    Expression.Call(args, m_Array_SetValue_o_int, val, index)));
                            }
                        }
                    }
                }
                else
                {
                    // Without extra arguments, args is still an empty array rather than null, so
                    // every call receives a real array.
                    assigns.Add(Expression.Assign(args, Expression.New(c_ObjectArray_int, Expression.Constant(0))));
                }

                Expression applyToSingle;
                Expression applyToMultiple;

                // Only Ask passes the result variable, which the call fills in. Invoke calls have
                // no result.
                if (mode == Mode.Ask)
                {
                    applyToSingle = Expression.Call(Expression.Property(Expression.Property(wExpr, "Parent"), "Ctrl"), TurtleControl.m_Ask_single, rTurtle, func, args, res);
                    applyToMultiple = Expression.Call(Expression.Property(Expression.Property(wExpr, "Parent"), "Ctrl"), TurtleControl.m_Ask_multiple, rTurtles, func, args, res);
                }
                else
                {
                    // For a single turtle, Invoke's boolean return is checked. A false return
                    // throws a LogoRunException spanning FirstToken to the current LastToken,
                    // carrying the workspace's current error text.
                    applyToSingle = Expression.IfThen(Expression.IsFalse(Expression.Call(Expression.Property(Expression.Property(wExpr, "Parent"), "Ctrl"), TurtleControl.m_Invoke_single, rTurtle, func, args)),
                        Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(this.FirstToken, typeof(Token)), Expression.Constant(LastToken, typeof(Token)), Expression.Call(wExpr, Workspace.m_getError))));
                    // The collection variant of Invoke is called without checking its return
                    // value.
                    applyToMultiple = Expression.Call(Expression.Property(Expression.Property(wExpr, "Parent"), "Ctrl"), TurtleControl.m_Invoke_multiple, rTurtles, func, args);
                }

                Target target;
                switch (argExpr.RunType)
                {
                    // A List or Array target is treated as a collection and goes through
                    // applyToMultiple.
                    case ReturnType.List:
                    case ReturnType.Array:
                        assigns.Add(Expression.Assign(rTurtles, argExpr.Expr));
                        // The ThrowIfOutputReq check runs after the target is assigned and before
                        // the commands are applied.
                        if (argExpr.CanOutputBlock) { assigns.Add(ThrowIfOutputReq(wExpr, argExpr)); }
                        assigns.Add(applyToMultiple);
                        target = Target.Multiple;
                        break;
                    case ReturnType.Turtle:
                        assigns.Add(Expression.Assign(rTurtle, argExpr.Expr));
                        if (argExpr.CanOutputBlock) { assigns.Add(ThrowIfOutputReq(wExpr, argExpr)); }
                        assigns.Add(applyToSingle);
                        target = Target.Single;
                        break;
                    // For a Var target, the kind is decided at run time. After ProcessPromise and
                    // ThrowIfNull, the value is first tried as ILogoRCollection and then as
                    // TurtleControl. Because of that order, a value matching both is treated as a
                    // collection. A value matching neither sets ExpectedTurtleOrCollection and
                    // throws with the target's token span.
                    case ReturnType.Var:
                        ParameterExpression var = Expression.Variable(typeof(object), "var");
                        assigns.Add(Expression.Block(new ParameterExpression[] { var }, Expression.Assign(var, argExpr.Expr),
                            ProcessPromise(var), ThrowIfNull(var, wExpr, argExpr),
                            Expression.IfThenElse(Expression.NotEqual(Expression.Assign(rTurtles, Expression.TypeAs(var, typeof(ILogoRCollection))), Expression.Constant(null)),
                                                  applyToMultiple,
                                                  Expression.Block(Expression.Assign(rTurtle, Expression.TypeAs(var, typeof(TurtleControl))),
                                                                   Expression.IfThenElse(Expression.NotEqual(rTurtle, Expression.Constant(null)),
                                                                                         applyToSingle,
                                                                                         Expression.Block(Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(ParserMessages.ExpectedTurtleOrCollection)),
                                                                                                          Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(argExpr.FirstToken, typeof(Token)), Expression.Constant(argExpr.LastToken, typeof(Token)), Expression.Call(wExpr, Workspace.m_getError)))))))));

                        target = Target.Variable;
                        break;
                    // Any other static type is rejected at parse time, and the error is placed on
                    // the target expression.
                    default:
                        argExpr.Error = ParserMessages.ExpectedTurtleOrCollection;
                        IsCorrect = false;
                        return;
                }

                // The Invoke block is built without an explicit type, so its type comes from its
                // last expression, while the node's RunType is Null.
                if (mode == Mode.Invoke)
                {
                    this.expression = Expression.Block(new ParameterExpression[] { rTurtle, rTurtles, args, res }, assigns);
                    this.RunType = ReturnType.Null;
                }
                else
                {
                    // For Ask, result is appended as the block's last expression so it becomes the
                    // value. A Variable target is typed object even when the collection path runs,
                    // while a Multiple target is converted to LogoList.
                    switch(target)
                    {
                        case Target.Single:
                        case Target.Variable:
                            assigns.Add(res);
                            this.expression = Expression.Block(typeof(object), new ParameterExpression[] { rTurtle, rTurtles, args, res }, assigns);
                            this.RunType = ReturnType.Var;
                            break;
                        case Target.Multiple:
                            assigns.Add(Expression.Convert(res, typeof(LogoList)));
                            this.expression = Expression.Block(typeof(LogoList), new ParameterExpression[] { rTurtle, rTurtles, args, res }, assigns);
                            this.RunType = ReturnType.List;
                            break;
                    }
                }

                this.End = LastToken;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }

        /// <summary>
        /// Records how the target was resolved, which decides how Ask's result is typed.
        /// </summary>
        enum Target { Single, Multiple, Variable }
    }
}
