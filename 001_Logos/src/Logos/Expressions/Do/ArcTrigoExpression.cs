/*
 * Parses the inverse trigonometric keywords ASIN, ACOS and ATAN and their RADASIN, RADACOS and
 * RADATAN variants into LINQ expression nodes that yield a double. Six public delegates point at
 * small factories. Each factory fixes one function and one angle mode, calls the shared private
 * constructor, and turns any exception into a null result. The constructor checks the leading
 * token and parses one numeric argument. When that argument is constant, it folds the result to a
 * constant at once; otherwise it builds a call to the matching System.Math method. Degree mode
 * scales the radian result by 180/π, while radian mode returns it unchanged.
 */
using Logos.Expressions;
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;

namespace Logos
{
    /// <summary>
    /// Expression node for one inverse trigonometric call; instances are built only through the
    /// factory delegates because the constructor is private.
    /// </summary>
    public sealed class ArcTrigoStatement : LogoExpression
    {
        // ****************************
        // * ArcTrigo expression      *
        // ****************************
        //
        // ArcTrigo = ASIN / RADASIN / ACOS / RADACOS / ATAN / RADATAN
        // Nach     = ArcTrigo Expr'
        //
        // Intuitive meaning:
        // ==================
        // The intuitive meaning of an [ArcTrigo] expression is the computation of
        // its function values (double) for a single double parameter.

        static readonly double scaleToDeg = 180.0 / Math.PI;

        /// <summary>
        /// Selects which System.Math method and which keyword name the constructor uses.
        /// </summary>
        private enum Fn { ASin = 0, ACos = 1, ATan = 2 };
        /// <summary>
        /// Degree mode multiplies the radian result by scaleToDeg (about 57.2958); Radian mode
        /// leaves it as System.Math returns it.
        /// </summary>
        private enum Mode { Degree = 0, Radian = 1 };

        /// <summary>
        /// Entry points for the parser, one per keyword; each is a public, writable static field
        /// holding the matching factory below, so all six share one signature.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool,
                           LogoExpression> GetASinDeg = GetASinDegImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool,
                           LogoExpression> GetASinRad = GetASinRadImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool,
                           LogoExpression> GetACosDeg = GetACosDegImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool,
                           LogoExpression> GetACosRad = GetACosRadImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool,
                           LogoExpression> GetATanDeg = GetATanDegImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool,
                           LogoExpression> GetATanRad = GetATanRadImplementation;

        // Memoization of hash values
        private static readonly int hashASin    = MathNames.ASIN.GetHashCode();
        private static readonly int hashRadASin = MathNames.RADASIN.GetHashCode();
        private static readonly int hashACos    = MathNames.ACOS.GetHashCode();
        private static readonly int hashRadACos = MathNames.RADACOS.GetHashCode();
        private static readonly int hashATan    = MathNames.ATAN.GetHashCode();
        private static readonly int hashRadATan = MathNames.RADATAN.GetHashCode();

        /// <summary>
        /// Resolved once by reflection for the double overload; used only on the non-constant path,
        /// where the argument's value is unknown until the built tree runs.
        /// </summary>
        private static readonly MethodInfo m_ASin = typeof(Math).
                                     GetMethod("Asin", new Type[] { typeof(double) });
        private static readonly MethodInfo m_ACos = typeof(Math).
                                     GetMethod("Acos", new Type[] { typeof(double) });
        private static readonly MethodInfo m_ATan = typeof(Math).
                                     GetMethod("Atan", new Type[] { typeof(double) });

        /// <summary>
        /// Builds an ASIN node in degrees. Like the other five factories it wraps the constructor
        /// in a catch-all: a parse problem the constructor reports through Error still returns the
        /// node, whereas a thrown exception yields null.
        /// </summary>
        private static ArcTrigoStatement GetASinDegImplementation
                                        (TokenQueue scan, Parser parent, 
                                         ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new ArcTrigoStatement(scan, parent, wExpr, Fn.ASin, Mode.Degree);
            }
            catch
            {
                // Marks the shared buffer as stopped only when it is still correct, so an error
                // already recorded there is not overwritten.
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private static ArcTrigoStatement GetASinRadImplementation
                                        (TokenQueue scan, Parser parent, 
                                         ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new ArcTrigoStatement(scan, parent, wExpr, Fn.ASin, Mode.Radian);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private static ArcTrigoStatement GetACosDegImplementation
                                        (TokenQueue scan, Parser parent, 
                                         ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new ArcTrigoStatement(scan, parent, wExpr, Fn.ACos, Mode.Degree);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private static ArcTrigoStatement GetACosRadImplementation
                                        (TokenQueue scan, Parser parent, 
                                         ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new ArcTrigoStatement(scan, parent, wExpr, Fn.ACos, Mode.Radian);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private static ArcTrigoStatement GetATanDegImplementation
                                        (TokenQueue scan, Parser parent, 
                                         ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new ArcTrigoStatement(scan, parent, wExpr, Fn.ATan, Mode.Degree);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private static ArcTrigoStatement GetATanRadImplementation
                                        (TokenQueue scan, Parser parent, 
                                         ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new ArcTrigoStatement(scan, parent, wExpr, Fn.ATan, Mode.Radian);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        /// <summary>
        /// Parses one keyword and its argument. The switch first fixes the expected keyword, its
        /// hash and the Math method; the rest checks the token, parses the argument and builds
        /// either a folded constant or a call expression. Failures set Error or IsCorrect and
        /// return early, leaving the node without an expression.
        /// </summary>
        private ArcTrigoStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr,
                                  Fn function = Fn.ASin, Mode mode = Mode.Degree)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;

            // Stays 0 only if function lies outside the enum; every declared Fn value overwrites
            // it below.
            int hashCmp = 0;
            MethodInfo meth = null;

            switch (function)
            {
                case Fn.ASin:
                    if (mode == Mode.Degree)
                    {
                        Name = MathNames.ASIN;
                        hashCmp = hashASin;
                    }
                    else
                    {
                        Name = MathNames.RADASIN;
                        hashCmp = hashRadASin;
                    }
                    meth = m_ASin;
                    break;
                case Fn.ACos:
                    if (mode == Mode.Degree)
                    {
                        Name = MathNames.ACOS;
                        hashCmp = hashACos;
                    }
                    else
                    {
                        Name = MathNames.RADACOS;
                        hashCmp = hashRadACos;
                    }
                    meth = m_ACos;
                    break;
                case Fn.ATan:
                    if (mode == Mode.Degree)
                    {
                        Name = MathNames.ATAN;
                        hashCmp = hashATan;
                    }
                    else
                    {
                        Name = MathNames.RADATAN;
                        hashCmp = hashRadATan;
                    }
                    meth = m_ATan;
                    break;
            }
            // The first token must match the memoized hash of the name chosen above, so the
            // factory's mode decides which spelling is accepted.
            ParseFirstToken();            
            if (FirstToken.Hash == hashCmp)
            {
                // try parsing the argument, must be numerical
                LogoExpression numExpr = ParseArgExpression(mainInputScan, this, wExpr, 
                                                            false, default(CancellationToken),
                                                            FnCallMode.Call, "arg");
                // A missing argument is reported as a format error rather than as an unexpected
                // token.
                if (numExpr == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                // The node's span is widened to end at the argument's last token.
                LastToken = numExpr.LastToken;

                // add to subexprList and wait for Compile()
                subexprList.Add(numExpr);

                // The argument stays in subexprList even when rejected here; only IsCorrect is
                // cleared, and no Error text is set at this level.
                if (!numExpr.IsCorrect || !IsNumValue(numExpr))
                {
                    IsCorrect = false;
                    return;
                }

                // Copies the argument's RepCounting value unchanged.
                RepCounting = numExpr.RepCounting;

                // parse constant
                if (numExpr.IsConstant)
                {
                    double val;
                    // If the constant cannot be read as a double, the node is flagged incorrect
                    // and no expression is built.
                    if (!ParseNumConst(numExpr, out val))
                    {
                        IsCorrect = false;
                        return;
                    }

                    // Folds the call at parse time. For an out-of-range ASIN or ACOS argument such
                    // as 1.5, Math returns NaN, and that NaN is stored as the constant.
                    switch (function)
                    {
                        case Fn.ASin:
                            ConstValue = Math.Asin(val);
                            break;
                        case Fn.ACos:
                            ConstValue = Math.Acos(val);
                            break;
                        case Fn.ATan:
                            ConstValue = Math.Atan(val);
                            break;
                    }
                    // Example: ASIN 0.5 gives Math.Asin(0.5) ≈ 0.5236 radians, times scaleToDeg ≈
                    // 57.2958 gives about 30; RADASIN 0.5 keeps 0.5236.
                    if (mode == Mode.Degree)
                        ConstValue = (double)ConstValue * scaleToDeg;
                    // The folded value is wrapped as a typed double constant so the node compiles
                    // like any runtime result.
                    expression = Expression.Constant(ConstValue, typeof(double));
                    IsConstant = true;
                }
                else
                {
                    // Gets the argument as an expression tree; it is passed straight to the double
                    // overload of the Math method.
                    Expression expr = ParseNumValue(numExpr, wExpr);

                    expression = Expression.Call(meth, expr);
                    // In degree mode the call result is multiplied by scaleToDeg, mirroring the
                    // constant path, so ATAN x evaluates to Atan(x)·180/π at runtime.
                    if (mode == Mode.Degree)
                        expression = Expression.Multiply(expression,
                                                         (Expression.Constant(scaleToDeg,
                                                                              typeof(double)))
                                                        );
                }

                // this is a numeration
                RunType = ReturnType.Double;
                // End marks where this expression stops in the token stream, taken from the
                // argument's last token.
                End = LastToken;
            }
            // token with wrong name or not 'symbol'
            else
            {
                // Reached when the leading token's hash differs from the expected one; no argument
                // is parsed.
                Error = ParserMessages.UnexpectedToken;
                return;
            }
        }
    }
}
