/*
 * Parses the set-heading command, spelled in full or in short form, which takes one numeric
 * argument and assigns it to the workspace's TurtleHeading2DDeg. The constructor checks the
 * command token, parses and validates the argument, then builds either a plain assignment or a
 * guarded one, depending on Configuration.AllowInfNaN. ConvertToMemberCall packs the argument
 * value into a one-element array, and the static action a assigns it on a remote workspace.
 */
using System;
using System.Linq.Expressions;

using Logos.Expressions;
using Logos.Variables;

namespace Logos
{
    public sealed class SetHeadingStatement : LogoExpression, IMemberActionCall
    {
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;
        /// <summary>
        /// Either spelling is accepted, but Name is always set to the full form, so both report the
        /// same name.
        /// </summary>
        static readonly int hashSetHeading = TurtleCmdNames.SETHEADING.GetHashCode(), hashSetH = TurtleCmdNames.SETH.GetHashCode();
        readonly Expression hExpr;
        /// <summary>
        /// The unbox cast needs args[0] to hold a boxed double, which is what ConvertToMemberCall
        /// stores after converting hExpr to object.
        /// </summary>
        static readonly Action<Workspace, object[]> a = (w, args) => w.TurtleHeading2DDeg = (double)args[0];

        static SetHeadingStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new SetHeadingStatement(scan, parent, wExpr);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
            }
            return null;
        }

        private SetHeadingStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.SETHEADING;
            ParseFirstToken();
            if (FirstToken.Hash == hashSetHeading || FirstToken.Hash == hashSetH)
            {
                LogoExpression x = ParseArgExpression(mainInputScan, this, wExpr, false);
                if (x == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                subexprList.Add(x);
                // LastToken and End are updated before validity is checked, so an invalid argument
                // still covers its tokens.
                LastToken = End = x.LastToken;
                if (!x.IsCorrect || !IsNumValue(x))
                {
                    IsCorrect = false;
                    return;
                }
                RepCounting = x.RepCounting;
                hExpr = ParseNumValue(x, wExpr);
                // With infinities and NaN allowed, the heading is assigned directly with no check.
                if (Configuration.AllowInfNaN)
                    expression = Expression.Assign(Expression.Property(wExpr, "TurtleHeading2DDeg"), hExpr);
                else
                {
                    // The value is stored in a local so hExpr is evaluated only once, though it is
                    // used by both the check and the assignment.
                    ParameterExpression value = Expression.Variable(typeof(double));
                    // If m_IsValidNumber rejects the value (for example, 1/0 giving infinity), the
                    // block formats InfNanNotAllowed with it, stores that text through m_setError,
                    // and throws LogoRunException over the argument's tokens, using the message
                    // read back through m_getError; the heading is left unchanged.
                    expression = Expression.Block(new ParameterExpression[] { value },
                        Expression.Assign(value, hExpr),
                        Expression.IfThenElse(Expression.Call(m_IsValidNumber, value),
                        Expression.Assign(Expression.Property(wExpr, "TurtleHeading2DDeg"), value),
                        Expression.Block(
                            Expression.Call(wExpr, Workspace.m_setError, Expression.Call(m_String_Format_str_o, Expression.Constant(VariableMessages.InfNanNotAllowed, typeof(string)),
                                Expression.Convert(value, typeof(object)))),
                                Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(x.FirstToken, typeof(Token)), Expression.Constant(x.LastToken, typeof(Token)),
                                    Expression.Call(wExpr, Workspace.m_getError))))));
                }
                RunType = ReturnType.Null;
                return;
            }
            Error = ParserMessages.UnexpectedToken;
        }

        public ActionTask ConvertToMemberCall()
        {
            ParameterExpression args = Expression.Variable(typeof(object[]), "args");
            // The argument is evaluated once, boxed to object and placed in slot 0, matching the
            // cast in a.
            expression = Expression.Block(typeof(object[]), new ParameterExpression[] { args },
                Expression.Assign(args, Expression.New(c_ObjectArray_int, Expression.Constant(1, typeof(int)))),
                Expression.Call(args, m_Array_SetValue_o_int, Expression.Convert(hExpr, typeof(object)), Expression.Constant(0, typeof(int))),
                args);
            return new ActionTask(a, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
        }
    }
}
