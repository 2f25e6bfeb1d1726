/*
 * Builds parser nodes for the turtle primitives that set the pen color, read one coordinate, read
 * the position, and move the turtle by a collection, by one axis or by x and y. Each node comes
 * from a public static delegate that wraps a private constructor and turns any exception into a
 * null result. The constructor checks the first token's hash against the command name, parses
 * arguments from mainInputScan into subexprList, and builds an expression tree over the Workspace
 * parameter wExpr. ConvertToMemberCall swaps that tree for one that packs the argument values into
 * an object[] and returns a task delegate that applies the same effect. ConvertToMemberCall reuses
 * argument expressions stored by the constructor, so it assumes construction got that far.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

using Logos.Expressions;

namespace Logos
{
    /// <summary>
    /// Parses SETPENCOLOR or SETPC with one color argument and, only when the statement is
    /// enclosed, a second numeric alpha argument that otherwise defaults to 100.0.
    /// </summary>
    public sealed class SetPenColorStatement : LogoExpression, IMemberActionCall
    {
        /// <summary>
        /// Both spellings are hashed once so the constructor can accept either name by comparing
        /// FirstToken.Hash.
        /// </summary>
        private static readonly int hashSetPenColor = TurtleCmdNames.SETPENCOLOR.GetHashCode();
        private static readonly int hashSetPC = TurtleCmdNames.SETPC.GetHashCode();

        /// <summary>
        /// Result is private and static, so the lookup needs NonPublic and Static flags; the
        /// MethodInfo is the call target of the built expression.
        /// </summary>
        private static readonly MethodInfo m_Result = typeof(SetPenColorStatement).GetMethod("Result", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Color argument boxed to object, kept so ConvertToMemberCall can place it in the argument
        /// array.
        /// </summary>
        private readonly Expression vExpr;
        /// <summary>
        /// Alpha as a double expression, either parsed or the constant 100.0.
        /// </summary>
        private readonly Expression aExpr;

        /// <summary>
        /// First and last tokens of the color argument, passed as constants so a runtime failure
        /// reports that source span.
        /// </summary>
        private readonly Token vErrStartToken;
        private readonly Token vErrStopToken;

        /// <summary>
        /// Held in a writable static field, so the parser calls through whatever delegate is stored
        /// here.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        static SetPenColorStatement GetImplementation(
            TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            // Any exception during construction yields null; the buffer error is set only if the
            // buffer is still marked correct, so an earlier, more specific error survives.
            try
            {
                return new SetPenColorStatement(scan, parent, wExpr, enclosed);
            }
            catch
            {
                if ((scan.Buffer != null) && (scan.Buffer.IsCorrect)) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        SetPenColorStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed) : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.SETPENCOLOR;

            // Reads the command word into FirstToken; the hash test below depends on it.
            ParseFirstToken();

            if ((FirstToken.Hash == hashSetPC) || (FirstToken.Hash == hashSetPenColor))
            {
                // The color argument may be any value kind here, so no numeric check follows.
                LogoExpression cExpr = ParseArgExpression(mainInputScan, this, wExpr, false, default(System.Threading.CancellationToken), FnCallMode.Call, "arg");
                if (cExpr == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                // The argument is recorded and LastToken and End advanced before the correctness
                // check, so an invalid argument still extends the statement's span.
                subexprList.Add(cExpr);
                LastToken = cExpr.LastToken;
                End = LastToken;
                
                // The argument's own error is kept; the statement is only marked incorrect and no
                // expression is built.
                if (!cExpr.IsCorrect)
                {
                    IsCorrect = false;
                    return;
                }

                // A value-less argument or a line end gets the error on the argument node itself,
                // and construction stops with expression unset.
                if (cExpr.RunType == ReturnType.None)
                {
                    cExpr.Error = ParserMessages.ExpectedValue;
                    return;
                }
                else if (cExpr.RunType == ReturnType.Newline)
                {
                    cExpr.Error = ParserMessages.UnexpectedEnd;
                    return;
                }

                // Repeat counting is inherited from the argument; the alpha argument can turn it
                // on later.
                RepCounting = cExpr.RepCounting;

                vErrStartToken = cExpr.FirstToken;
                vErrStopToken = cExpr.LastToken;

                // Converted to object because Result takes the color as object, whatever its value
                // type.
                vExpr = Expression.Convert(cExpr.Expr, typeof(object));

                // A second argument is read only when enclosed is set and tokens remain; SETPC 5
                // without it passes (5, 100.0).
                if (enclosed && (mainInputScan.Count > 0))
                {
                    var alphaExpr = ParseExpression(mainInputScan, this, wExpr, false,
                        default(System.Threading.CancellationToken), FnCallMode.Call);
                    if (alphaExpr == null)
                    {
                        Error = ParserMessages.ExprFormat;
                        return;
                    }

                    subexprList.Add(alphaExpr);
                    LastToken = alphaExpr.LastToken;
                    End = LastToken;

                    // Alpha must be a correct numeric expression, unlike the color argument.
                    if (!(alphaExpr.IsCorrect && IsNumValue(alphaExpr)))
                    {
                        IsCorrect = false;
                        return;
                    }

                    RepCounting |= alphaExpr.RepCounting;

                    // ParseNumValue supplies the double-typed expression that Result's alpha
                    // parameter needs.
                    aExpr = ParseNumValue(alphaExpr, wExpr);
                }
                else
                {
                    aExpr = Expression.Constant(100.0, typeof(double));
                }

                // The call passes the workspace, color, alpha and the two error tokens in Result's
                // parameter order.
                expression = Expression.Call(
                    m_Result,
                    wExpr,
                    vExpr,
                    aExpr,
                    Expression.Constant(vErrStartToken, typeof(Token)),
                    Expression.Constant(vErrStopToken, typeof(Token)));
            }
            else
            {
                // Reached when the first token matches neither spelling.
                Error = ParserMessages.UnexpectedToken;
                return;
            }
        }

        /// <summary>
        /// Resolves the color by reference before conversion, then stores the converted pen color
        /// on the workspace.
        /// </summary>
        static void Result(Workspace w, object color, double alpha, Token errStart, Token errStop)
        {
            ProcessPromise(ref color);

            try
            {
                // Any exception from the color conversion is rethrown as a LogoRunException
                // spanning the color argument, so the message points at that input.
                w.TurtlePenColor = w.TurtleColors.FromResult(color, alpha);
            }
            catch (Exception ex)
            {
                throw new LogoRunException(errStart, errStop, ex.Message);
            }
        }

        /// <summary>
        /// Replaces expression with a block that fills a two-slot object[] with color at 0 and
        /// alpha at 1; the delegate reads the same slots.
        /// </summary>
        public ActionTask ConvertToMemberCall()
        {
            var argVar = Expression.Variable(typeof(object[]), "args");

            expression = Expression.Block(typeof(object[]), new ParameterExpression[] { argVar },
                    Expression.Assign(argVar, Expression.New(c_ObjectArray_int, Expression.Constant(2))),
                    Expression.Call(argVar, m_Array_SetValue_o_int, Expression.Convert(vExpr, typeof(object)), Expression.Constant(0)),
                    Expression.Call(argVar, m_Array_SetValue_o_int, Expression.Convert(aExpr, typeof(object)), Expression.Constant(1)),
                    argVar
                );

            Action<Workspace, object[]> f = (Workspace w, object[] args) =>
            {
                // args[1] is unboxed as double, which holds because aExpr is double-typed before
                // boxing; the error tokens come from this instance.
                Result(w, args[0], (double)args[1], vErrStartToken, vErrStopToken);
            };

            return new ActionTask(f, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
        }
    }

    /// <summary>
    /// Reads one turtle coordinate with no arguments; Mode chooses the command name, accepted hash
    /// and Workspace property.
    /// </summary>
    public sealed class XYZCorStatement : LogoExpression, IMemberFunctionCall
    {
        private enum Mode { X, Y, Z };

        private static readonly int hashXCor = TurtleCmdNames.XCOR.GetHashCode();
        private static readonly int hashYCor = TurtleCmdNames.YCOR.GetHashCode();
        private static readonly int hashZCor = TurtleCmdNames.ZCOR.GetHashCode();

        private readonly Mode mode;

        /// <summary>
        /// Three factories share one constructor and differ only in Mode; enclosed is ignored since
        /// no arguments are read.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetX = GetXImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetY = GetYImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetZ = GetZImplementation;

        static XYZCorStatement GetXImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new XYZCorStatement(scan, parent, wExpr, Mode.X);
            }
            catch
            {
                if ((scan.Buffer != null) && (scan.Buffer.IsCorrect)) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        static XYZCorStatement GetYImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new XYZCorStatement(scan, parent, wExpr, Mode.Y);
            }
            catch
            {
                if ((scan.Buffer != null) && (scan.Buffer.IsCorrect)) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        static XYZCorStatement GetZImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new XYZCorStatement(scan, parent, wExpr, Mode.Z);
            }
            catch
            {
                if ((scan.Buffer != null) && (scan.Buffer.IsCorrect)) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        XYZCorStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, Mode m) : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;

            mode = m;

            // Every Mode value sets both locals in the switch below.
            int fHash = 0;
            string propName = string.Empty;

            switch (m)
            {
                case Mode.X:
                    Name = TurtleCmdNames.XCOR;
                    fHash = hashXCor;
                    propName = "TurtleXCor";
                    break;

                case Mode.Y:
                    Name = TurtleCmdNames.YCOR;
                    fHash = hashYCor;
                    propName = "TurtleYCor";
                    break;

                case Mode.Z:
                    Name = TurtleCmdNames.ZCOR;
                    fHash = hashZCor;
                    propName = "TurtleZCor";
                    break;
            }

            ParseFirstToken();

            if (FirstToken.Hash == fHash)
            {
                // The property is looked up by name when the tree is built; its value makes the
                // node return a Double.
                expression = Expression.Property(wExpr, propName);
                RunType = ReturnType.Double;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
                return;
            }
        }

        /// <summary>
        /// Static readers for the member-call path; args is ignored because the coordinates take no
        /// input.
        /// </summary>
        static readonly Func<Workspace, object[], object> fx = (Workspace w, object[] args) => { return w.TurtleXCor; };
        static readonly Func<Workspace, object[], object> fy = (Workspace w, object[] args) => { return w.TurtleYCor; };
        static readonly Func<Workspace, object[], object> fz = (Workspace w, object[] args) => { return w.TurtleZCor; };

        public FunctionTask ConvertToMemberCall()
        {
            // With no arguments to pack, the argument expression becomes a null object[] constant.
            expression = Expression.Constant(null, typeof(object[]));

            switch (mode)
            {
                case Mode.X: return new FunctionTask(fx, MemberCallMode.OnlyOnRemoteObject);
                case Mode.Y: return new FunctionTask(fy, MemberCallMode.OnlyOnRemoteObject);
                case Mode.Z: return new FunctionTask(fz, MemberCallMode.OnlyOnRemoteObject);
                // Not reached for the three defined modes.
                default: throw new InvalidOperationException();
            }
        }
    }

    /// <summary>
    /// Returns the turtle position as an array by calling Workspace.GetTurtlePos; takes no
    /// arguments.
    /// </summary>
    public sealed class PosStatement : LogoExpression, IMemberFunctionCall
    {
        private static readonly int hashPos = TurtleCmdNames.POS.GetHashCode();

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        static PosStatement GetImplementation(
            TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new PosStatement(scan, parent, wExpr);
            }
            catch
            {
                if ((scan.Buffer != null) && (scan.Buffer.IsCorrect)) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        PosStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr) : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.POS;

            ParseFirstToken();

            if (FirstToken.Hash == hashPos)
            {
                // GetMethod by name resolves the instance method that the tree calls on the
                // workspace.
                expression = Expression.Call(wExpr, typeof(Workspace).GetMethod("GetTurtlePos"));
                RunType = ReturnType.Array;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
                return;
            }
        }

        /// <summary>
        /// Static reader used by the member-call path; args is ignored.
        /// </summary>
        static readonly Func<Workspace, object[], object> fPos = (Workspace w, object[] args) => { return w.GetTurtlePos(); };

        public FunctionTask ConvertToMemberCall()
        {
            // No arguments, so the argument expression is a null object[] constant.
            expression = Expression.Constant(null, typeof(object[]));
            return new FunctionTask(fPos, MemberCallMode.OnlyOnRemoteObject);
        }
    }

    /// <summary>
    /// Parses SETPOS with one collection argument and moves the turtle to the two or three numbers
    /// it holds.
    /// </summary>
    public sealed class SetPosStatement : LogoExpression, IMemberActionCall
    {
        private static readonly int hashSetPos = TurtleCmdNames.SETPOS.GetHashCode();

        /// <summary>
        /// Private static Result is found with NonPublic and Static flags and used as the call
        /// target.
        /// </summary>
        private static readonly MethodInfo m_Result = typeof(SetPosStatement).GetMethod("Result", BindingFlags.NonPublic | BindingFlags.Static);

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        /// <summary>
        /// Collection argument expression, kept for ConvertToMemberCall.
        /// </summary>
        private readonly Expression vecExpr;
        /// <summary>
        /// Span of the collection argument, used for runtime error messages.
        /// </summary>
        private readonly Token errStartToken;
        private readonly Token errStopToken;

        static SetPosStatement GetImplementation(
            TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new SetPosStatement(scan, parent, wExpr);
            }
            catch
            {
                if ((scan.Buffer != null) && (scan.Buffer.IsCorrect)) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        SetPosStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr) : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.SETPOS;

            ParseFirstToken();

            if (FirstToken.Hash == hashSetPos)
            {
                LogoExpression cExpr = ParseArgExpression(mainInputScan, this, wExpr, false, default(System.Threading.CancellationToken), FnCallMode.Call, "arg");
                if (cExpr == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                subexprList.Add(cExpr);
                LastToken = cExpr.LastToken;
                End = LastToken;
    
                // The argument must be a correct collection-valued expression; otherwise only
                // IsCorrect is cleared.
                if (!(cExpr.IsCorrect && IsCollectionValue(cExpr)))
                {
                    IsCorrect = false;
                    return;
                }

                RepCounting = cExpr.RepCounting;

                errStartToken = cExpr.FirstToken;
                errStopToken = cExpr.LastToken;

                // ParseCollectionValue yields the ILogoRCollection-typed expression that Result's
                // vec parameter takes.
                vecExpr = ParseCollectionValue(cExpr, wExpr);

                expression = Expression.Call(
                    m_Result,
                    wExpr,
                    vecExpr,
                    Expression.Constant(errStartToken, typeof(Token)),
                    Expression.Constant(errStopToken, typeof(Token)));
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
                return;
            }
        }

        /// <summary>
        /// A two-item collection gets z = 0.0; for example [10 20] moves to (10, 20, 0), and [10 20
        /// 5] to (10, 20, 5).
        /// </summary>
        static void Result(Workspace w, ILogoRCollection vec, Token errStart, Token errStop)
        {
            if ((vec.Count == 2) || (vec.Count == 3))
            {
                double x, y, z;

                // Item conversion failures are rethrown with the argument span; TurtleMoveTo sits
                // outside the try, so its exceptions pass through unchanged.
                try
                {
                    x = vec.ItemAsDouble(0);
                    y = vec.ItemAsDouble(1);
                    z = (vec.Count == 3) ? vec.ItemAsDouble(2) : 0.0;
                }
                catch (Exception ex)
                {
                    throw new LogoRunException(errStart, errStop, ex.Message);
                }

                w.TurtleMoveTo(x, y, z);
            }
            else
            {
                // Any length other than 2 or 3, including empty, raises a length error whose
                // message is formatted with the range 2-3.
                throw new LogoRunException(errStart, errStop, string.Format(ParserMessages.CollectionLengthError, "2-3"));
            }
        }

        /// <summary>
        /// Packs the collection into a one-slot object[]; the delegate casts slot 0 back to
        /// ILogoRCollection.
        /// </summary>
        public ActionTask ConvertToMemberCall()
        {
            var argVar = Expression.Variable(typeof(object[]), "args");

            expression = Expression.Block(typeof(object[]), new ParameterExpression[] { argVar },
                    Expression.Assign(argVar, Expression.New(c_ObjectArray_int, Expression.Constant(1))),
                    Expression.Call(argVar, m_Array_SetValue_o_int, Expression.Convert(vecExpr, typeof(object)), Expression.Constant(0)),
                    argVar
                );

            Action<Workspace, object[]> f = (Workspace w, object[] args) =>
                {
                    Result(w, (ILogoRCollection)args[0], errStartToken, errStopToken);
                };

            return new ActionTask(f, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
        }
    }

    /// <summary>
    /// Parses SETX or SETY with one numeric argument and assigns it to the turtle's X or Y
    /// coordinate property.
    /// </summary>
    public sealed class SetXorYStatement : LogoExpression, IMemberActionCall
    {
        private enum Mode { X, Y };

        private static readonly int hashSetX = TurtleCmdNames.SETX.GetHashCode();
        private static readonly int hashSetY = TurtleCmdNames.SETY.GetHashCode();

        private readonly Mode mode;
        /// <summary>
        /// Numeric argument expression, kept for ConvertToMemberCall.
        /// </summary>
        private readonly Expression posExpr;

        /// <summary>
        /// Two factories share one constructor and differ only in Mode.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetSetX = GetXImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetSetY = GetYImplementation;

        static SetXorYStatement GetXImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new SetXorYStatement(scan, parent, wExpr, Mode.X);
            }
            catch
            {
                if ((scan.Buffer != null) && (scan.Buffer.IsCorrect)) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        static SetXorYStatement GetYImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new SetXorYStatement(scan, parent, wExpr, Mode.Y);
            }
            catch
            {
                if ((scan.Buffer != null) && (scan.Buffer.IsCorrect)) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        SetXorYStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, Mode m) : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;

            mode = m;

            // Each Mode value sets both locals in the switch below.
            string propName = string.Empty;
            int h = 0;

            switch (m)
            {
                case Mode.X:
                    Name = TurtleCmdNames.SETX;
                    h = hashSetX;
                    propName = "TurtleXCor";
                    break;

                case Mode.Y:
                    Name = TurtleCmdNames.SETY;
                    h = hashSetY;
                    propName = "TurtleYCor";
                    break;
            }

            ParseFirstToken();

            if (FirstToken.Hash == h)
            {
                LogoExpression cExpr = ParseArgExpression(mainInputScan, this, wExpr, false, default(System.Threading.CancellationToken), FnCallMode.Call, "arg");
                if (cExpr == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                subexprList.Add(cExpr);
                LastToken = cExpr.LastToken;
                End = LastToken;
                
                // The argument must be a correct numeric expression, or only IsCorrect is cleared.
                if (!(cExpr.IsCorrect && IsNumValue(cExpr)))
                {
                    IsCorrect = false;
                    return;
                }

                RepCounting = cExpr.RepCounting;

                // ParseNumValue yields the numeric expression assigned to the coordinate property
                // below.
                posExpr = ParseNumValue(cExpr, wExpr);

                // Assigns through the property setter; RunType keeps the Null set by the base
                // constructor.
                expression = Expression.Assign(Expression.Property(wExpr, propName), posExpr);
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
                return;
            }
        }

        /// <summary>
        /// Member-call setters unbox args[0] as double, matching posExpr boxed in
        /// ConvertToMemberCall.
        /// </summary>
        static readonly Action<Workspace, object[]> aX = (Workspace w, object[] args) => { w.TurtleXCor = (double)args[0]; };
        static readonly Action<Workspace, object[]> aY = (Workspace w, object[] args) => { w.TurtleYCor = (double)args[0]; };

        public ActionTask ConvertToMemberCall()
        {
            var argVar = Expression.Variable(typeof(object[]), "args");

            // Packs the single coordinate value into slot 0 for aX or aY.
            expression = Expression.Block(typeof(object[]), new ParameterExpression[] { argVar },
                    Expression.Assign(argVar, Expression.New(c_ObjectArray_int, Expression.Constant(1))),
                    Expression.Call(argVar, m_Array_SetValue_o_int, Expression.Convert(posExpr, typeof(object)), Expression.Constant(0)),
                    argVar
                );

            switch (mode)
            {
                case Mode.X: return new ActionTask(aX, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
                case Mode.Y: return new ActionTask(aY, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
                // Not reached for the two defined modes.
                default: throw new InvalidOperationException();
            }
        }
    }

    /// <summary>
    /// Parses SETXY with two numeric arguments and moves the turtle to them with z fixed at 0.0.
    /// </summary>
    public sealed class SetXYStatement : LogoExpression, IMemberActionCall
    {
        private static readonly int hashSetXY = TurtleCmdNames.SETXY.GetHashCode();

        private readonly Expression xExpr;
        private readonly Expression yExpr;

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

        static SetXYStatement GetImplementation(
            TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new SetXYStatement(scan, parent, wExpr);
            }
            catch
            {
                if ((scan.Buffer != null) && (scan.Buffer.IsCorrect)) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        SetXYStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr) : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.SETXY;

            ParseFirstToken();

            if (FirstToken.Hash == hashSetXY)
            {
                // Each argument is parsed and checked in turn, so a bad x stops before y is read.
                LogoExpression x = ParseArgExpression(mainInputScan, this, wExpr, false, default(System.Threading.CancellationToken), FnCallMode.Call, "arg");
                if (x == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                // Unlike the other statements, End is set only after both arguments succeed.
                LastToken = x.LastToken;
                subexprList.Add(x);

                if (!(x.IsCorrect && IsNumValue(x)))
                {
                    IsCorrect = false;
                    return;
                }

                LogoExpression y = ParseArgExpression(mainInputScan, this, wExpr, false, default(System.Threading.CancellationToken), FnCallMode.Call, "arg");
                if (y == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                LastToken = y.LastToken;
                subexprList.Add(y);

                if (!(y.IsCorrect && IsNumValue(y)))
                {
                    IsCorrect = false;
                    return;
                }

                // Repeat counting is on if either argument uses it.
                RepCounting = x.RepCounting || y.RepCounting;

                // Both arguments become numeric expressions passed to TurtleMoveTo.
                xExpr = ParseNumValue(x, wExpr);
                yExpr = ParseNumValue(y, wExpr);

                // TurtleMoveTo is found by name; for example SETXY 3 4 calls TurtleMoveTo(3, 4,
                // 0.0).
                expression = Expression.Call(wExpr, typeof(Workspace).GetMethod("TurtleMoveTo"), xExpr, yExpr, Expression.Constant(0.0));
                RunType = ReturnType.Null;
                End = LastToken;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
                return;
            }
        }

        /// <summary>
        /// Member-call version unboxes x and y from slots 0 and 1 and also passes z = 0.0.
        /// </summary>
        static readonly Action<Workspace, object[]> aXY = (Workspace w, object[] args) => { w.TurtleMoveTo((double)args[0], (double)args[1], 0.0); };

        public ActionTask ConvertToMemberCall()
        {
            var argVar = Expression.Variable(typeof(object[]), "args");

            // Fills a two-slot object[] with x at 0 and y at 1, in the order aXY reads them.
            expression = Expression.Block(typeof(object[]), new ParameterExpression[] { argVar },
                    Expression.Assign(argVar, Expression.New(c_ObjectArray_int, Expression.Constant(2))),
                    Expression.Call(argVar, m_Array_SetValue_o_int, Expression.Convert(xExpr, typeof(object)), Expression.Constant(0)),
                    Expression.Call(argVar, m_Array_SetValue_o_int, Expression.Convert(yExpr, typeof(object)), Expression.Constant(1)),
                    argVar
                );

            return new ActionTask(aXY, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
        }
    }
}
