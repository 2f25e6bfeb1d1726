/*
 * Parses RIGHT/RT and LEFT/LT into an expression tree that adds a numeric angle in degrees to the
 * workspace's TurtleHeading2DDeg property, or subtracts it. Two factory delegates share one
 * constructor, with the Dir value picking the command name and the two accepted token hashes. When
 * Configuration.AllowInfNaN is off, the angle is checked at run time, and a NaN or infinite value
 * sets the workspace error and throws a LogoRunException spanning the argument.
 * ConvertToMemberCall replaces the compiled expression with one that builds a one-slot argument
 * array, and returns the static action for the direction.
 */
using System;
using System.Xml.Serialization;
using System.Linq.Expressions;
using System.Threading;
using Logos.Expressions;
using Logos.Variables;

namespace Logos
{
public sealed class TurnStatement: LogoExpression, IMemberActionCall
    {
#region Private statics
		/// <summary>
		/// Hashes of the long and short command names, matched against FirstToken.Hash in the
		/// constructor.
		/// </summary>
		static readonly int hashRight = TurtleCmdNames.RIGHT.GetHashCode();
		static readonly int hashRt = TurtleCmdNames.RT.GetHashCode();
		static readonly int hashLeft = TurtleCmdNames.LEFT.GetHashCode();
		static readonly int hashLt = TurtleCmdNames.LT.GetHashCode();

		/// <summary>
		/// Both actions unbox the degrees from slot 0 and adjust the heading in place: from 90,
		/// LEFT 30 gives 60 and RIGHT 30 gives 120.
		/// </summary>
		static readonly Action<Workspace, object[]> aLeft =
            (w, args) =>
            {
                w.TurtleHeading2DDeg -= (double)args[0];
                return;
            };

        static readonly Action<Workspace, object[]> aRight =
            (w, args) =>
            {
                w.TurtleHeading2DDeg += (double)args[0];
                return;
            };
#endregion
#region Ctors

        /// <summary>
        /// Any exception during construction yields null, with ParserStopped written to the buffer
        /// only when it holds no error yet.
        /// </summary>
        static TurnStatement GetRightImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new TurnStatement(scan, parent, wExpr, Dir.Right);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                {
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }
                return null;
            }
        }
        // RIGHT or RT NUMBER
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetRight = new Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>(GetRightImplementation);

        static TurnStatement GetLeftImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new TurnStatement(scan, parent, wExpr, Dir.Left);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                {
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }
                return null;
            }
        }

        // LEFT or LT NUMBER
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetLeft = new Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>(GetLeftImplementation);

        private TurnStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, Dir dir)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;

            direction = dir;
            int hash1, hash2;
            // Dir has two values, so anything other than Right is handled as LEFT.
            if (dir == Dir.Right)
            {
                Name = TurtleCmdNames.RIGHT;
                hash1 = hashRight;
                hash2 = hashRt;
            }
            else
            {
                Name = TurtleCmdNames.LEFT;
                hash1 = hashLeft;
                hash2 = hashLt;
            }
            ParseFirstToken();
            // Either the long or the short name is accepted; any other first token is marked
            // unexpected and no argument is parsed.
            if (FirstToken.Hash == hash2 || FirstToken.Hash == hash1)
            {
                var arg = ParseArgExpression(
                    mainInputScan, this,
                    wExpr, false, new CancellationToken(), FnCallMode.Call, "arg");

                if (arg == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                subexprList.Add(arg);
                LastToken = arg.LastToken;
                End = LastToken;

                if (!arg.IsCorrect)
                {
                    IsCorrect = false;
                    return;
                }

                // A non-numeric argument marks the statement incorrect without setting a message
                // of its own.
                if (!LogoExpression.IsNumValue(arg))
                {
                    IsCorrect = false;
                    return;
                }

                RepCounting = arg.RepCounting;

                // The expression of arg is an unavailable expression because
                // arg was used only to extract the token and the value of the
                // token. Parse the argument again to get an available expression
                degExpr = LogoExpression.ParseNumValue(arg, wExpr);

                // AddAssign and SubtractAssign read the property, combine it with the angle and
                // write it back; with AllowInfNaN on, the angle is not checked.
                if (Configuration.AllowInfNaN)
                {
                    if (dir == Dir.Right)
                    {
                        expression = Expression.AddAssign(Expression.Property(wExpr, "TurtleHeading2DDeg"), degExpr);;
                    }
                    else
                    {
                        expression = Expression.SubtractAssign(Expression.Property(wExpr, "TurtleHeading2DDeg"), degExpr);;
                    }
                }
                else
                {
                    // The angle is evaluated once into a temporary that both the validity check
                    // and the heading update use. An invalid value stores the formatted message on
                    // the workspace and throws it with the argument's token span.
                    var valueTemp = Expression.Variable(typeof(double));
                    expression = Expression.Block(
                        new[] { valueTemp },
                        new Expression[] {
                            Expression.Assign(valueTemp, degExpr),
                            Expression.IfThenElse(
                                Expression.Call(LogoExpression.m_IsValidNumber, valueTemp),
                                dir==Dir.Right?
                                    (Expression)Expression.AddAssign(Expression.Property(wExpr, "TurtleHeading2DDeg"), valueTemp):
                                    (Expression)Expression.SubtractAssign(Expression.Property(wExpr, "TurtleHeading2DDeg"), valueTemp),
                                Expression.Block(
                                    Expression.Call(
                                        wExpr, Workspace.m_setError,
                                        Expression.Call(
                                            LogoExpression.m_String_Format_str_o,
                                            Expression.Constant(VariableMessages.InfNanNotAllowed,
                                                typeof(string)),
                                            Expression.Convert(valueTemp, typeof(object)))),
                                    Expression.Throw(
                                        Expression.New(
                                            LogoRunException.c_Token_Token_str,
                                            Expression.Constant(arg.FirstToken, typeof(Token)),
                                            Expression.Constant(arg.LastToken, typeof(Token)),
                                            Expression.Call(wExpr, Workspace.m_getError))))
                            )});
                }
                RunType = ReturnType.Null;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }

#endregion
#region enums
        public enum Dir
        {
            Left, Right
        };
#endregion
#region Members
        /// <summary>
        /// The parsed angle, kept for ConvertToMemberCall; it is never negated, because direction
        /// alone picks add or subtract.
        /// </summary>
        readonly Expression degExpr;
        readonly Dir direction;
#endregion
#region Methods

        /// <summary>
        /// The rewritten expression only boxes the angle into a one-slot array. Which way to turn
        /// is decided by the action returned here, not by the array's contents.
        /// </summary>
        public ActionTask ConvertToMemberCall()
        {
            var argsVar = Expression.Variable(typeof(object[]), "args");
            expression = Expression.Block(
                typeof(object[]),
                new[] { argsVar },
                new Expression[] {
                    Expression.Assign(argsVar, Expression.New(c_ObjectArray_int, Expression.Constant(1))),
                    Expression.Call(
                        argsVar,
                        m_Array_SetValue_o_int, Expression.Convert(degExpr, typeof(object)), Expression.Constant(0)),
                    argsVar});

            if (direction == Dir.Right)
            {
                return new ActionTask(aRight, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
            }
            else
            {
                return new ActionTask(aLeft, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
            }

        }
#endregion
    }
}
