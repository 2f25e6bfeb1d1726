/*
 * Turns six turtle commands from parsed Logo tokens into .NET expression trees: set the move
 * direction, measure a distance, align the heading to the move direction, set the heading
 * direction, and read or set the turtle radius. Each command class has a static Get delegate that
 * wraps a private constructor. The constructor checks the first token's hash, parses any arguments
 * from mainInputScan and stores the resulting tree in the inherited expression field. Static
 * Result helpers do the runtime checks and raise LogoRunException with the argument's token span.
 * ConvertToMemberCall, when called after construction, replaces that tree with one that packs the
 * argument values into an object[]. It returns an ActionTask or FunctionTask whose delegate
 * unpacks them by index.
 */
using System;
using System.Linq.Expressions;


using Logos.Expressions;


namespace Logos
{
    /// <summary>
    /// Expression converting a logo SETMOVEDIR expression into .NET expression
    /// </summary>
    public sealed class SetMoveDirStatement : LogoExpression, IMemberActionCall
    {

        #region Static Members

        /// <summary>
        /// Precomputed hash of the command name; the constructor accepts the first token only when
        /// its Hash equals this value.
        /// </summary>
        private static readonly int hashSetMoveDir = TurtleCmdNames.SETMOVEDIR.GetHashCode();

        /// <summary>
        /// Resolved once by name; GetMethod needs exactly one private static method named Result,
        /// so adding an overload or renaming it breaks this lookup when the type is first used.
        /// </summary>
        private static readonly System.Reflection.MethodInfo m_Result =
                                 typeof(SetMoveDirStatement).GetMethod("Result",
                                 System.Reflection.BindingFlags.NonPublic |
                                 System.Reflection.BindingFlags.Static);

        /// <summary>
        /// Function returning implementation of command expression corresponding to logo program.
        /// </summary>
        /// <param name="scan">Queued tokens produced by scanner.</param>
        /// <param name="parent">Parent of the expression.</param>
        /// <param name="wExpr">The expression denoting the turtle workspace.</param>
        /// <param name="enclosed">denotes whether expression is inside other (outer) expression.</param>
        /// <returns>null if expression is wrong or enclosed, otherwise returns expression object corresponding to logo program.</returns>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        /// <summary>
        /// The enclosed flag is accepted to fit the shared Get signature but is not passed on here.
        /// </summary>
        private static SetMoveDirStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            // Any exception thrown while parsing becomes a null return instead of spreading up
            // through the parser.
            try
            {
                return new SetMoveDirStatement(scan, parent, wExpr);
            }
            catch
            {
                // The buffer's error is set only while it is still correct, so an earlier, more
                // specific message is not overwritten by the generic one.
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        #endregion // Static Members

        /// <summary>
        /// Expression producing the direction collection; kept so ConvertToMemberCall can put it
        /// into the argument array.
        /// </summary>
        private readonly Expression vecExpr;
        /// <summary>
        /// First and last tokens of the argument, baked into the tree as constants so runtime
        /// errors point at the argument's source text.
        /// </summary>
        private readonly Token errStartToken;
        private readonly Token errStopToken;

        /// <summary>
        /// On any check failure the constructor returns early with expression unset and the error
        /// recorded on this object or on the argument.
        /// </summary>
        private SetMoveDirStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr) :
            base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.SETMOVEDIR;

            // The token read here must be the command name itself; anything else is reported as
            // UnexpectedToken.
            ParseFirstToken();
            if (FirstToken.Hash != hashSetMoveDir)
            {
                Error = ParserMessages.UnexpectedToken;
                return;
            }

            // Exactly one argument expression is read from the remaining input tokens.
            LogoExpression arg = ParseArgExpression(mainInputScan, this, wExpr);
            if (arg == null)
            {
                Error = ParserMessages.ExprFormat;
                return;
            }
            subexprList.Add(arg);
            // The span is extended to the argument before it is validated, so even a failed
            // statement covers the text it consumed.
            LastToken = arg.LastToken;
            End = LastToken;

            // Only the correctness flag is cleared here; no message of this statement's own is set
            // for a wrong or non-collection argument.
            if (!arg.IsCorrect || !IsCollectionValue(arg))
            {
                IsCorrect = false;
                return;
            }
            // Copied from the argument so the statement reports the same RepCounting as its one
            // input.
            RepCounting = arg.RepCounting;
            errStartToken = arg.FirstToken;
            errStopToken = arg.LastToken;            
            // The tokens are captured before the collection expression is built, so every path
            // that reaches Result has a span for its errors.
            vecExpr = ParseCollectionValue(arg, wExpr);
            // Direct form of the command: at run time Result receives the workspace, the evaluated
            // collection and the argument's token span.
            expression = Expression.Call(m_Result, wExpr, vecExpr, 
                                Expression.Constant(errStartToken, typeof(Token)), 
                                Expression.Constant(errStopToken, typeof(Token)));
        }


        /// <summary>
        /// Turns the collection into a vector and aims the move direction along it; a two-element
        /// vector is treated as planar with z = 0.
        /// </summary>
        private static void Result(Workspace w, ILogoRCollection vec, Token errStart, Token errStop)
        {
            double[] vector;
            try
            {
                // Conversion errors are rethrown as LogoRunException with the argument span, so
                // the user sees the failing text and not a bare .NET exception.
                vector = vec.ToVector();
            }
            catch (Exception ex)
            {
                throw new LogoRunException(errStart, errStop, ex.Message);
            }

            // Example: [3 4] calls AlignMoveDirTo(3, 4, 0); [3 4 5] passes all three; [1] or [1 2
            // 3 4] throws a length error naming the 2-3 range.
            switch (vector.Length)
            {
                case 2:
                    w.AlignMoveDirTo(vector[0], vector[1], 0);
                    break;
                case 3:
                    w.AlignMoveDirTo(vector[0], vector[1], vector[2]);
                    break;
                default:
                    throw new LogoRunException(errStart, errStop, 
                        string.Format(ParserMessages.CollectionLengthError, "2-3"));
            }
        }


        #region IMemberActionCall Interface

        /// <summary>
        /// Must run after a successful constructor, because it reads vecExpr; it overwrites
        /// expression, so the direct Call form built earlier is no longer used.
        /// </summary>
        public ActionTask ConvertToMemberCall()
        {
            // The new tree builds a one-element object[] whose slot 0 holds the boxed collection;
            // the delegate below reads back the same index.
            ParameterExpression e_args = Expression.Variable(typeof(object[]), "args");
            expression = Expression.Block(typeof(object[]), new ParameterExpression[] { e_args }, 
                            Expression.Assign(e_args,
                                Expression.New(c_ObjectArray_int,
                                    Expression.Constant(1, typeof(int)))),
                            Expression.Call(e_args, m_Array_SetValue_o_int,
                                Expression.Convert(vecExpr, typeof(object)),
                                Expression.Constant(0, typeof(int))),
                            e_args
                            );

            // The delegate captures this instance's error tokens, so runtime errors keep pointing
            // at this statement's argument.
            Action<Workspace, object[]> mc = delegate(Workspace w, object[] args)
            {
                Result(w, (ILogoRCollection)args[0], errStartToken, errStopToken);
            };
            // Same flag set as SETHEADDIR and SETRADIUS; the distance and radius readers pass
            // OnlyOnRemoteObject alone.
            return new ActionTask(mc, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
        }

        #endregion // Member Call Interface

    }

    /// <summary>
    /// Expression converting a logo DISTANCE expression into .NET expression
    /// </summary>
    public sealed class DistanceStatement : LogoExpression, IMemberFunctionCall
    {

        #region Static Members

        /// <summary>
        /// Hash of the DISTANCE name compared against the first token's Hash.
        /// </summary>
        private static readonly int hashDistance = TurtleCmdNames.DISTANCE.GetHashCode();

        /// <summary>
        /// Looked up by name like the other Result lookups, so this class must keep a single
        /// private static Result.
        /// </summary>
        private static readonly System.Reflection.MethodInfo m_Result =
                                 typeof(DistanceStatement).GetMethod("Result",
                                 System.Reflection.BindingFlags.NonPublic |
                                 System.Reflection.BindingFlags.Static);

        /// <summary>
        /// Function returning implementation of command expression corresponding to logo program.
        /// </summary>
        /// <param name="scan">Queued tokens produced by scanner.</param>
        /// <param name="parent">Parent of the expression.</param>
        /// <param name="wExpr">The expression denoting the turtle workspace.</param>
        /// <param name="enclosed">denotes whether expression is inside other (outer) expression.</param>
        /// <returns>null if expression is wrong or enclosed, otherwise returns expression object corresponding to logo program.</returns>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        /// <summary>
        /// Unlike the other commands, enclosed is passed to the constructor, where it decides
        /// whether a second argument may be read.
        /// </summary>
        private static DistanceStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new DistanceStatement(scan, parent, wExpr, enclosed);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }
        #endregion // Static Members

        /// <summary>
        /// Boxed first argument; the second is a null constant when no second argument was parsed.
        /// </summary>
        private readonly Expression p1Expr;
        private readonly Expression p2Expr;
        /// <summary>
        /// Separate token spans per argument let runtime errors mark whichever argument was wrong;
        /// the second pair stays null when only one argument is given.
        /// </summary>
        private readonly Token p1ErrStartToken;
        private readonly Token p1ErrStopToken;
        private readonly Token p2ErrStartToken;
        private readonly Token p2ErrStopToken;

        /// <summary>
        /// Returns a double, so RunType is switched from the base's Null to Double once both
        /// arguments have been checked.
        /// </summary>
        private DistanceStatement(TokenQueue scan, Parser parent,ParameterExpression wExpr, bool enclosed) :
            base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.DISTANCE;

            ParseFirstToken();
            if (FirstToken.Hash != hashDistance)
            {
                Error = ParserMessages.UnexpectedToken;
                return;
            }


            // validate 1st argument expression
            LogoExpression arg = ParseArgExpression(mainInputScan, this, wExpr);
            if (arg == null)
            {
                Error = ParserMessages.ExprFormat;
                return;
            }
            subexprList.Add(arg);
            // The span is widened to the first argument before its checks, as in the other
            // commands.
            LastToken = arg.LastToken;
            End = LastToken;

            if (!arg.IsCorrect)
            {
                IsCorrect = false;
                return;
            }
            // An argument that yields no value is reported on the argument itself, not on the
            // statement.
            if (arg.RunType == ReturnType.None)
            {
                arg.Error = ParserMessages.ExpectedValue;
                return;
            }
            if (arg.RunType == ReturnType.Newline)
            {
                // newline means stop, not value
                arg.Error = ParserMessages.UnexpectedEnd;
                return;
            }
            RepCounting = arg.RepCounting;
            p1ErrStartToken = arg.FirstToken;
            p1ErrStopToken = arg.LastToken;
            // Boxed to object because the argument may be a turtle control or a collection; Result
            // sorts this out at run time.
            p1Expr = Expression.Convert(arg.Expr, typeof(object));

            // A second argument is read only inside an enclosing expression and while tokens
            // remain; otherwise the distance is measured against a default taken from the
            // workspace.
            if (enclosed && mainInputScan.Count > 0)
            {
                // validate 2nd argument expression
                arg = ParseArgExpression(mainInputScan, this, wExpr);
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
                if (arg.RunType == ReturnType.None)
                {
                    arg.Error = ParserMessages.ExpectedValue;
                    return;
                }
                if (arg.RunType == ReturnType.Newline)
                {
                    // newline means stop, not value
                    arg.Error = ParserMessages.UnexpectedEnd;
                    return;
                }
                // Ored so that the statement is marked if either argument has RepCounting set.
                RepCounting |= arg.RepCounting;
                p2ErrStartToken = arg.FirstToken;
                p2ErrStopToken = arg.LastToken;

                // Temporary holding the boxed value so it can be checked for null and then
                // returned as the block's result.
                ParameterExpression e_p2 = Expression.Variable(typeof(object));
                // Both branches assign and null-check the value; a block-capable argument also
                // gets the ThrowIfOutputReq step before the value is returned.
                if (!arg.CanOutputBlock)
                {
                    p2Expr = Expression.Block(typeof(object), new ParameterExpression[] { e_p2 },
                        // p2 = (object)expr; if (p2 == null) throw (LogoRunException),
                        // p2 contains expression, p2 cannot contain Promise here
                        Expression.Assign(e_p2, Expression.Convert(arg.Expr, typeof(object))),
                        ThrowIfNull(e_p2, wExpr, arg),
                        e_p2);
                }
                else
                {
                    // expression can contain BLOCK keyword; expr starts with necessary block){...}
                    p2Expr = Expression.Block(typeof(object), new ParameterExpression[] { e_p2 },
                        // p2 = (object)expr; if (p2 == null) then throw (LogoRunException) or block environment;
                        // p2 contains expression, p2 cannot contain Promise here
                        Expression.Assign(e_p2, Expression.Convert(arg.Expr, typeof(object))),
                        ThrowIfNull(e_p2, wExpr, arg),
                        ThrowIfOutputReq(wExpr, arg),
                        e_p2);
                }
            }
            else
            {
                // A null second value tells Result to fall back to w.Parent.Ctrl.
                p2Expr = Expression.Constant(null, typeof(object));
            }

            // All four error tokens are passed as constants even when the second pair is null.
            expression = Expression.Call(m_Result, wExpr,
                                p1Expr, p2Expr,
                                Expression.Constant(p1ErrStartToken, typeof(Token)),
                                Expression.Constant(p1ErrStopToken, typeof(Token)),
                                Expression.Constant(p2ErrStartToken, typeof(Token)),
                                Expression.Constant(p2ErrStopToken, typeof(Token)));
            RunType = ReturnType.Double;
        }


        /// <summary>
        /// Accepts two turtle controls, two position collections, or one of each, and returns the
        /// straight-line distance between them.
        /// </summary>
        private static double Result(Workspace w, object arg_p1, object arg_p2,
                                                  Token p1ErrStart, Token p1ErrStop,
                                                  Token p2ErrStart, Token p2ErrStop)
        {
            // Each argument passes through ProcessPromise before any type test, so the tests see
            // whatever value it leaves in the variable.
            ProcessPromise(ref arg_p1);

            // A missing second argument is replaced by the control from w.Parent, so a
            // one-argument call measures from the first value to that control.
            if (arg_p2 == null)
            {
                arg_p2 = w.Parent.Ctrl;
            }
            else
            {
                ProcessPromise(ref arg_p2);
            }

            TurtleControl control1 = arg_p1 as TurtleControl;
            TurtleControl control2 = arg_p2 as TurtleControl;
            // When both values are turtle controls the workspaces compute the distance themselves
            // and no coordinate checks run.
            if (control1 != null && control2 != null)
            {
                return control1.Workspace.TurtleDistance(control2.Workspace);
            }

            double x2, y2;
            double z2 = 0.0;           
            ILogoRCollection p1 = null;
            // A lone turtle control is turned into its current position, so a turtle and a point
            // are compared as two collections.
            if (control1 != null)
            {
                p1 = control1.Workspace.GetTurtlePos();
            }
            else
            {
                p1 = arg_p1 as ILogoRCollection;
            }
            ILogoRCollection p2 = null;
            if (control2 != null)
            {
                p2 = control2.Workspace.GetTurtlePos();
            }
            else
            {
                p2 = arg_p2 as ILogoRCollection;
            }

            // A value that is neither a turtle control nor a collection fails with
            // ExpectedCollection on its own argument's span.
            if (p1 == null)
            {
                throw new LogoRunException(p1ErrStart, p1ErrStop, ParserMessages.ExpectedCollection);
            }
            if (p2 == null)
            {
                throw new LogoRunException(p2ErrStart, p2ErrStop, ParserMessages.ExpectedCollection);
            }
            // The first position fixes the dimension: only 2 or 3 items are allowed.
            if (p1.Count != 2 && p1.Count != 3)
            {
                throw new LogoRunException(p1ErrStart, p1ErrStop, String.Format(ParserMessages.CollectionLengthError, "2-3"));
            }
            // The second position must match that count, so a planar point cannot be compared with
            // a 3D one; the error names the required count.
            if (p2.Count != p1.Count)
            {
                throw new LogoRunException(p1ErrStart, p1ErrStop, String.Format(ParserMessages.CollectionLengthError, p1.Count));
            }

            // The first position's coordinates are loaded into x2, y2 and z2, which then become
            // the differences; z2 stays 0 for planar points.
            try
            {
                x2 = p1.ItemAsDouble(0);
                y2 = p1.ItemAsDouble(1);
                if (p1.Count == 3)
                {
                    z2 = p1.ItemAsDouble(2);
                }
            }
            catch(Exception ex)
            {
                throw new LogoRunException(p1ErrStart, p1ErrStop, ex.Message);
            }

            // Example: [0 0] and [3 4] give x2 = -3 and y2 = -4; the square root of 9 + 16 + 0
            // returns 5.
            try
            {
                x2 -= p2.ItemAsDouble(0);
                y2 -= p2.ItemAsDouble(1);
                if (p2.Count == 3)
                {
                    z2 -= p2.ItemAsDouble(2);
                }
            }
            catch (Exception ex)
            {
                throw new LogoRunException(p2ErrStart, p2ErrStop, ex.Message);
            }

            // Squaring removes the sign, so argument order does not change the result.
            return Math.Sqrt(x2 * x2 + y2 * y2 + z2 * z2);
        }


        #region IMemberFunctionCall Interface

        /// <summary>
        /// Builds a two-slot object[] in the same order Result expects: slot 0 for the first value
        /// and slot 1 for the second, which may be null.
        /// </summary>
        public FunctionTask ConvertToMemberCall()
        {
            ParameterExpression e_args = Expression.Variable(typeof(object[]), "args");
            // This replaces the direct Call expression; it relies on p1Expr and p2Expr set by a
            // successful constructor.
            expression = Expression.Block(typeof(object[]), new ParameterExpression[] { e_args }, 
                            Expression.Assign(e_args,
                                Expression.New(c_ObjectArray_int,
                                    Expression.Constant(2, typeof(int)))),
                            Expression.Call(e_args, m_Array_SetValue_o_int,
                                Expression.Convert(p1Expr, typeof(object)),
                                Expression.Constant(0, typeof(int))),
                            Expression.Call(e_args, m_Array_SetValue_o_int,
                                Expression.Convert(p2Expr, typeof(object)),
                                Expression.Constant(1, typeof(int))),
                            e_args
                            );
            // A null in args[1] still means the default fallback inside Result.
            Func<Workspace, object[], object> mc = delegate(Workspace w, object[] args)
            {
                return Result(w, args[0], args[1], 
                            p1ErrStartToken, p1ErrStopToken, p2ErrStartToken, p2ErrStopToken);
            };
            // The boxed double returned by Result becomes the task's return value.
            return new FunctionTask(mc, MemberCallMode.OnlyOnRemoteObject);
        }

        #endregion // Member Call Interface

    }

    /// <summary>
    /// Expression converting a logo ALIGN expression into .NET expression
    /// </summary>
    public sealed class AlignHeadingStatement : LogoExpression, IMemberActionCall
    {

        #region Static Members

        /// <summary>
        /// ALIGNH takes no arguments, so this hash is the only parse check.
        /// </summary>
        private static readonly int hashAlign = TurtleCmdNames.ALIGNH.GetHashCode();

        /// <summary>
        /// Function returning implementation of command expression corresponding to logo program.
        /// </summary>
        /// <param name="scan">Queued tokens produced by scanner.</param>
        /// <param name="parent">Parent of the expression.</param>
        /// <param name="wExpr">The expression denoting the turtle workspace.</param>
        /// <param name="enclosed">denotes whether expression is inside other (outer) expression.</param>
        /// <returns>null if expression is wrong or enclosed, otherwise returns expression object corresponding to logo program.</returns>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        /// <summary>
        /// Parsing cannot fail past the first token, so the catch only guards the base constructor
        /// and ParseFirstToken.
        /// </summary>
        private static AlignHeadingStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new AlignHeadingStatement(scan, parent, wExpr);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        #endregion // Static Members


        /// <summary>
        /// The statement's type remains Null; it produces no value.
        /// </summary>
        private AlignHeadingStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr) :
            base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.ALIGNH;
            
            ParseFirstToken();
            if (FirstToken.Hash != hashAlign)
            {
                Error = ParserMessages.UnexpectedToken;
                return;
            }
            // The Workspace method is found by name through reflection on each parse, so renaming
            // or overloading AlignHeadingToMoveDir breaks this line.
            expression = Expression.Call(wExpr, typeof(Workspace).GetMethod("AlignHeadingToMoveDir"));
        }


        #region IMemberActionCall Interface

        /// <summary>
        /// Static and shared by every instance, since it uses no per-statement tokens or arguments.
        /// </summary>
        private static readonly Action<Workspace, object[]> MemberCall = delegate(Workspace w, object[] args)
        {
            w.AlignHeadingToMoveDir();
        };

        public ActionTask ConvertToMemberCall()
        {
            // No arguments are passed, so the argument expression is a null object[] and the
            // delegate ignores args.
            expression = Expression.Constant(null, typeof(object[]));
            return new ActionTask(MemberCall, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
        }

        #endregion // Member Call Interface

    }

    /// <summary>
    /// Expression converting a logo SETHEADDIR expression into .NET expression
    /// </summary>
    public sealed class SetHeadDirStatement : LogoExpression, IMemberActionCall
    {

        #region Static Members

        /// <summary>
        /// Hash of the SETHEADDIR name; parsing matches SETMOVEDIR except for the workspace method
        /// the Result helper calls.
        /// </summary>
        private static readonly int hashSetHeadDir = TurtleCmdNames.SETHEADDIR.GetHashCode();

        private static readonly System.Reflection.MethodInfo m_Result =
                                 typeof(SetHeadDirStatement).GetMethod("Result",
                                 System.Reflection.BindingFlags.NonPublic |
                                 System.Reflection.BindingFlags.Static);

        /// <summary>
        /// Function returning implementation of command expression corresponding to logo program.
        /// </summary>
        /// <param name="scan">Queued tokens produced by scanner.</param>
        /// <param name="parent">Parent of the expression.</param>
        /// <param name="wExpr">The expression denoting the turtle workspace.</param>
        /// <param name="enclosed">denotes whether expression is inside other (outer) expression.</param>
        /// <returns>null if expression is wrong or enclosed, otherwise returns expression object corresponding to logo program.</returns>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        private static SetHeadDirStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new SetHeadDirStatement(scan, parent, wExpr);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        #endregion // Static Members

        /// <summary>
        /// Same roles as in SETMOVEDIR: the collection expression and the argument span for runtime
        /// errors.
        /// </summary>
        private readonly Expression vecExpr;
        private readonly Token errStartToken;
        private readonly Token errStopToken;

        /// <summary>
        /// The argument must pass IsCollectionValue; otherwise only IsCorrect is cleared and no
        /// call is built.
        /// </summary>
        private SetHeadDirStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr) :
            base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.SETHEADDIR;

            ParseFirstToken();
            if (FirstToken.Hash != hashSetHeadDir)
            {
                Error = ParserMessages.UnexpectedToken;
                return;
            }

            LogoExpression arg = ParseArgExpression(mainInputScan, this, wExpr);
            if (arg == null)
            {
                Error = ParserMessages.ExprFormat;
                return;
            }
            subexprList.Add(arg);
            LastToken = arg.LastToken;
            End = LastToken;

            // A failing argument check stops the constructor before the tokens, vecExpr or
            // expression are set, so ConvertToMemberCall is meaningful only after this point is
            // passed.
            if (!arg.IsCorrect || !IsCollectionValue(arg))
            {
                IsCorrect = false;
                return;
            }
            RepCounting = arg.RepCounting;
            errStartToken = arg.FirstToken;
            errStopToken = arg.LastToken;
            vecExpr = ParseCollectionValue(arg, wExpr);
            expression = Expression.Call(m_Result, wExpr, vecExpr,
                                Expression.Constant(errStartToken, typeof(Token)),
                                Expression.Constant(errStopToken, typeof(Token)));
        }


        /// <summary>
        /// Aims the heading along the given vector, padding a planar vector with z = 0.
        /// </summary>
        private static void Result(Workspace w, ILogoRCollection vec, Token errStart, Token errStop)
        {
            double[] v;
            try
            {
                v = vec.ToVector();
            }
            catch (Exception ex)
            {
                throw new LogoRunException(errStart, errStop, ex.Message);
            }

            // Example: [0 1] calls AlignHeadingDirTo(0, 1, 0); an empty or four-item list throws
            // the 2-3 length error with the argument span.
            switch (v.Length)
            {
                case 2:
                    w.AlignHeadingDirTo(v[0], v[1], 0);
                    break;
                case 3:
                    w.AlignHeadingDirTo(v[0], v[1], v[2]);
                    break;
                default:
                    throw new LogoRunException(errStart, errStop, 
                        string.Format(ParserMessages.CollectionLengthError, "2-3"));
            }
        }


        #region IMemberActionCall Interface

        /// <summary>
        /// Packs the collection into args[0] the same way as SETMOVEDIR, so the cast in the
        /// delegate below matches.
        /// </summary>
        public ActionTask ConvertToMemberCall()
        {
            ParameterExpression e_args = Expression.Variable(typeof(object[]), "args");
            expression = Expression.Block(typeof(object[]), new ParameterExpression[] { e_args },
                                Expression.Assign(e_args,
                                    Expression.New(c_ObjectArray_int,
                                        Expression.Constant(1, typeof(int)))),
                                Expression.Call(e_args, m_Array_SetValue_o_int,
                                    Expression.Convert(vecExpr, typeof(object)),
                                    Expression.Constant(0, typeof(int))),
                                e_args
                                );

            // The cast assumes slot 0 still holds the collection built by the expression above.
            Action<Workspace, object[]> mc = delegate(Workspace w, object[] args)
                {
                    Result(w, (ILogoRCollection)args[0], errStartToken, errStopToken);
                };
            return new ActionTask(mc, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
        }

        #endregion // Member Call Interface

    }

    /// <summary>
    /// Expression converting a logo RADIUS expression into .NET expression
    /// </summary>
    public sealed class RadiusStatement : LogoExpression, IMemberFunctionCall
    {

        #region Static Members

        /// <summary>
        /// Hash of the RADIUS name; the command reads a value and takes no arguments.
        /// </summary>
        private static readonly int hashRadius = TurtleCmdNames.RADIUS.GetHashCode();

        /// <summary>
        /// Function returning implementation of command expression corresponding to logo program.
        /// </summary>
        /// <param name="scan">Queued tokens produced by scanner.</param>
        /// <param name="parent">Parent of the expression.</param>
        /// <param name="wExpr">The expression denoting the turtle workspace.</param>
        /// <param name="enclosed">denotes whether expression is inside other (outer) expression.</param>
        /// <returns>null if expression is wrong or enclosed, otherwise returns expression object corresponding to logo program.</returns>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        private static RadiusStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new RadiusStatement(scan, parent, wExpr);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }
        #endregion // Static Methods

        /// <summary>
        /// RunType becomes Double after the name check, so the reader can be used where a number is
        /// expected.
        /// </summary>
        private RadiusStatement(TokenQueue scan, Parser parent,ParameterExpression wExpr) :
            base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.RADIUS;

            ParseFirstToken();
            if (FirstToken.Hash != hashRadius)
            {
                Error = ParserMessages.UnexpectedToken;
                return;
            }

            // Reads the workspace's TurtleRadius property, found by name on the workspace
            // expression's type.
            expression = Expression.Property(wExpr, "TurtleRadius");
            RunType = ReturnType.Double;
        }


        #region IMemberFunctionCall Interface

        /// <summary>
        /// Returns the radius boxed as object, as the FunctionTask signature requires.
        /// </summary>
        private static readonly Func<Workspace, object[], object> MemberCall = delegate(Workspace w, object[] args)
        {
            return w.TurtleRadius;
        };

        public FunctionTask ConvertToMemberCall()
        {
            // No inputs are needed, so a null object[] stands in for the argument array.
            expression = Expression.Constant(null, typeof(object[]));
            return new FunctionTask(MemberCall, MemberCallMode.OnlyOnRemoteObject);
        }

        #endregion // Member Call Interface

    }

    /// <summary>
    /// Expression converting a logo SETRADIUS expression into .NET expression
    /// </summary>
    public sealed class SetRadiusStatement : LogoExpression, IMemberActionCall
    {

        #region Static Members

        /// <summary>
        /// Either name starts the command; both are accepted by the hash test below.
        /// </summary>
        private static readonly int hashSetRadius = TurtleCmdNames.SETRADIUS.GetHashCode();
        private static readonly int hashSetR = TurtleCmdNames.SETR.GetHashCode();


        /// <summary>
        /// Function returning implementation of command expression corresponding to logo program.
        /// </summary>
        /// <param name="scan">Queued tokens produced by scanner.</param>
        /// <param name="parent">Parent of the expression.</param>
        /// <param name="wExpr">The expression denoting the turtle workspace.</param>
        /// <param name="enclosed">denotes whether expression is inside other (outer) expression.</param>
        /// <returns>null if expression is wrong or enclosed, otherwise returns expression object corresponding to logo program.</returns>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        private static SetRadiusStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new SetRadiusStatement(scan, parent, wExpr);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }
        #endregion // Static Members

        /// <summary>
        /// Numeric expression for the new radius, kept for the argument array in
        /// ConvertToMemberCall.
        /// </summary>
        private readonly Expression rExpr;

        private SetRadiusStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr) :
            base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.SETRADIUS;

            ParseFirstToken();
            // Name is set to SETRADIUS even when the short form was written.
            if (FirstToken.Hash != hashSetRadius && FirstToken.Hash != hashSetR)
            {
                Error = ParserMessages.UnexpectedToken;
                return;
            }

            LogoExpression arg = ParseArgExpression(mainInputScan, this, wExpr);
            if (arg == null)
            {
                Error = ParserMessages.ExprFormat;
                return;
            }
            subexprList.Add(arg);
            LastToken = arg.LastToken;
            End = LastToken;

            // The argument must pass IsNumValue; otherwise the statement is marked incorrect and
            // no assignment is built.
            if (!arg.IsCorrect || !IsNumValue(arg))
            {
                IsCorrect = false;
                return;
            }
            RepCounting = arg.RepCounting;
            // ParseNumValue gives the expression whose value becomes the new radius.
            rExpr = ParseNumValue(arg, wExpr);
            // Direct form assigns straight to the TurtleRadius property instead of going through a
            // Result helper.
            expression = Expression.Assign(Expression.Property(wExpr, "TurtleRadius"), rExpr);
            RunType = ReturnType.Null;
        }


        #region IMemberActionCall Interface

        /// <summary>
        /// Unboxes slot 0 as double, so the value put there by ConvertToMemberCall must box a
        /// double.
        /// </summary>
        private static readonly Action<Workspace, object[]> MemberCall = delegate(Workspace w, object[] args)
        {
            w.TurtleRadius = (double)args[0];
        };

        public ActionTask ConvertToMemberCall()
        {
            // Slot 0 receives rExpr boxed to object, and the shared delegate above reads that slot
            // back.
            ParameterExpression e_args = Expression.Variable(typeof(object[]), "args");
            expression = Expression.Block(typeof(object[]), new ParameterExpression[] { e_args }, 
                            Expression.Assign(e_args,
                                Expression.New(c_ObjectArray_int,
                                    Expression.Constant(1, typeof(int)))),
                            Expression.Call(e_args, m_Array_SetValue_o_int,
                                Expression.Convert(rExpr, typeof(object)),
                                Expression.Constant(0, typeof(int))),
                            e_args
                            );

            // The delegate is static, so every SETRADIUS statement shares it and differs only in
            // the argument array.
            return new ActionTask(MemberCall, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
        }

        #endregion // Member Call Interface
    }
}
