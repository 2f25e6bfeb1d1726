/*
 * Parses the keywords SIN, COS, TAN and ATAN and their RAD-prefixed variants into LINQ expression
 * nodes that yield a double. Eight public delegates point at factories. Each factory fixes one
 * function and one angle mode, calls the private constructor, and turns any exception into null.
 * The constructor checks the leading token against the expected name's hash and parses one numeric
 * argument. It then either folds a constant at parse time or builds a call to the System.Math
 * method. In degree mode SIN, COS and TAN convert their argument from degrees by multiplying by
 * π/180, whereas ATAN converts its result by dividing by π/180.
 */
using Logos.Expressions;
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;

namespace Logos
{
    /// <summary>
    /// Expression node for one trigonometric call, including ATAN, which ArcTrigoStatement also
    /// handles under the same keyword names; built only through the factory delegates.
    /// </summary>
    public sealed class TrigoStatement : LogoExpression
    {
        // *************************
        // * Trigo expression      *
        // *************************
        //
        // Trigo = SIN / RADSIN / COS / RADCOS / TAN / RADTAN / 
        //         ATAN / RADATAN
        // Nach  = Trigo Expr'
        //
        // Intuitive meaning:
        // ==================
        // The intuitive meaning of a [Trigo] expression is the computation of
        // its function values (double) for a single double parameter.

        static readonly double scaleToRad = Math.PI / 180.0;

        /// <summary>
        /// ATan differs from the other three: its degree conversion applies to the result, not to
        /// the argument.
        /// </summary>
        private enum Fn { Sin = 0, Cos = 1, Tan = 2, ATan = 3 };
        /// <summary>
        /// Degree mode treats the argument of Sin, Cos and Tan as degrees and reports the ATan
        /// result in degrees; Radian mode passes values straight to System.Math.
        /// </summary>
        private enum Mode { Degree = 0, Radian = 1 };

        /// <summary>
        /// One writable public delegate per keyword, all with the same signature; each factory
        /// forwards scan, parent and wExpr and fixes the function and mode itself.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool,
                           LogoExpression> GetSinDeg = GetSinDegImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool,
                           LogoExpression> GetSinRad = GetSinRadImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool,
                           LogoExpression> GetCosDeg = GetCosDegImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool,
                           LogoExpression> GetCosRad = GetCosRadImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool,
                           LogoExpression> GetTanDeg = GetTanDegImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool,
                           LogoExpression> GetTanRad = GetTanRadImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool,
                           LogoExpression> GetATanDeg = GetATanDegImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool,
                           LogoExpression> GetATanRad = GetATanRadImplementation;

        // Memoization of hash values
        private static readonly int hashSin    = MathNames.SIN.GetHashCode();
        private static readonly int hashRadSin = MathNames.RADSIN.GetHashCode();
        private static readonly int hashCos    = MathNames.COS.GetHashCode();
        private static readonly int hashRadCos = MathNames.RADCOS.GetHashCode();
        private static readonly int hashTan    = MathNames.TAN.GetHashCode();
        private static readonly int hashRadTan = MathNames.RADTAN.GetHashCode();
        /// <summary>
        /// The ATAN hashes come from the same MathNames entries as in ArcTrigoStatement, so both
        /// classes expect the same leading tokens.
        /// </summary>
        private static readonly int hashATan    = MathNames.ATAN.GetHashCode();
        private static readonly int hashRadATan = MathNames.RADATAN.GetHashCode();

        /// <summary>
        /// Looked up once per type for the double overload; only the non-constant path uses them,
        /// chosen through meth in the constructor.
        /// </summary>
        private static readonly MethodInfo m_Sin = typeof(Math).
                                     GetMethod("Sin", new Type[] { typeof(double) });
        private static readonly MethodInfo m_Cos = typeof(Math).
                                     GetMethod("Cos", new Type[] { typeof(double) });
        private static readonly MethodInfo m_Tan = typeof(Math).
                                     GetMethod("Tan", new Type[] { typeof(double) });
        private static readonly MethodInfo m_ATan = typeof(Math).
                                   GetMethod("Atan", new Type[] { typeof(double) });

        /// <summary>
        /// Builds a SIN node in degrees. All eight factories share this shape: errors the
        /// constructor records through Error still return the node, while any thrown exception
        /// returns null.
        /// </summary>
        private static TrigoStatement GetSinDegImplementation
                                        (TokenQueue scan, Parser parent, 
                                         ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new TrigoStatement(scan, parent, wExpr, Fn.Sin, Mode.Degree);
            }
            catch
            {
                // Sets ParserStopped only on a buffer that is still correct, so an earlier, more
                // specific error survives.
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                // Null tells the caller that no node was produced.
                return null;
            }
        }

        private static TrigoStatement GetSinRadImplementation
                                        (TokenQueue scan, Parser parent, 
                                         ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new TrigoStatement(scan, parent, wExpr, Fn.Sin, Mode.Radian);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private static TrigoStatement GetCosDegImplementation
                                        (TokenQueue scan, Parser parent, 
                                         ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new TrigoStatement(scan, parent, wExpr, Fn.Cos, Mode.Degree);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private static TrigoStatement GetCosRadImplementation
                                        (TokenQueue scan, Parser parent, 
                                         ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new TrigoStatement(scan, parent, wExpr, Fn.Cos, Mode.Radian);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private static TrigoStatement GetTanDegImplementation
                                        (TokenQueue scan, Parser parent, 
                                         ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new TrigoStatement(scan, parent, wExpr, Fn.Tan, Mode.Degree);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private static TrigoStatement GetTanRadImplementation
                                        (TokenQueue scan, Parser parent, 
                                         ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new TrigoStatement(scan, parent, wExpr, Fn.Tan, Mode.Radian);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        /// <summary>
        /// The ATAN factories exist here as well as in ArcTrigoStatement; the constant results
        /// match up to rounding, because dividing by π/180 and multiplying by 180/π are the same
        /// scaling.
        /// </summary>
        private static TrigoStatement GetATanDegImplementation
                                        (TokenQueue scan, Parser parent,
                                         ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new TrigoStatement(scan, parent, wExpr, Fn.ATan, Mode.Degree);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private static TrigoStatement GetATanRadImplementation
                                        (TokenQueue scan, Parser parent,
                                         ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new TrigoStatement(scan, parent, wExpr, Fn.ATan, Mode.Radian);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        /// <summary>
        /// Shares its flow with the ArcTrigoStatement constructor: pick name, hash and method,
        /// check the first token, parse a numeric argument, then fold or build a call. The default
        /// parameter values are never relied on, since every factory passes both function and mode.
        /// </summary>
        private TrigoStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr,
                               Fn function = Fn.Sin, Mode mode = Mode.Degree)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;

            // Left at 0 only for an Fn outside the enum; each declared case sets it.
            int hashCmp = 0;
            MethodInfo meth = null;

            switch (function)
            {
                case Fn.Sin:
                    if (mode == Mode.Degree)
                    {
                        Name = MathNames.SIN;
                        hashCmp = hashSin;
                    }
                    else
                    {
                        Name = MathNames.RADSIN;
                        hashCmp = hashRadSin;
                    }
                    meth = m_Sin;
                    break;
                case Fn.Cos:
                    if (mode == Mode.Degree)
                    {
                        Name = MathNames.COS;
                        hashCmp = hashCos;
                    }
                    else
                    {
                        Name = MathNames.RADCOS;
                        hashCmp = hashRadCos;
                    }
                    meth = m_Cos;
                    break;
                case Fn.Tan:
                    if (mode == Mode.Degree)
                    {
                        Name = MathNames.TAN;
                        hashCmp = hashTan;
                    }
                    else
                    {
                        Name = MathNames.RADTAN;
                        hashCmp = hashRadTan;
                    }
                    meth = m_Tan;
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

            // ParseFirstToken fills FirstToken; only its hash is compared, so the mode picked by
            // the factory decides which spelling, SIN or RADSIN, is accepted.
            ParseFirstToken();            
            if (FirstToken.Hash == hashCmp)
            {
                // try parsing the argument, must be numerical
                LogoExpression numExpr = ParseArgExpression(mainInputScan, this, wExpr, 
                                                            false, default(CancellationToken),
                                                            FnCallMode.Call, "arg");
                // A missing argument is reported as a format error.
                if (numExpr == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                // Extends this node's span to the argument's end.
                LastToken = numExpr.LastToken;

                // add to subexprList and wait for Compile()
                subexprList.Add(numExpr);

                // A non-numeric or faulty argument only clears IsCorrect; it has already been
                // added to subexprList above.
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
                    // An unreadable constant leaves the node incorrect and without an expression.
                    if (!ParseNumConst(numExpr, out val))
                    {
                        IsCorrect = false;
                        return;
                    }

                    // Example for the degree branch: SIN 30 becomes Math.Sin(30 × 0.0174533) =
                    // Math.Sin(0.5236) ≈ 0.5, while RADSIN 30 is Math.Sin(30) ≈ -0.988.
                    switch (function)
                    {
                        case Fn.Sin:
                            ConstValue = (mode == Mode.Degree) ? 
                                                  Math.Sin(scaleToRad * val) : Math.Sin(val);
                            break;
                        case Fn.Cos:
                            ConstValue = (mode == Mode.Degree) ? 
                                                  Math.Cos(scaleToRad * val) : Math.Cos(val);
                            break;
                        case Fn.Tan:
                            // TAN 90 in degrees does not fail: π/2 is not exact in double, so
                            // Math.Tan returns a very large finite value.
                            ConstValue = (mode == Mode.Degree) ? 
                                                  Math.Tan(scaleToRad * val) : Math.Tan(val);
                            break;
                        case Fn.ATan:
                            // ATAN converts the result instead: ATAN 1 is Math.Atan(1) ≈ 0.7854
                            // radians, and dividing by 0.0174533 gives about 45 degrees.
                            ConstValue = (mode == Mode.Degree) ?
                                                  Math.Atan(val) / scaleToRad : Math.Atan(val);
                            break;
                    }
                    // Stored as a typed double constant so the folded node compiles like a runtime
                    // one.
                    expression = Expression.Constant(ConstValue, typeof(double));
                    IsConstant = true;
                }
                else
                {
                    // Gets the argument as an expression tree for the double overload of the
                    // chosen Math method.
                    Expression expr = ParseNumValue(numExpr, wExpr);

                    // ATAN is called first and, in degree mode, its result is divided by
                    // scaleToRad. In degree mode Sin, Cos and Tan instead multiply the argument by
                    // scaleToRad inside the call, and in radian mode they take the argument as is,
                    // matching the constant branch.
                    if (function == Fn.ATan)
                    {
                        expression = Expression.Call(meth, expr);
                        // Degree ATAN divides by the scaleToRad constant, the runtime counterpart
                        // of Math.Atan(val) / scaleToRad.
                        if (mode == Mode.Degree)
                            expression = Expression.Divide(expression,
                                                           Expression.Constant(scaleToRad,
                                                                               typeof(double)));
                    }
                    else if (mode == Mode.Degree)
                        expression = Expression.Call(meth, Expression.Multiply
                                                            (expr,
                                                             Expression.Constant(scaleToRad, 
                                                                                 typeof(double))));
                    else
                        expression = Expression.Call(meth, expr);
                }

                // this is a numeration
                RunType = ReturnType.Double; 
                // End is taken from the argument's last token, so the node covers the keyword and
                // its whole argument.
                End = LastToken;
            }
            // token with wrong name or not 'symbol'
            else
            {
                // A leading token whose hash differs from the expected name ends parsing here,
                // before any argument is read.
                Error = ParserMessages.UnexpectedToken;
                return;
            }
        }
    }
}
