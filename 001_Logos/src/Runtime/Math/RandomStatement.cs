/*
 * Keeps a pool of System.Random instances for compiled Logo code to draw from. The pool's size is
 * the smallest power of two not below the processor count, and each instance is seeded from the
 * previous one. Every draw takes one lock on the pool array, uses the slot at idx and advances idx
 * cyclically. The Int, Uniform and Gauss primitives share one constructor, which parses one or two
 * numeric operands and emits a call to NextInt, NextDouble or NextGauss. With one operand, the
 * first parameter defaults to 0. Rerandom rebuilds the whole chain from a given seed, so the same
 * seed and call order give the same values.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Threading;

namespace Logos
{
    public sealed class RandomStatement : LogoExpression
    {
        private enum Mode : int { Int, Uniform, Gauss }
        private static readonly Random[] rslots;
        private static readonly int kSlots;
        /// <summary>
        /// kSlots is a power of two, so masking with kSlots - 1 wraps the index. For example, (7 +
        /// 1) &amp; 7 gives 0.
        /// </summary>
        private static readonly int kMask;
        /// <summary>
        /// Each draw sets random to rslots[idx], the slot the next draw will use.
        /// </summary>
        private static Random random;
        /// <summary>
        /// Next slot to draw from. It is read and advanced only under the lock on rslots.
        /// </summary>
        private static int idx = 0;

        static RandomStatement()
        {
            kSlots = 1;
            // Example: with 6 processors, kSlots doubles 1, 2, 4, 8 and stops at 8, giving kMask
            // 7.
            while (Environment.ProcessorCount > kSlots)
            {
                kSlots *= 2;
            }
            kMask = kSlots - 1;

            rslots = new Random[kSlots];
            rslots[0] = new Random();
            for (int i = 1; i < rslots.Length; ++i)
            {
                // Each generator is seeded with the first value of the one before it, so the whole
                // pool derives from the first slot's seed.
                rslots[i] = new Random(rslots[i - 1].Next());
            }
            random = rslots[0];
            idx = 0;
        }

        /// <summary>
        /// Rebuilds every slot with the same seed chaining as the static constructor, but starting
        /// from the caller's seed. It also resets idx to 0, so the draw order afterwards depends
        /// only on the seed.
        /// </summary>
        public static void Rerandom(int seed)
        {
            // The outer lock on rslots is what keeps the draw methods out, since they take only
            // that lock.
            lock (rslots)
            {
                lock (rslots[0])
                {
                    rslots[0] = new Random(seed);
                    seed = rslots[0].Next();
                }
                for (int i = 1; i < rslots.Length; ++i)
                {
                    lock (rslots[i])
                    {
                        rslots[i] = new Random(seed);
                        seed = rslots[i].Next();
                    }
                }
                random = rslots[0];
                idx = 0;
            }
        }

        /// <summary>
        /// Returns a value in [0, r) from the current slot, then rotates to the next slot. An r of
        /// 0 or less returns 0 without drawing or rotating.
        /// </summary>
        public static int Next(int r)
        {
            if (r > 0)
            {
                int rt;
                lock (rslots)
                {
                    int i = idx;
                    idx = (idx + 1) & kMask;
                    random = rslots[idx];
                    rt = rslots[i].Next(r);
                }
                return rt;
            }
            else return 0;
        }

        /// <summary>
        /// Random.Next(p0, p1) excludes p1, so the one-operand form with 6 gives NextInt(0, 6), a
        /// whole number from 0 to 5. When p0 &gt;= p1, p0 is returned without drawing.
        /// </summary>
        public static double NextInt(int p0, int p1)
        {
            if (p0 < p1)
            {
                double rt;
                lock (rslots)
                {
                    int i = idx;
                    idx = (idx + 1) & kMask;
                    random = rslots[idx];
                    rt = (double)rslots[i].Next(p0, p1);
                }
                return rt;
            }
            else return p0;
        }

        /// <summary>
        /// Scales a uniform draw in [0, 1) onto [p0, p1). For example, p0 2, p1 5 and a draw of 0.5
        /// give 3 × 0.5 + 2 = 3.5. When p0 &gt;= p1, p0 is returned unchanged.
        /// </summary>
        public static double NextDouble(double p0, double p1)
        {
            if (p0 < p1)
            {
                double rt;
                lock (rslots)
                {
                    int i = idx;
                    idx = (idx + 1) & kMask;
                    random = rslots[idx];
                    rt = (p1 - p0) * rslots[i].NextDouble() + p0;
                }
                return rt;
            }
            else return p0;
        }

        public static double NextGauss(double mu, double sigma)
        {
            double _u1, _u2;
            lock (rslots)
            {
                int i = idx;
                idx = (idx + 1) & kMask;
                random = rslots[idx];
                // Both uniforms come from the same slot within one lock, so a single normal draw
                // always consumes exactly one slot rotation.
                _u1 = rslots[i].NextDouble();
                _u2 = rslots[i].NextDouble();
            }
            // Box–Muller transform, keeping only the sine branch. The result is narrowed to float
            // before being scaled by sigma and shifted by mu.
            double _z1 = Math.Sqrt(-2.0 * Math.Log(_u1)) * Math.Sin(2.0 * Math.PI * _u2);
            return mu + sigma * (float)_z1;
        }

        /// <summary>
        /// One factory per mode; all three delegates build the same class and differ only in the
        /// Mode passed.
        /// </summary>
        public static System.Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetInt = GetIntImplementation;

        private static RandomStatement GetIntImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new RandomStatement(scan, parent, wExpr, Mode.Int, enclosed);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        public static System.Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetUnif = GetUnifImplementation;

        private static RandomStatement GetUnifImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new RandomStatement(scan, parent, wExpr, Mode.Uniform, enclosed);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        public static System.Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetGauss = GetGaussImplementation;

        private static RandomStatement GetGaussImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new RandomStatement(scan, parent, wExpr, Mode.Gauss, enclosed);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }

        private RandomStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, Mode m, bool enclosed)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            // fn names the static draw method that is looked up by reflection when the call is
            // emitted below.
            string fn = string.Empty;
            double defRandom = 0.0;
            switch (m)
            {
                case Mode.Int: Name = Expressions.MathNames.RANDOM; fn = "NextInt"; break;
                case Mode.Uniform: Name = Expressions.MathNames.RUNIF; fn = "NextDouble"; break;
                case Mode.Gauss: Name = Expressions.MathNames.RNORM; fn = "NextGauss"; break;
            }

            ParseFirstToken();
            // These primitives are matched by identifier class and lower-cased text, not by a
            // precomputed hash.
            if (FirstToken.Class == Token.TClass.Identifier && FirstToken.CodeLower == Name)
            {
                LogoExpression arg2 = null;
                LogoExpression arg = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");
                if (arg == null)
                {
                    Error = ParserMessages.ExprFormat; return;
                }
                LastToken = arg.LastToken;
                subexprList.Add(arg);
                if (!arg.IsCorrect || !LogoExpression.IsNumValue(arg))
                {
                    IsCorrect = false; return;
                }
                RepCounting = arg.RepCounting;
                Expression e1;
                Expression e2;

                // In the two-operand form, the first operand moves to arg2 and becomes the lower
                // bound or mean. The second becomes the upper bound or sigma.
                if (enclosed && mainInputScan.Count > 0)
                {
                    arg2 = arg;
                    arg = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");
                    if (arg == null)
                    {
                        Error = ParserMessages.ExprFormat; return;
                    }
                    LastToken = arg.LastToken;
                    subexprList.Add(arg);
                    if (!arg.IsCorrect || !LogoExpression.IsNumValue(arg))
                    {
                        IsCorrect = false; return;
                    }
                    RepCounting |= arg.RepCounting;
                    switch (m)
                    {
                        case Mode.Int:
                            {
                                // NextInt takes int parameters, so Int mode converts both operands
                                // to int. The other modes pass doubles.
                                e1 = LogoExpression.ParseIntValue(arg2, wExpr);
                                e2 = LogoExpression.ParseIntValue(arg, wExpr);
                            }
                            break;
                        default:
                            {
                                e1 = LogoExpression.ParseNumValue(arg2, wExpr);
                                e2 = LogoExpression.ParseNumValue(arg, wExpr);
                            }
                            break;
                    }
                }
                else switch (m)
                    {
                        case Mode.Int:
                            {
                                // In the one-operand form, the lower bound or mean is the constant
                                // 0 from defRandom.
                                e1 = System.Linq.Expressions.Expression.Constant((int)defRandom, typeof(int));
                                e2 = LogoExpression.ParseIntValue(arg, wExpr);
                            }
                            break;
                        default:
                            {
                                e1 = System.Linq.Expressions.Expression.Constant(defRandom, typeof(double));
                                e2 = LogoExpression.ParseNumValue(arg, wExpr);
                            }
                            break;
                    }
                // GetMethod looks the method up by name alone, which works because each of these
                // names has a single overload in this class.
                expression = System.Linq.Expressions.Expression.Call(typeof(RandomStatement).GetMethod(fn), e1, e2);

                // All three draw methods return double, so the result type is Double in every
                // mode.
                RunType = LogoExpression.ReturnType.Double;
                End = LastToken;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }
    }
}
