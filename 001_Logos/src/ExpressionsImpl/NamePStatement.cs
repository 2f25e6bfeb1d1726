/*
 * Parses NAMEP or NAMEP1 and builds a Boolean expression that asks the Workspace whether a
 * variable exists. A constant name is lower-cased and hashed at parse time and checked with the
 * int overload of HasVariable. A computed name is passed to the string overload.
 * ConvertToMemberCall turns the node into a FunctionTask for remote use and replaces expression
 * with code that builds the argument array, so it relies on the state left by a successful
 * construction.
 */
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Text;

namespace Logos {
    public sealed class NamePStatement : LogoExpression, IMemberFunctionCall, IMemberCall {
        private static readonly int hashNameP = Keywords.NAMEP.GetHashCode();
        private static readonly int hashNameP1 = Keywords.NAMEP1.GetHashCode();

        private static Func<Workspace, object[], object> hl;

        private static NamePStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed) {
            try { return new NamePStatement(scan, parent, wExpr); }
            catch {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;
        
        /// <summary>
        /// These three record which form was built; ConvertToMemberCall reads them to choose its
        /// delegate and argument array.
        /// </summary>
        public bool ConstName { get; private set; }
        public int NameHash { get; private set; }
        public Expression NameExpr { get; private set; }

        private NamePStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr) : base(scan, parent, ReturnType.Null) {
            Class = UiClass.Keyword;
            Name = Keywords.NAMEP;
            ParseFirstToken();
            if (FirstToken.Hash == hashNameP || FirstToken.Hash == hashNameP1) {
                var arg = ParseArgExpression(mainInputScan, this, wExpr);
                if (arg == null) {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                subexprList.Add(arg);
                LastToken = arg.LastToken;
                // End is set before the validity check, so it covers the argument even when
                // IsCorrect is then cleared.
                End = LastToken;
                if (!arg.IsCorrect || !IsStringValue(arg)) {
                    IsCorrect = false;
                    return;
                }
                RepCounting = arg.RepCounting;
                if (arg.IsConstant) {
                    ConstName = true;
                    // Lower-casing before hashing makes names that differ only in case share one
                    // hash; a non-string ConstValue makes ToLower throw, which GetImplementation
                    // turns into a null result.
                    NameHash = (arg.ConstValue as string).ToLower().GetHashCode();
                    NameExpr = null;
                    expression = Expression.Call(wExpr, Workspace.m_HasVariable_int, Expression.Constant(NameHash));
                }
                else {
                    ConstName = false;
                    NameHash = 0;
                    NameExpr = ParseStringValue(arg, wExpr);
                    expression = Expression.Call(wExpr, Workspace.m_HasVariable_str, NameExpr);
                }
                // RunType becomes Bool only on the success path.
                RunType = ReturnType.Bool;
            }
            else Error = ParserMessages.UnexpectedToken;
        }

        public FunctionTask ConvertToMemberCall() {
            Func<Workspace, object[], object> tmpHasVariable = null;
            if (ConstName) {
                // Constant form: the delegate ignores args and closes over NameHash, and
                // expression becomes a null object[] constant.
                tmpHasVariable = new Func<Workspace, object[], object>((w, args) => w.HasVariable(NameHash));
                expression = Expression.Constant(null, typeof(object[]));
            }
            else {
                // Computed form: expression builds a one-element array holding the name at index
                // 0, which the delegate casts back to string.
                var varArg = Expression.Variable(typeof(object[]), "args");
                tmpHasVariable = new Func<Workspace, object[], object>((w, args) => w.HasVariable((string)args[0]));
                expression = Expression.Block(
                    typeof(object[]),
                    new[] { varArg },
                    Expression.Assign(varArg, Expression.New(c_ObjectArray_int, Expression.Constant(1))),
                    Expression.Call(varArg, m_Array_SetValue_o_int, Expression.Convert(NameExpr, typeof(object)), Expression.Constant(0)),
                    varArg);
            }
            return new FunctionTask(tmpHasVariable, MemberCallMode.OnlyOnRemoteObject);
        }

    }
}
