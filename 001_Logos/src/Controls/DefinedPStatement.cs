/*
 * Parses the definedp keyword, in either of its two spellings, with one string-valued argument and
 * builds an expression tree that yields a bool saying whether that name is defined. When the
 * argument is a compile-time constant, the name's lowercase hash is computed at parse time. The
 * result is folded to constant true if HasNotGlobalFunction or Parser.IdentifierDefined already
 * reports the name; otherwise the tree asks the workspace's VirtualFunctions by hash. A
 * non-constant argument is looked up by string at run time. ConvertToMemberCall runs after
 * construction: it replaces the expression with the argument array and returns the delegate that
 * performs the lookup.
 */
using System;
using System.Linq.Expressions;
using System.Text;
using Logos.Functions;

namespace Logos
{
    /// <summary>
    /// Implements the logo definedp keyword.  It is mapped as a 
    /// member function call.
    /// </summary>
    public sealed class DefinedPStatement : LogoExpression, IMemberFunctionCall
    {
        /// <summary>
        /// The first token must match one of these two hashes; any other token makes the
        /// constructor report UnexpectedToken.
        /// </summary>
        static readonly int hashDefinedP = Keywords.DEFINEDP.GetHashCode();
        static readonly int hashDefinedP1 = Keywords.DEFINEDP1.GetHashCode();

        /// <summary>
        /// Implements the factory pattern.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get =
            new Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>(GetImplementation);

        /// <summary>
        /// Any exception thrown during construction is swallowed. ParserStopped is recorded only
        /// when the buffer has no earlier error, so a more specific message set before the throw is
        /// kept.
        /// </summary>
        private static DefinedPStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new DefinedPStatement(scan, parent, wExpr);
            }
            catch 
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;

                return null;
            }
        }

        /// <summary>
        /// Determines if the argument to definedp is a compile time constant.
        /// </summary>
        public bool ConstName { get; private set; }

        /// <summary>
        /// If this object is constanct, this is the compile time name.
        /// </summary>
        public string NameValue { get; private set; }

        /// <summary>
        /// If this object is constant, this is the lower case hash of the
        /// function name.
        /// </summary>
        public int NameHash { get; private set; }

        public Expression NameExpr { get; private set; }

        DefinedPStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr) : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Keyword;
            Name = Keywords.DEFINEDP;
            ParseFirstToken();
            if (FirstToken.Hash == hashDefinedP || FirstToken.Hash == hashDefinedP1)
            {
                // The single argument comes from the main input scan; null means no expression
                // could be formed.
                LogoExpression a = ParseArgExpression(mainInputScan, this, wExpr);
                if (a == null) { Error = ParserMessages.ExprFormat; return; }

                subexprList.Add(a);
                // LastToken and End are extended over the argument so that error spans cover the
                // whole statement.
                LastToken = a.LastToken;
                End = LastToken;

                // A non-string argument marks this node incorrect without setting a message of its
                // own.
                if (!a.IsCorrect || !IsStringValue(a))
                { IsCorrect = false; return; }

                RepCounting = a.RepCounting;

                if (a.IsConstant)
                {
                    this.ConstName = true;
                    // Converting with Configuration.NumFormat turns a numeric constant into text
                    // in the configured number format before it is hashed. For example, the
                    // constant word Square gives NameValue "Square" and NameHash
                    // "square".GetHashCode().
                    NameValue = Convert.ToString(a.ConstValue, Configuration.NumFormat);
                    this.NameHash = NameValue.ToLower().GetHashCode();
                    NameExpr = null;
                    // A name already known at parse time makes the whole node a constant true, so
                    // no run-time lookup happens.
                    if (HasNotGlobalFunction(NameValue) || Parser.IdentifierDefined(NameValue))
                    {
                        IsConstant = true;
                        ConstValue = true;
                        expression = Expression.Constant(true, typeof(bool));
                    }
                    else 
                    { 
                        expression = Expression.Call(
                            Expression.Property(wExpr, "VirtualFunctions"),
                            VTable.m_Has_int,
                            Expression.Constant(NameHash, typeof(int))); 
                    }
                }
                else
                {
                    // These are reset so that ConstName alone decides which fields
                    // ConvertToMemberCall reads.
                    ConstName = false;
                    NameValue = string.Empty;
                    this.NameHash = 0;
                    NameExpr = LogoExpression.ParseStringValue(a, wExpr, false);
                    expression = Expression.Call(
                        Expression.Property(wExpr, "VirtualFunctions"), 
                        VTable.m_Has_str, 
                        NameExpr);
                }

                // RunType becomes Bool only after a successful parse, so an early return leaves
                // the base's ReturnType.Null in place.
                RunType = ReturnType.Bool;
            }
            else Error = ParserMessages.UnexpectedToken;
        }

        /// <summary>
        /// Converts the expression to a member function call.
        /// </summary>
        /// <returns></returns>
        public FunctionTask ConvertToMemberCall()
        {
            Func<Workspace, object[], object> imp;
            
            if (ConstName)
            {
                // For a constant name, IdentifierDefined is checked again at conversion time. If
                // it fails, the delegate queries the workspace by the stored hash, and the
                // argument array is null because nothing needs to be passed.
                if (Parser.IdentifierDefined(NameValue))
                    imp = (Workspace w, object[] args) => { return true; };
                else
                    imp = (Workspace w, object[] args) => { return w.VirtualFunctions.Has(NameHash); };

                expression = Expression.Constant(null, typeof(object[]));
            }
            else
            {
                // The name is read from args[0]. A null, empty or non-string value yields false
                // before either lookup runs.
                imp = (Workspace w, object[] args) => 
                {
                    string name = (args[0] as string);
                    return (!string.IsNullOrEmpty(name) && (Parser.IdentifierDefined(name) || w.VirtualFunctions.Has(name)));
                };

                ParameterExpression varArgs = Expression.Variable(typeof(object[]), "args");
                // The block's value is a one-element object array that holds the boxed run-time
                // name at index 0, matching the args[0] read above.
                this.expression = Expression.Block(typeof(object[]), new[] { varArgs }, new Expression[]
                {
                    Expression.Assign(varArgs, Expression.New(c_ObjectArray_int, Expression.Constant(1))),
                    Expression.Call(varArgs, m_Array_SetValue_o_int, 
                        Expression.Convert(this.NameExpr, typeof(object)), Expression.Constant(0)),
                    varArgs
                });
            }

            // OnlyOnRemoteObject restricts where the delegate may run.
            return new FunctionTask(imp, MemberCallMode.OnlyOnRemoteObject);
        }
    }
}
