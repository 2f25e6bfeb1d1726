/*
 * Parses a variable read, either the abbreviated form (a colon followed by a name) or the THING
 * keyword followed by an argument expression, and builds a call on the workspace parameter that
 * fetches the value at run time. When the name is known at parse time, GetStackIndex looks for it
 * among the arguments of the nearest enclosing Function so it can be read by stack index.
 * ConvertToMemberCall turns the parsed node into a FunctionTask: the node's expression becomes an
 * argument array, and the task's delegate looks up the global variable and returns a copy of its
 * value. ErrTagStart and ErrTagStop mark the span reported in run-time errors.
 */
using System;
using System.Text;
using System.Reflection.Emit;
using Logos.Expressions;
using Logos.Functions;
using Logos.Variables;
using System.Linq.Expressions;

namespace Logos
{
    public sealed class GetVarStatement : LogoExpression, IMemberFunctionCall, IMemberCall
    {
        private static GetVarStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new GetVarStatement(scan, parent, wExpr);
            }
            catch 
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private ParameterExpression localWorkspace;
        /// <summary>
        /// Placeholder expression used when CreateCode is off, so expression is never left null on
        /// success paths.
        /// </summary>
        private static readonly Expression dummyExpr = Expression.Constant(null,typeof(object)); 
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        /// <summary>
        /// True only for the colon form, where the name is fixed at parse time; ConvertToMemberCall
        /// branches on it.
        /// </summary>
        public bool ConstName { get; private set; }
        public Expression NameExpr { get; private set; }
        public string VarName { get; private set; }
        public int VarHash { get; private set; }
        /// <summary>
        /// Walks up the Parent links to the first enclosing Function and returns the position of
        /// the argument whose hash equals argHash, or -1.
        /// </summary>
        private int GetStackIndex(int argHash)
        {
            // A node that breaks stack indexing always falls back to name lookup.
            if (BreakStackIdx) return -1;
            LogoExpression caller = Parent as LogoExpression;
            while (caller != null)
            {
                Function func = caller as Function;
                if (func != null)
                {
                    // For example, when argHash matches Args[1] the result is 1, and the local is
                    // read by that base index.
                    for (int i = 0; i < func.Args.Count; ++i)
                    {
                        if (func.Args[i].Hash == argHash)
                            return i;
                    }
                    // Only the nearest Function is searched; arguments of outer functions are
                    // never matched.
                    break;
                }
                else if (caller.BreakStackIdx)
                    break;
                caller = caller.Parent as LogoExpression;
            }
            return -1;
        }


        public Token ErrTagStart { get; private set; }
        public Token ErrTagStop { get; private set; }

        /// <summary>
        /// Hashes compared with the first token to pick the colon form or the THING form.
        /// </summary>
        private static readonly int hashAbbreviated = (":").GetHashCode();
        private static readonly int hashKeyword = (Keywords.THING).GetHashCode();

        private GetVarStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            RunType = ReturnType.Var;
            localWorkspace = wExpr;
            ConstName = false;
            VarName = string.Empty;
            VarHash = 0;
            ParseFirstToken();

            if (FirstToken.Hash == hashAbbreviated)
            {
                Class = UiClass.Abbreviation;
                // Fetches the token after the colon, which holds the variable name.
                mainInputScan.BufferFront();
                switch (mainInputScan.Buffer.Class)
                {
                    case Token.TClass.String:
                        LastToken = mainInputScan.FlushBuffer();
                        VarName = LastToken.CodeLower;
                        Name = ':' + LastToken.Code;
                        break;

                    case Token.TClass.BarString:
                        Token end;
                        string[] result = CombineBarTokens(out end);
                        // The name is lowercased so VarName and VarHash do not depend on case.
                        VarName = result[0].ToLower();
                        Name = ':' + result[1];
                        LastToken = end;
                        break;

                    default:
                        Error = ParserMessages.ExpectedString;
                        return;
                }
                VarHash = VarName.GetHashCode();

                ConstName = true;
                End = LastToken;
                ErrTagStart = FirstToken;
                ErrTagStop = LastToken;
                if (CreateCode)
                {
                    NameExpr = Expression.Constant(VarName, typeof(string));
                    // A name that matches an enclosing function's argument is read by stack index;
                    // any other name is read by name and hash.
                    int stackIdx = GetStackIndex(VarHash);
                    expression = (stackIdx >= 0)
                               ? Expression.Call(wExpr, Workspace.m_GetLocalVarValByBaseIndex_int, Expression.Constant(stackIdx))
                               : Expression.Call(wExpr, Workspace.m_GetVarValue_str_int, NameExpr, Expression.Constant(VarHash));
                }
                else
                    expression = dummyExpr;
            }
            else 
            {
                // Any first token other than a colon or THING is an unexpected token.
                if (FirstToken.Hash == hashKeyword)
                {
                    Class = UiClass.Keyword;
                    Name = Keywords.THING;
                    // THING takes one argument expression whose value is the variable name, known
                    // only at run time, so ConstName stays false.
                    LogoExpression argExpr = ParseArgExpression(mainInputScan, this, wExpr, false, default(System.Threading.CancellationToken), FnCallMode.Call, "arg");
                    if (argExpr == null)
                    {
                        Error = ParserMessages.ExprFormat;
                        return;
                    }
                    subexprList.Add(argExpr);
                    LastToken = argExpr.LastToken;
                    End = LastToken;
                    // The argument must parse correctly and yield a string; otherwise the node is
                    // only marked incorrect.
                    if (argExpr.IsCorrect && IsStringValue(argExpr))
                    {
                        RepCounting = argExpr.RepCounting;
                        ErrTagStart = argExpr.FirstToken;
                        ErrTagStop = argExpr.LastToken;
                        // The name expression is kept so ConvertToMemberCall can put it into the
                        // argument array.
                        NameExpr = ParseStringValue(argExpr, wExpr, false);
                        if (CreateCode)
                            expression = Expression.Call(wExpr, Workspace.m_GetVarValue_str, NameExpr);
                        else
                            expression = dummyExpr;
                    }
                    else
                    {
                        IsCorrect = false;
                        return;

                    }
                }
                else
                    Error = ParserMessages.UnexpectedToken;
            }
        }

        /// <summary>
        /// Replaces the node's expression with a block that builds the argument array, and returns
        /// a task whose delegate reads that array. Slot 0 holds the workspace and, when the name is
        /// not constant, slot 1 holds the name.
        /// </summary>
        public FunctionTask ConvertToMemberCall()
        {
            Func<Workspace, object[], object> funcDirect = null;
            ParameterExpression fcArgs = Expression.Variable(typeof(object[]), "args");
            Func<Workspace, object[], object> funcIndirect = null;
            if (ConstName)
            {
                if(funcDirect == null)
                {
                    // The constant-name delegate looks up the global variable by VarHash alone,
                    // since the name was fixed when the node was parsed.
                    funcDirect = (Workspace w, object[] args) =>
                    {
                        Variable variable = w.GlobalVariable(VarHash);
                        if (variable != null)
                        {
                            object original = variable.Value;
                            if (original != null)
                            {
                                // Value types are returned as they are, since boxing already gives
                                // the caller its own copy; strings are also returned directly.
                                if (original.GetType().IsValueType) return original;
                                string strOriginal = original as string;
                                if (strOriginal != null) return strOriginal;
                                IVCloneable cl = original as IVCloneable;
                                if (cl != null) 
                                    return cl.GetValueCopy( ((Workspace)args[0]).Parent,null);
                                else
                                    throw new NotImplementedException(string.Format(Variables.VariableMessages.TypeNotClonable, original.ToString()));
                            }
                            else
                                return null;
                        }
                        else
                            throw new LogoRunException(ErrTagStart, ErrTagStop, string.Format(VariableMessages.VariableNotFound, VarName));
                    };
                }
                // Both branches return through funcIndirect.
                funcIndirect = funcDirect;
                // Builds a one-slot array holding the workspace, which the delegate reads as
                // args[0].
                expression = Expression.Block(typeof(object[]), new ParameterExpression[] { fcArgs },
                   Expression.Assign(fcArgs, Expression.New(LogoExpression.c_ObjectArray_int, Expression.Constant(1))),
                   Expression.Call(fcArgs, LogoExpression.m_Array_SetValue_o_int, Expression.Convert(localWorkspace, typeof(object)), Expression.Constant(0)),
                   fcArgs);
            }
            else
            {
                if (funcIndirect == null)
                {
                    // The dynamic-name delegate takes the name from args[1], matching the second
                    // slot filled by the block below.
                    funcIndirect = (Workspace w, object[] args) =>
                    {
                        Variable variable = w.GlobalVariable((string)args[1]);
                        if (variable != null)
                        {
                            // A null value is returned as null; any other value goes through
                            // Variable.GetValueCopy with the parent of the workspace in args[0].
                            return variable.Value != null ? Variable.GetValueCopy( variable.Value,((Workspace)args[0]).Parent,null) : null;
                        }
                        else
                            throw new LogoRunException(ErrTagStart, ErrTagStop, string.Format(VariableMessages.VariableNotFound, (string)args[1]));
                    };
                }
                // Builds a two-slot array: the workspace at index 0 and the run-time name at index
                // 1.
                expression = Expression.Block(typeof(object[]), new ParameterExpression[] { fcArgs },
                   Expression.Assign(fcArgs, Expression.New(LogoExpression.c_ObjectArray_int,  Expression.Constant(2))),
                   Expression.Call(fcArgs, LogoExpression.m_Array_SetValue_o_int, Expression.Convert(localWorkspace, typeof(object)), Expression.Constant(0)),
                   Expression.Call(fcArgs, LogoExpression.m_Array_SetValue_o_int, Expression.Convert(NameExpr, typeof(object)), Expression.Constant(1)),
                   fcArgs);
            }
            return new FunctionTask(funcIndirect, MemberCallMode.None);
        }
    }
}
