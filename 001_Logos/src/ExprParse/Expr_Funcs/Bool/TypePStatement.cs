/*
 * Builds, at parse time, a boolean LINQ expression that tells whether one LOGO argument is a list,
 * property list, array, turtle, function, image or timer. Each of seven static delegates fixes a
 * Mode and calls the shared constructor. The constructor maps that Mode to two accepted keyword
 * hashes, a CLR type and a static return type, then reads the keyword and one argument. When the
 * argument's static type already decides the answer, the result is a constant. Only a Var argument
 * gets a type test at run time.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;

namespace Logos
{
    /// <summary>
    /// The LISTP statement (also handles other type-P statements).
    /// </summary>
    public sealed class TypePStatement : LogoExpression
    {
        #region constructor

        /// <summary>
        /// The instance delegate for the reflection.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetListP = GetListPImplementation;
        /// <summary>
        /// Each delegate below has the same signature as GetListP and reaches the same constructor
        /// with a different Mode. The parser can therefore bind every keyword to its own entry
        /// point.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetPListP = GetPListPImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetArrayP = GetArrayPImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetTurtleP = GetTurtlePImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetFuncP = GetFuncPImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetImageP = GetImagePImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetTimerP = GetTimerPImplementation;

        /// <summary>
        /// Creates a new statement instance.
        /// </summary>
        /// <param name="scan">The queue with the input.</param>
        /// <param name="parent">The parent parser.</param>
        /// <param name="wExpr">The output writer of the statement.</param>
        /// <returns>
        /// The new LOGO language statement; null if no LOGO language statement exists at the 
        /// current position.
        /// </returns>
        private static TypePStatement GetListPImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            // An exception thrown while parsing is caught here. A parse failure that does not
            // throw still returns the instance with Error set, so callers must check IsCorrect as
            // well as null.
            try { return new TypePStatement(scan, parent, wExpr, Mode.List); }
            catch
            {
                // ParserStopped is written only while the buffer is still marked correct, so an
                // earlier and more specific error message is kept.
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                // Null tells the caller that no statement could be built at the current position.
                return null;
            }
        }
        /// <summary>
        /// Same pattern as GetListPImplementation, for property lists, which are tested at run time
        /// as LogoDictionary.
        /// </summary>
        private static TypePStatement GetPListPImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new TypePStatement(scan, parent, wExpr, Mode.PList); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }
        private static TypePStatement GetArrayPImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new TypePStatement(scan, parent, wExpr, Mode.Array); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }
        /// <summary>
        /// Same pattern for turtles; the run-time test uses TurtleControl.
        /// </summary>
        private static TypePStatement GetTurtlePImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new TypePStatement(scan, parent, wExpr, Mode.Turtle); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }
        private static TypePStatement GetFuncPImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new TypePStatement(scan, parent, wExpr, Mode.Func); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }
        private static TypePStatement GetImagePImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new TypePStatement(scan, parent, wExpr, Mode.Image); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }
        /// <summary>
        /// Same pattern for timers; the run-time test uses TimerControl.
        /// </summary>
        private static TypePStatement GetTimerPImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new TypePStatement(scan, parent, wExpr, Mode.Timer); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        /// <summary>
        /// The private constructor.
        /// </summary>
        /// <param name="scan">The queue with the input.</param>
        /// <param name="parent">The parent parser.</param>
        /// <param name="wExpr">The output writer of the statement.</param>
        private TypePStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, Mode m)
            : base(scan, parent, LogoExpression.ReturnType.Null)
        {
            this.Class = UiClass.Keyword;

            // The switch fills these four values from m, and everything after it depends on them.
            // The two hashes accept either spelling of the keyword. rtype is the static type that
            // answers true at parse time, and type is the run-time check for Var arguments.
            int hash1 = 0, hash2 = 0;
            Type type = null;
            ReturnType rtype = ReturnType.Null;

            // Set the identifier and check depending on the mode:
            switch (m)
            {
                case Mode.List:
                    this.Name = Keywords.LISTP;
                    hash1 = TypePStatement.hashListP;
                    hash2 = TypePStatement.hashListP1;
                    type = typeof(LogoList);
                    rtype = ReturnType.List;
                    break;
                case Mode.PList:
                    this.Name = Keywords.PLISTP;
                    hash1 = TypePStatement.hashPListP;
                    hash2 = TypePStatement.hashPListP1;
                    type = typeof(LogoDictionary);
                    rtype = ReturnType.PList;
                    break;
                case Mode.Array:
                    this.Name = Keywords.ARRAYP;
                    hash1 = TypePStatement.hashArrayP;
                    hash2 = TypePStatement.hashArrayP1;
                    type = typeof(LogoArray);
                    rtype = ReturnType.Array;
                    break;
                case Mode.Turtle:
                    this.Name = Keywords.TURTLEP;
                    hash1 = TypePStatement.hashTurtleP;
                    hash2 = TypePStatement.hashTurtleP1;
                    type = typeof(TurtleControl);
                    rtype = ReturnType.Turtle;
                    break;
                case Mode.Func:
                    this.Name = Keywords.FUNCP;
                    hash1 = TypePStatement.hashFuncP;
                    hash2 = TypePStatement.hashFuncP1;
                    type = typeof(Function);
                    rtype = ReturnType.Function;
                    break;
                case Mode.Image:
                    this.Name = Keywords.IMAGEP;
                    hash1 = TypePStatement.hashImageP;
                    hash2 = TypePStatement.hashImageP1;
                    type = typeof(LogoImage);
                    rtype = ReturnType.Image;
                    break;
                case Mode.Timer:
                    this.Name = Keywords.TIMERP;
                    hash1 = TypePStatement.hashTimerP;
                    hash2 = TypePStatement.hashTimerP1;
                    type = typeof(TimerControl);
                    rtype = ReturnType.Timer;
                    break;
            }

            // Read statement name and check that the first token is the correct identifier
            this.ParseFirstToken();
            // Either spelling of the keyword passes, for example the hash of LISTP or of LISTP1 in
            // List mode. Any other first token falls through to UnexpectedToken.
            if (this.FirstToken.Hash == hash1 || this.FirstToken.Hash == hash2)
            {
                // Read the next argument:
                LogoExpression e = ParseArgExpression(
                    this.mainInputScan,
                    this,
                    wExpr,
                    false,
                    default(CancellationToken),
                    FnCallMode.Call,
                    "arg");
                // Null means no argument expression could be parsed at all. The format error is
                // put on this statement because there is no argument to carry it.
                if (e == null)
                {
                    this.Error = ParserMessages.ExprFormat;
                    return;
                }

                // Check and return type:
                this.subexprList.Add(e);
                // LastToken and End are set before the correctness checks, so even a failed
                // statement spans the argument's tokens.
                this.LastToken = e.LastToken;
                this.End = this.LastToken;
                // An incorrect argument already holds its own message, so this statement is only
                // flagged and gets no message of its own.
                if (!e.IsCorrect) { this.IsCorrect = false; return; }
                // A missing value or a line end is reported on the argument, not on this
                // statement. This statement's RunType then stays Null.
                if (e.RunType == ReturnType.Null)
                { e.Error = ParserMessages.ExpectedValue; return; }
                if (e.RunType == ReturnType.Newline)
                { e.Error = ParserMessages.UnexpectedEnd; return; }

                // Check for the repeat counter function; overrides this function.
                this.RepCounting = e.RepCounting;

                // The static type decides here. For example, in Array mode an argument typed Array
                // folds to a constant true, with no work at run time.
                if (e.RunType == rtype)
                {
                    this.expression = Expression.Constant(true, typeof(bool));
                    this.ConstValue = true;
                    this.IsConstant = true;
                }
                else if (e.RunType == ReturnType.Var)
                {
                    // A Var value is only known at run time, so it is held as object for the type
                    // test.
                    ParameterExpression varExpr = Expression.Variable(typeof(object), "var");
                    List<Expression> list = new List<Expression>();
                    list.Add(Expression.Assign(varExpr, e.Expr));
                    // On-demand values are resolved before the test, so the test sees the produced
                    // value and not its pending form.
                    list.Add(LogoExpression.ProcessPromise(varExpr)); // process on demand expressions.
                    // This guard is added only when the argument can output a block.
                    if (e.CanOutputBlock) list.Add(LogoExpression.ThrowIfOutputReq(wExpr, e));
                    // The null guard comes before the type test, so a null value is routed through
                    // ThrowIfNull instead of simply reaching the test.
                    list.Add(LogoExpression.ThrowIfNull(varExpr, wExpr, e));
                    // The test is the last item in the block, so its result is the block's value.
                    // For example, a Var holding a LogoList in List mode gives true, and any other
                    // value gives false.
                    list.Add(Expression.TypeIs(
                        varExpr,
                        type));

                    this.expression = Expression.Block(
                        typeof(bool),
                        new ParameterExpression[] { varExpr },
                        list);
                }
                else
                {
                    // Any other static type folds to a constant false, for example Double in List
                    // mode. The argument's expression is not part of the result.
                    this.expression = Expression.Constant(false, typeof(bool));
                    this.ConstValue = false;
                    this.IsConstant = true;
                }

                // Set RunType:
                this.RunType = ReturnType.Bool;
                // Only this success path sets RunType to Bool.
                return;
            }
            this.Error = ParserMessages.UnexpectedToken;
        }
        #endregion
        #region private members

        /// <summary>
        /// Hashcodes of the identifiers.
        /// </summary>
        private static readonly int
            hashListP = Keywords.LISTP.GetHashCode(),
            hashListP1 = Keywords.LISTP1.GetHashCode(),
            hashArrayP = Keywords.ARRAYP.GetHashCode(),
            hashArrayP1 = Keywords.ARRAYP1.GetHashCode(),
            hashPListP = Keywords.PLISTP.GetHashCode(),
            hashPListP1 = Keywords.PLISTP1.GetHashCode(),
            hashTurtleP = Keywords.TURTLEP.GetHashCode(),
            hashTurtleP1 = Keywords.TURTLEP1.GetHashCode(),
            hashFuncP = Keywords.FUNCP.GetHashCode(),
            hashFuncP1 = Keywords.FUNCP1.GetHashCode(),
            hashImageP = Keywords.IMAGEP.GetHashCode(),
            hashImageP1 = Keywords.IMAGEP1.GetHashCode(),
            hashTimerP = Keywords.TIMERP.GetHashCode(),
            hashTimerP1 = Keywords.TIMERP1.GetHashCode();

        /// <summary>
        /// The expected expression mode.
        /// </summary>
        private enum Mode
        {
            /// <summary>
            /// Each member selects one keyword pair, one CLR type and one static return type in the
            /// constructor's switch.
            /// </summary>
            List,
            PList,
            Array,
            Turtle,
            Func,
            Image,
            Timer
        }
        #endregion
    }
}
