/*
 * Turns turtle-related Logo commands (clear screen, home, visibility, pen up/down, pen size and
 * pen colour) into LINQ expression trees that run against a Workspace parameter. Each class has a
 * public static delegate that the parser calls, and that delegate points to a private factory that
 * runs the constructor. The constructor reads the first token, checks its hash against the
 * command's full and short names, and then builds either an Expression into the inherited
 * expression field or sets an error. Classes that implement a member-call interface can later swap
 * that expression for an argument-array builder. They then return a task wrapping a static
 * delegate that performs the same work on a Workspace.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

using Logos.Expressions;

namespace Logos
{
    // ClearScreen

    public sealed class ClearScrStatement : LogoExpression
    {
        /// <summary>
        /// Parser entry point for this command, stored as a delegate so it can be registered in a
        /// lookup. The bool argument is accepted to fit the shared signature.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
            Get = GetImplementation;

        #region Implementation

        /// <summary>
        /// Hashes of the accepted spellings are computed once. A token is accepted only by
        /// comparing its Hash with these values.
        /// </summary>
        static readonly int hashClearScr = TurtleCmdNames.CLEARSCREEN.GetHashCode();
        static readonly int hashCS = TurtleCmdNames.CS.GetHashCode();

        /// <summary>
        /// Builds the statement, turning any exception thrown while parsing into a null result.
        /// </summary>
        static ClearScrStatement GetImplementation(
            TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new ClearScrStatement(scan, parent, wExpr);
            }
            catch
            {
                // ParserStopped is written only when the buffer exists and still reports itself
                // correct, so an error that was already recorded is not overwritten.
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                {
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }

                return null;
            }
        }

        /// <summary>
        /// The base is created with ReturnType.Null because clearing the screen yields no value.
        /// </summary>
        ClearScrStatement(
            TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.CLEARSCREEN;

            // ParseFirstToken must run before FirstToken is read, because the hash check below
            // depends on it.
            ParseFirstToken();
            if (FirstToken.Hash == hashCS || FirstToken.Hash == hashClearScr)
            {
                // If reflection finds no TurtleClearscreen method, Expression.Call throws. The
                // factory above then reports ParserStopped.
                expression = Expression.Call(
                    wExpr,
                    typeof(Workspace).GetMethod("TurtleClearscreen"));
            }
            else
            {
                // On a mismatch, expression is left unset and only Error records the problem.
                Error = ParserMessages.UnexpectedToken;
            }
        }

        #endregion
    }

    /// <summary>
    /// HOME command: moves the turtle to the origin and resets its 2D heading to zero.
    /// </summary>
    public sealed class HomeStatement : LogoExpression, IMemberActionCall
    {
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
            Get = GetImplementation;

        #region Implementation

        static readonly int hashHome = TurtleCmdNames.HOME.GetHashCode();
        /// <summary>
        /// Member-call form of HOME, run directly on a Workspace. It matches the tree built below
        /// and ignores args.
        /// </summary>
        static readonly Action<Workspace, object[]> a = (w, args) => { w.TurtleMoveTo(0, 0, 0); w.TurtleHeading2DDeg = 0; };

        static HomeStatement GetImplementation(
            TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new HomeStatement(scan, parent, wExpr);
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

        HomeStatement(
            TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.HOME;

            ParseFirstToken();

            if (FirstToken.Hash == hashHome)
            {
                // The block first moves the turtle, then sets the heading. The constants are
                // written as 0d because Expression.Call applies no implicit numeric conversion, so
                // their type must match the parameters of TurtleMoveTo.
                expression =
                    Expression.Block(
                        Expression.Call(
                            wExpr, typeof(Workspace).GetMethod("TurtleMoveTo"),
                            Expression.Constant(0d), Expression.Constant(0d), Expression.Constant(0d)),
                        Expression.Assign(
                            Expression.Property(wExpr, "TurtleHeading2DDeg"), Expression.Constant(0d))
                    );
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }

        #endregion

        /// <summary>
        /// Replaces the compiled tree with a null argument array, since HOME takes no inputs, and
        /// hands the work to the static delegate. This is valid only after a successful parse.
        /// </summary>
        public ActionTask ConvertToMemberCall()
        {
            expression = Expression.Constant(null, typeof(object[]));
            // Setter commands combine PreferRemoteCall with OnlyOnRemoteObject. The query commands
            // below pass only OnlyOnRemoteObject.
            return new ActionTask(a, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
        }
    }

    /// <summary>
    /// Query that reports whether the turtle is shown, accepting either of two SHOWNP spellings.
    /// </summary>
    public sealed class IsVisibleStatement : LogoExpression, IMemberFunctionCall
    {

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
            Get = GetImplementation;

        #region Implementation

        static readonly int hashIsShown = TurtleCmdNames.SHOWNP.GetHashCode();
        static readonly int hashIsShown1 = TurtleCmdNames.SHOWNP1.GetHashCode();
        /// <summary>
        /// Returns TurtleVisible boxed as object for the member-call path.
        /// </summary>
        static readonly Func<Workspace, object[], object> f = (w, args) => w.TurtleVisible;

        static IsVisibleStatement GetImplementation(
            TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new IsVisibleStatement(scan, parent, wExpr);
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

        IsVisibleStatement(
            TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.SHOWNP;

            ParseFirstToken();
            // The base starts with ReturnType.Null, and RunType becomes Bool only once the token
            // has matched.
            if (FirstToken.Hash == hashIsShown1 || FirstToken.Hash == hashIsShown)
            {
                // A plain property read, so evaluating it has no side effects.
                expression = Expression.Property(wExpr, "TurtleVisible");
                RunType = ReturnType.Bool;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }

        #endregion

        /// <summary>
        /// Discards the property-read tree and supplies a null argument array, since the query
        /// takes no inputs.
        /// </summary>
        public FunctionTask ConvertToMemberCall()
        {
            expression = Expression.Constant(null, typeof(object[]));
            return new FunctionTask(f, MemberCallMode.OnlyOnRemoteObject);
        }
    }

    /// <summary>
    /// One class serves both SHOWTURTLE and HIDETURTLE. The value of mode decides which name, which
    /// hashes and which delegate are used.
    /// </summary>
    public sealed class SetVisibleStatement : LogoExpression, IMemberActionCall
    {
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
            GetShow = GetShowImplementation, GetHide = GetHideImplementation;

        /// <summary>
        /// Chosen by which factory the parser invoked, GetShow or GetHide.
        /// </summary>
        public enum Mode { Show, Hide };

        #region Implementation

        static readonly int hashShow = TurtleCmdNames.SHOWTURTLE.GetHashCode();
        static readonly int hashSt = TurtleCmdNames.ST.GetHashCode();
        static readonly int hashHide = TurtleCmdNames.HIDETURTLE.GetHashCode();
        static readonly int hashHt = TurtleCmdNames.HT.GetHashCode();

        /// <summary>
        /// Kept so that ConvertToMemberCall, which runs after construction, can pick the matching
        /// delegate.
        /// </summary>
        readonly Mode mode;

        /// <summary>
        /// Static delegates used for member calls. They write the same TurtleVisible value that the
        /// expression tree assigns.
        /// </summary>
        static readonly Action<Workspace, object[]> aShow = (w, args) => w.TurtleVisible = true;
        static readonly Action<Workspace, object[]> aHide = (w, args) => w.TurtleVisible = false;

        static SetVisibleStatement GetShowImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new SetVisibleStatement(scan, parent, wExpr, Mode.Show);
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

        static SetVisibleStatement GetHideImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new SetVisibleStatement(scan, parent, wExpr, Mode.Hide);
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

        /// <summary>
        /// Shared constructor. It selects the name and the two accepted hashes from the mode first,
        /// so the match test below is written only once.
        /// </summary>
        SetVisibleStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, Mode m)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            mode = m;

            // In Show mode, firstHash is SHOWTURTLE and secondHash is ST. In Hide mode they are
            // HIDETURTLE and HT.
            int firstHash, secondHash;
            if (m == Mode.Show)
            {
                Name = TurtleCmdNames.SHOWTURTLE;
                firstHash = hashShow; secondHash = hashSt;
            }
            else
            {
                Name = TurtleCmdNames.HIDETURTLE;
                firstHash = hashHide; secondHash = hashHt;
            }


            ParseFirstToken();

            // A token that belongs to the other mode is rejected. For example, HT arriving through
            // GetShow yields UnexpectedToken.
            if (FirstToken.Hash == secondHash || FirstToken.Hash == firstHash)
            {
                if (m == Mode.Show)
                {
                    // Direct-run form: assigns the constant to TurtleVisible on the workspace
                    // parameter.
                    expression = Expression.Assign(
                        Expression.Property(wExpr, "TurtleVisible"), Expression.Constant(true));
                }
                else
                {
                    expression = Expression.Assign(
                        Expression.Property(wExpr, "TurtleVisible"), Expression.Constant(false));
                }

                RunType = ReturnType.Null;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }

        #endregion

        #region IMemberActionCall Members

        /// <summary>
        /// Any mode other than Show falls to the default branch and hides the turtle.
        /// </summary>
        public ActionTask ConvertToMemberCall()
        {
            expression = Expression.Constant(null, typeof(object[]));

            switch (mode)
            {
                case Mode.Show: return new ActionTask(aShow, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
                default: return new ActionTask(aHide, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
            }
        }

        #endregion
    }

    /// <summary>
    /// Query that reports whether the pen is down, accepting two PENDOWNP spellings and returning
    /// Bool.
    /// </summary>
    public sealed class IsPenDownStatement : LogoExpression, IMemberFunctionCall
    {

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
            Get = GetImplementation;

        #region Implementation

        static readonly int hashIsPenDown = TurtleCmdNames.PENDOWNP.GetHashCode();
        static readonly int hashIsPenDown1 = TurtleCmdNames.PENDOWNP1.GetHashCode();
        /// <summary>
        /// Boxed TurtlePenDown value for the member-call path.
        /// </summary>
        static readonly Func<Workspace, object[], object> f = (w, args) => w.TurtlePenDown;

        static IsPenDownStatement GetImplementation(
            TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new IsPenDownStatement(scan, parent, wExpr);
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

        IsPenDownStatement(
            TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.PENDOWNP;

            ParseFirstToken();
            // The shorter or alternate spelling is tested first, but the order does not change the
            // result.
            if (FirstToken.Hash == hashIsPenDown1 || FirstToken.Hash == hashIsPenDown)
            {
                expression = Expression.Property(wExpr, "TurtlePenDown");
                RunType = ReturnType.Bool;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }
        #endregion

        /// <summary>
        /// As with the other queries, no arguments are needed, so the argument array is null.
        /// </summary>
        public FunctionTask ConvertToMemberCall()
        {
            expression = Expression.Constant(null, typeof(object[]));
            return new FunctionTask(f, MemberCallMode.OnlyOnRemoteObject);
        }
    }

    /// <summary>
    /// One class serves both PENDOWN and PENUP, following the same mode pattern as
    /// SetVisibleStatement.
    /// </summary>
    public sealed class SetPenUpDownStatement : LogoExpression, IMemberActionCall
    {
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
            GetDown = GetDownImplementation, GetUp = GetUpImplementation;

        public enum Mode { Down, Up };

        #region Implementation

        static readonly int hashPenDown = TurtleCmdNames.PENDOWN.GetHashCode();
        static readonly int hashPd = TurtleCmdNames.PD.GetHashCode();
        static readonly int hashPenUp = TurtleCmdNames.PENUP.GetHashCode();
        static readonly int hashPu = TurtleCmdNames.PU.GetHashCode();

        /// <summary>
        /// Read later by ConvertToMemberCall to choose aPenDown or aPenUp.
        /// </summary>
        readonly Mode mode;

        static readonly Action<Workspace, object[]> aPenDown = (w, args) => w.TurtlePenDown = true;
        static readonly Action<Workspace, object[]> aPenUp = (w, args) => w.TurtlePenDown = false;

        static SetPenUpDownStatement GetDownImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new SetPenUpDownStatement(scan, parent, wExpr, Mode.Down);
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

        static SetPenUpDownStatement GetUpImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new SetPenUpDownStatement(scan, parent, wExpr, Mode.Up);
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

        /// <summary>
        /// Down mode accepts PENDOWN or PD, and Up mode accepts PENUP or PU. The Name is set to the
        /// long form.
        /// </summary>
        SetPenUpDownStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, Mode m)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            mode = m;

            int firstHash, secondHash;
            if (m == Mode.Down)
            {
                Name = TurtleCmdNames.PENDOWN;
                firstHash = hashPenDown; secondHash = hashPd;
            }
            else
            {
                Name = TurtleCmdNames.PENUP;
                firstHash = hashPenUp; secondHash = hashPu;
            }

            ParseFirstToken();

            // Both branches assign to TurtlePenDown, true for Down and false for Up, and produce
            // no value.
            if (FirstToken.Hash == secondHash || FirstToken.Hash == firstHash)
            {
                if (m == Mode.Down)
                {
                    expression =
                        Expression.Assign(
                            Expression.Property(wExpr, "TurtlePenDown"),
                            Expression.Constant(true));
                }
                else
                {
                    expression =
                        Expression.Assign(
                            Expression.Property(wExpr, "TurtlePenDown"),
                            Expression.Constant(false));
                }
                RunType = ReturnType.Null;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }

        #endregion

        /// <summary>
        /// Down maps to aPenDown, and every other mode maps to aPenUp.
        /// </summary>
        public ActionTask ConvertToMemberCall()
        {
            expression = Expression.Constant(null, typeof(object[]));

            switch (mode)
            {
                case Mode.Down: return new ActionTask(aPenDown, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
                default: return new ActionTask(aPenUp, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
            }
        }
    }

    /// <summary>
    /// Query for the current pen size. Its result type is Double.
    /// </summary>
    public sealed class PenSizeStatement : LogoExpression, IMemberFunctionCall
    {
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
            Get = GetImplementation;

        #region Implementation

        static readonly int hashPenSize = TurtleCmdNames.PENSIZE.GetHashCode();
        static readonly int hashPS = TurtleCmdNames.PS.GetHashCode();
        /// <summary>
        /// TurtlePenSize, boxed, for member calls.
        /// </summary>
        static readonly Func<Workspace, object[], object> f = (w, args) => w.TurtlePenSize;

        static PenSizeStatement GetImplementation(
            TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new PenSizeStatement(scan, parent, wExpr);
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

        PenSizeStatement(
            TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.PENSIZE;

            ParseFirstToken();
            if (FirstToken.Hash == hashPS || FirstToken.Hash == hashPenSize)
            {
                expression = Expression.Property(wExpr, "TurtlePenSize");
                // Marks the result as numeric so that callers can use it where a number is
                // expected.
                RunType = ReturnType.Double;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }

        #endregion

        public FunctionTask ConvertToMemberCall()
        {
            expression = Expression.Constant(null, typeof(object[]));
            return new FunctionTask(f, MemberCallMode.OnlyOnRemoteObject);
        }
    }

    /// <summary>
    /// SETPENSIZE / SETPS command. It parses one numeric input and assigns it to TurtlePenSize.
    /// </summary>
    public sealed class SetPenSizeStatement : LogoExpression, IMemberActionCall
    {
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
            Get = GetImplementation;

        #region Implementation

        static readonly int hashSetPS = TurtleCmdNames.SETPS.GetHashCode();
        static readonly int hashSetPenSize = TurtleCmdNames.SETPENSIZE.GetHashCode();

        /// <summary>
        /// The translated numeric input is kept because it is needed twice: in the direct
        /// assignment and again when ConvertToMemberCall packs it into the argument array.
        /// </summary>
        readonly Expression penSizeExpr;

        /// <summary>
        /// Reads the size from args[0]. The unboxing cast works only if the boxed value is exactly
        /// a double.
        /// </summary>
        static readonly Action<Workspace, object[]> a = (w, args) => w.TurtlePenSize = (double)args[0];

        static SetPenSizeStatement GetImplementation(
            TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new SetPenSizeStatement(scan, parent, wExpr);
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

        SetPenSizeStatement(
            TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.SETPENSIZE;

            ParseFirstToken();
            // Only after the command word has matched is the rest of the input parsed as its
            // argument.
            if (FirstToken.Hash == hashSetPS || FirstToken.Hash == hashSetPenSize)
            {
                // Parses the single input from mainInputScan, with this statement as its parent.
                LogoExpression e2 = ParseArgExpression(mainInputScan, this, wExpr);
                // A null result means no argument could be parsed, and the statement stops with
                // ExprFormat. The expression and penSizeExpr stay unset.
                if (e2 == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                // Make sure value is numeric.
                subexprList.Add(e2);
                // Extends the statement's span to the end of its argument, so parsing resumes
                // after the input.
                LastToken = e2.LastToken;
                End = LastToken;
                // When the argument is malformed or not numeric, the statement is marked incorrect
                // without a specific message, and no expression is built.
                if (!e2.IsCorrect || !IsNumValue(e2))
                {
                    IsCorrect = false;
                    return;
                }
                // Repeat-counter usage inside the argument is passed up to this statement.
                if (e2.RepCounting)
                {
                    RepCounting = true;
                }

                // Translate e2 into new expression.
                penSizeExpr = ParseNumValue(e2, wExpr);
                // Expression.Assign requires the value's type to match TurtlePenSize, so
                // ParseNumValue must produce that type.
                expression = Expression.Assign(
                    Expression.Property(wExpr, "TurtlePenSize"), penSizeExpr);
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }

        #endregion

        /// <summary>
        /// Replaces the assignment with a block that builds the argument array, so the size is
        /// computed locally and the delegate applies it.
        /// </summary>
        public ActionTask ConvertToMemberCall()
        {
            // A block-scoped variable lets the array be created, filled and then returned as the
            // block's value.
            var args = Expression.Variable(typeof(object[]), "args");
            // Creates an array of length 1, stores the boxed size at index 0, and ends with args
            // so that the array is what the block evaluates to.
            expression = Expression.Block(new[] { args },
                Expression.Assign(args, Expression.New(c_ObjectArray_int, Expression.Constant(1))),
                Expression.Call(args, m_Array_SetValue_o_int, Expression.Convert(penSizeExpr, typeof(object)), Expression.Constant(0)),
                args);
            // Uses the same call-mode flags as the other setters.
            return new ActionTask(a, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
        }
    }

    /// <summary>
    /// Query that returns the pen colour as a four-element array of R, G, B and A, each rescaled.
    /// </summary>
    public sealed class PenColorStatement : LogoExpression, IMemberFunctionCall
    {
        /// <summary>
        /// Maps a 0–255 channel onto a 0–100 scale. For example, 255 gives 100 and 51 gives 20.
        /// </summary>
        const double cScale = 100 / 255.0;

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
            Get = GetImplementation;

        #region Implementation

        static readonly int hashPenColor = TurtleCmdNames.PENCOLOR.GetHashCode();
        static readonly int hashPC = TurtleCmdNames.PC.GetHashCode();
        /// <summary>
        /// Member-call form. It builds the same R, G, B, A array as the expression tree, reading
        /// the colour once.
        /// </summary>
        static readonly Func<Workspace, object[], object> f =
            (w, args) => { var c = w.TurtlePenColor; return new LogoArray(cScale * c.R, cScale * c.G, cScale * c.B, cScale * c.A); };

        static PenColorStatement GetImplementation(
            TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new PenColorStatement(scan, parent, wExpr);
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

        PenColorStatement(
            TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.PENCOLOR;

            ParseFirstToken();
            if (FirstToken.Hash == hashPC || FirstToken.Hash == hashPenColor)
            {
                // The scale factor is a double constant, shared by all four multiplications.
                var s = Expression.Constant(cScale);

                // A block variable holds the colour so that TurtlePenColor is read once and all
                // four channels come from the same value.
                var c = Expression.Variable(typeof(LogoColor), "c");

                // Each channel is converted to double before multiplying, because
                // Expression.Multiply requires both operands to have the same type. The four
                // results feed the four-double LogoArray constructor in R, G, B, A order.
                expression =
                    Expression.Block(new[] { c },
                        Expression.Assign(c, Expression.Property(wExpr, "TurtlePenColor")),
                        Expression.New(LogoArray.c_Double4,
                            Expression.Multiply(s, Expression.Convert(Expression.Property(c, "R"), typeof(double))),
                            Expression.Multiply(s, Expression.Convert(Expression.Property(c, "G"), typeof(double))),
                            Expression.Multiply(s, Expression.Convert(Expression.Property(c, "B"), typeof(double))),
                            Expression.Multiply(s, Expression.Convert(Expression.Property(c, "A"), typeof(double)))
                            ));
                // Marks the result as an array. The base default was ReturnType.Null.
                RunType = ReturnType.Array;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }

        #endregion

        /// <summary>
        /// Like the other queries, it takes no inputs and leaves the array construction to the
        /// static delegate f.
        /// </summary>
        public FunctionTask ConvertToMemberCall()
        {
            expression = Expression.Constant(null, typeof(object[]));
            return new FunctionTask(f, MemberCallMode.OnlyOnRemoteObject);
        }
    }
}
