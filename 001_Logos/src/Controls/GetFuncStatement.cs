/*
 * Parses either the "$name" abbreviation or the func keyword with a string argument, and builds an
 * expression that fetches a Function from the workspace's VirtualFunctions. The $ form takes the
 * name directly from the next string or bar-string token, lowercases it and looks it up by hash.
 * The keyword form evaluates its argument to a string and looks it up by name at run time. Both
 * forms are wrapped in a block that sets the workspace error and throws LogoRunException when the
 * lookup returns null. ConvertToMemberCall later replaces the expression with an argument array
 * and returns a delegate that does the same lookup and returns a value copy of the function.
 */
using System;
using System.Linq.Expressions;
using System.Text;
using Logos.Functions;

namespace Logos
{
    /// <summary>
    /// Implemnts the func keyword. As a return value (expression in parentheses), it
    /// returns a function that can be used as an argument to call/invoke/apply methods.
    /// The method is run on the root workspace.
    /// </summary>
    public sealed class GetFuncStatement : LogoExpression, IMemberFunctionCall
    {
        /// <summary>
        /// The workspace parameter is kept so that ConvertToMemberCall can place it in args[0].
        /// </summary>
        private ParameterExpression localWorkspace;

        /// <summary>
        /// Implements the factory pattern.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get =
            new Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>(GetImplementation);

        /// <summary>
        /// A first token hashing like "$" selects the abbreviated form; a token hashing like the
        /// func keyword selects the keyword form.
        /// </summary>
        static readonly int hashFuncSymbol = "$".GetHashCode();
        static readonly int hashFunc = Keywords.FUNC.GetHashCode();

        /// <summary>
        /// Exceptions are swallowed here. ParserStopped is set only when the buffer has no earlier
        /// error, and null is returned.
        /// </summary>
        private static GetFuncStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new GetFuncStatement(scan, parent, wExpr);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;

                return null;
            }
        }

        /// <summary>
        /// Determines if the argument to func is a compile time constant.
        /// </summary>
        public bool ConstName { get; private set; }

        /// <summary>
        /// If this object is constanct, this is the compile time function name.
        /// </summary>
        public Expression NameExpr { get; private set; }

        /// <summary>
        /// If this object is constant, this is the lower case hash of the
        /// function name.
        /// </summary>
        public string FuncName { get; private set; }

        /// <summary>
        /// The hash of the lowercased FuncName. It is set only in the $ form and stays 0 for the
        /// keyword form.
        /// </summary>
        public int FuncHash { get; private set; }

        /// <summary>
        /// These tokens bound the source span reported in "undefined function" errors. The $ form
        /// uses the $ token through the name; the keyword form uses the argument's own tokens.
        /// </summary>
        public Token ErrTagStart { get; private set; }
        public Token ErrTagStop { get; private set; }

        GetFuncStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr) : base(scan, parent, ReturnType.Null)
        {
            // RunType is fixed to Function before parsing, unlike the usual pattern of setting it
            // after success.
            this.RunType = ReturnType.Function;
            localWorkspace = wExpr;

            //default values. The reason these are here is the call to ParseFirstToken. If it fails
            // the constant tests later will need them.
            ConstName = false;
            FuncName = string.Empty;
            FuncHash = 0;
            ParseFirstToken();

            if (FirstToken.Hash == hashFuncSymbol)
            {
                Class = UiClass.Abbreviation;
                // Bringing the next token to the buffer front lets its class be inspected before
                // deciding how to consume it.
                mainInputScan.BufferFront();
                switch (mainInputScan.Buffer.Class)
                {
                    case Token.TClass.String:
                        {
                            // A plain string token is consumed. For example, $Square gives
                            // FuncName "square" and Name "$Square".
                            LastToken = mainInputScan.FlushBuffer();
                            FuncName = LastToken.CodeLower;
                            Name = '$' + LastToken.Code;
                        }
                        break;

                    case Token.TClass.BarString:
                        {
                            Token t;
                            // A bar-delimited name spans several tokens. Element 0 is the lookup
                            // name, lowercased here; element 1 is the display text; t is the last
                            // token consumed.
                            string[] fName = CombineBarTokens(out t);
                            FuncName = fName[0].ToLower();
                            this.Name = '$' + fName[1];
                            this.LastToken = t;
                        }
                        break;

                    default:
                        // Any other token ends parsing before an expression is built.
                        Error = ParserMessages.ExpectedString;
                        return;
                }

                // The lookup goes through Get(int) with the hash of the lowercased name, for
                // example "square".GetHashCode().
                FuncHash = FuncName.GetHashCode();
                ConstName = true;
                End = LastToken;
                // The constant lowercase name is used only to format the undefined-function
                // message.
                NameExpr = Expression.Constant(FuncName, typeof(string));
                expression = Expression.Call(
                    Expression.Property(wExpr, "VirtualFunctions"),
                    VTable.m_Get_int,
                    Expression.Constant(FuncHash, typeof(int)));
                //end of CTOR function names

                ErrTagStart = this.FirstToken;
                ErrTagStop = this.LastToken;
            }
            else if (FirstToken.Hash == hashFunc)
            {
                Class = UiClass.Keyword;
                Name = Keywords.FUNC;

                LogoExpression a1 = ParseArgExpression(mainInputScan, this, wExpr);
                if (a1 == null) { Error = ParserMessages.ExprFormat; return; }

                subexprList.Add(a1);
                LastToken = a1.LastToken;
                End = LastToken;

                if (!a1.IsCorrect || !IsStringValue(a1))
                { IsCorrect = false; return; }

                RepCounting = a1.RepCounting;
                // The run-time name is not lowercased here, so case handling is left to
                // Get(string).
                NameExpr = LogoExpression.ParseStringValue(a1, wExpr, false);
                expression = Expression.Call(
                    Expression.Property(wExpr, "VirtualFunctions"),
                    VTable.m_Get_str,
                    NameExpr);
                //end of CTOR func function names

                ErrTagStart = a1.FirstToken;
                ErrTagStop = a1.LastToken;
            }
            else
            {
                // Returning here skips the null-check wrapper, because there is no lookup to wrap.
                Error = ParserMessages.UnexpectedToken;
                return;
            }

            //locate the function and check if it returned a value of null.
            var varF = Expression.Variable(typeof(Function), "f");

            // The error tokens and NameExpr are captured as constants in this tree, so ErrTagStart
            // and ErrTagStop must already be set in both branches. On a null result, setError
            // stores the formatted message and the thrown exception reads it back through
            // getError; otherwise the block yields f.
            this.expression = Expression.Block(typeof(Function), new[] { varF }, new Expression[]
            { 
                Expression.Assign(varF, expression), 

                Expression.IfThen(
                    Expression.Equal(varF, Expression.Constant(null)),
                    Expression.Block( 
                        Expression.Call(wExpr, Workspace.m_setError, Expression.Call(LogoExpression.m_String_Format_str_o, 
                            Expression.Constant(FunctionMessages.Undefined1, typeof(string)), 
                            Expression.Convert(NameExpr, typeof(object)))),
                        Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, 
                            Expression.Constant(ErrTagStart, typeof(Token)), 
                            Expression.Constant(ErrTagStop, typeof(Token)), Expression.Call(wExpr, Workspace.m_getError))
                        ))
                ),

                //and return varF from this expresion block.
                varF
            });
        }

        /// <summary>
        /// Converts the function statement to a member function call.
        /// </summary>
        /// <returns></returns>
        public FunctionTask ConvertToMemberCall()
        {
            Func<Workspace, object[], object> imp;
            // The args array is rebuilt at conversion time. Index 0 is always the local workspace;
            // the keyword form adds the name at index 1.
            ParameterExpression varArgs = Expression.Variable(typeof(object[]), "args");

            if (ConstName)
            {
                // The delegate looks up by the stored hash and returns a value copy bound to the
                // Parent of the workspace passed in args[0]. A missing function throws with the
                // same error span as the inline form.
                imp = (Workspace w, object[] args) =>
                    {
                        Function f = w.VirtualFunctions.Get(FuncHash);
                        if (f != null) return Variable.GetValueCopy(f, ((Workspace)args[0]).Parent, null);

                        throw new LogoRunException(ErrTagStart, ErrTagStop, string.Format(FunctionMessages.Undefined1, FuncName));
                    };

                this.expression = Expression.Block(typeof(object[]), new[] { varArgs }, new Expression[]
                {
                    Expression.Assign(varArgs, Expression.New(c_ObjectArray_int, Expression.Constant(1))),
                    Expression.Call(varArgs, m_Array_SetValue_o_int, 
                        Expression.Convert(this.localWorkspace, typeof(object)), Expression.Constant(0)),
                    varArgs
                });
            }
            else
            {
                imp = (Workspace w, object[] args) =>
                    {
                        // The name is read from args[1], filled from NameExpr below; the error
                        // message reuses that same string.
                        Function f = w.VirtualFunctions.Get((string)args[1]);
                        if (f != null) return Variable.GetValueCopy(f, ((Workspace)args[0]).Parent, null);

                        throw new LogoRunException(ErrTagStart, ErrTagStop, string.Format(FunctionMessages.Undefined1, (string)args[1]));
                    };

                // A two-element array: the workspace at index 0 and the boxed name at index 1,
                // matching the delegate's reads.
                this.expression = Expression.Block(typeof(object[]), new[] { varArgs }, new Expression[]
                {
                    Expression.Assign(varArgs, Expression.New(c_ObjectArray_int, Expression.Constant(2))),
                    Expression.Call(varArgs, m_Array_SetValue_o_int, 
                        Expression.Convert(this.localWorkspace, typeof(object)), Expression.Constant(0)),
                    Expression.Call(varArgs, m_Array_SetValue_o_int, 
                        Expression.Convert(this.NameExpr, typeof(object)), Expression.Constant(1)),
                    varArgs
                });
            }

            // MemberCallMode.None is used here, whereas definedp and destroy pass remote-call
            // flags.
            return new FunctionTask(imp, MemberCallMode.None);
        }
    }
}
