/*
 * Parses the FORWARD/FD, BACK/BK and MOVE turtle commands into an expression tree that calls a
 * Workspace method with one numeric step. The three public factory delegates share one
 * constructor, which differs only in the Dir value. That value picks the command name, the two
 * accepted token hashes and the name of the Workspace method looked up by reflection. BACK reuses
 * TurtleMoveForward with the step negated, so BACK 30 runs TurtleMoveForward(-30). When
 * Configuration.AllowInfNaN is off, the step is checked at run time, and a NaN or infinite value
 * raises a LogoRunException spanning the argument. ConvertToMemberCall swaps the compiled
 * expression for one that builds a one-slot argument array, and returns a static action that
 * applies it to a workspace.
 */
using System;
using System.Xml.Serialization;
using System.Linq.Expressions;
using System.Threading;
using Logos.Expressions;
using Logos.Variables;

namespace Logos
{
public sealed class MoveStatement : LogoExpression, IMemberActionCall
    {
#region Private statics
		/// <summary>
		/// Hashes of the long and short command names; FirstToken.Hash is matched against either
		/// one.
		/// </summary>
		static readonly int hashForward = TurtleCmdNames.FORWARD.GetHashCode();
		static readonly int hashFd =	  TurtleCmdNames.FD.GetHashCode();
		static readonly int hashBack =	  TurtleCmdNames.BACK.GetHashCode();
		static readonly int hashBk =	  TurtleCmdNames.BK.GetHashCode();
		static readonly int hashMove =	  TurtleCmdNames.MOVE.GetHashCode();

		/// <summary>
		/// Used for both FORWARD and BACK, because for BACK the array slot already holds the
		/// negated step. The cast unboxes the double that ConvertToMemberCall places in slot 0.
		/// </summary>
		static readonly Action<Workspace, object[]> aForward =
			(w, args) =>
			{
				w.TurtleMoveForward((double)args[0]);
				return;
			};

		static readonly Action<Workspace, object[]> aInDir =
			(w, args) =>
			{
				w.OnMoveStraight((double)args[0]);
				return;
			};
#endregion
#region Ctors
        /// <summary>
        /// Each factory wraps the constructor so that any exception becomes a null result.
        /// ParserStopped is written to the buffer only if no earlier error is recorded there.
        /// </summary>
        static MoveStatement GetForwardImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new MoveStatement(scan, parent, wExpr, Dir.Forward);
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
        // FORWARD NUMBER
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetForward = new Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>(GetForwardImplementation);

        static MoveStatement GetBackwardImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new MoveStatement(scan, parent, wExpr, Dir.Backward);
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
        // BACK NUMBER
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetBackward = new Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>(GetBackwardImplementation);

        static MoveStatement GetMoveDirImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new MoveStatement(scan, parent, wExpr, Dir.InMoveDir);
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
        // MOVE NUMBER
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetMoveDir = new Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>(GetMoveDirImplementation);


        private MoveStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, Dir dir)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;

            // Kept so that ConvertToMemberCall can choose the matching action later.
            direction = dir;
            int hash1, hash2;
            string mnemo;
            switch (dir)
            {
                case Dir.Forward:
                    Name = TurtleCmdNames.FORWARD;
                    hash1 = hashForward;
                    hash2 = hashFd;
                    mnemo = "TurtleMoveForward";
                    break;
                case Dir.Backward:
                    Name = TurtleCmdNames.BACK;
                    hash1 = hashBack;
                    hash2 = hashBk;
                    mnemo = "TurtleMoveForward";
                    break;
                // MOVE has a single name, so both hashes hold the same value.
                case Dir.InMoveDir:
                    Name = TurtleCmdNames.MOVE;
                    hash1 = hashMove;
                    hash2 = hashMove;
                    mnemo = "OnMoveStraight";
                    break;
                // Unreachable through the factories, which pass only the three defined values.
                default:
                    throw new ArgumentOutOfRangeException("dir");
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
                // here.
                if (!LogoExpression.IsNumValue(arg))
                {
                    IsCorrect = false;
                    return;
                }

                RepCounting = arg.RepCounting;

                // The expression of arg is an unavailable expression because
                // arg was used only to extract the token and the value of the
                // token. Parse the argument again to get an available expression
                stepExpr = LogoExpression.ParseNumValue(arg, wExpr);
                // Negating at parse time lets BACK share the forward Workspace method and the
                // forward action.
                if (dir == Dir.Backward) { stepExpr = Expression.Negate(stepExpr); }

                // With AllowInfNaN on, the step goes straight to the Workspace method with no
                // validity check.
                if (Configuration.AllowInfNaN)
                {
                    expression = Expression.Call(
                        wExpr,
                        typeof(Workspace).GetMethod(mnemo),
                        new Expression[] { stepExpr });
                }
                else
                {
                    // The step is evaluated once into this temporary, so the check and the call
                    // see the same value. On failure, the formatted message is stored through
                    // m_setError and then read back with m_getError for the exception, whose span
                    // covers the argument's tokens.
                    var valueTemp = Expression.Variable(typeof(double));
                    expression = Expression.Block(
                        new[] { valueTemp },
                        new Expression[] {
                            Expression.Assign(valueTemp, stepExpr),
                            Expression.IfThenElse(
                                Expression.Call(LogoExpression.m_IsValidNumber, valueTemp),
                                Expression.Call(
                                    wExpr,
                                    typeof(Workspace).GetMethod(mnemo),
                                    new Expression[] {valueTemp}),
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
        /// <summary>
        /// Selects which command the constructor parses; InMoveDir stands for MOVE.
        /// </summary>
        public enum Dir
        {
            Forward, Backward, InMoveDir
        };
#endregion
#region Members
        /// <summary>
        /// The parsed step, already negated for BACK; ConvertToMemberCall reuses it to fill the
        /// argument array.
        /// </summary>
        readonly Expression stepExpr;
        readonly Dir direction;
#endregion
#region Methods

        /// <summary>
        /// The new expression only computes the step and boxes it into an object array. The
        /// returned ActionTask carries the static action, so the Workspace call happens when the
        /// task applies that action to its target workspace.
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
                        m_Array_SetValue_o_int,
                        Expression.Convert(stepExpr, typeof(object)),
                        Expression.Constant(0)),
                    argsVar});


            switch (direction)
            {
                case Dir.Forward:
                case Dir.Backward:
                    return new ActionTask(aForward, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
                case Dir.InMoveDir:
                    return new ActionTask(aInDir, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
                default:
                    // Reached only for a Dir value outside the three defined ones.
                    throw new InvalidOperationException();
            }

        }
#endregion
    }
}
