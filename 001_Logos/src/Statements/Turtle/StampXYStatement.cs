/*
 * Parses the stamp-at-position command into a call to Workspace.StampImage. It reads two numeric
 * arguments, x and y, then an image expression, and each must parse and pass its type check before
 * the next is read. A fourth numeric argument, a percentage, is read only in the enclosed form;
 * otherwise the percentage defaults to 100. The arguments are passed as image, percentage, x, y,
 * so the call's argument order differs from the source order. GetImplementation turns construction
 * exceptions into a null result, plus a ParserStopped error if the buffer was still correct.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

using Logos.Expressions;

namespace Logos
{
    public sealed class StampXYStatement : LogoExpression
    {
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;
        static readonly int hashStampXY = TurtleCmdNames.STAMPXY.GetHashCode();

        static StampXYStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new StampXYStatement(scan, parent, wExpr, enclosed);
            }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect) scan.Buffer.Error = ParserMessages.ParserStopped;
            }
            return null;
        }

        private StampXYStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.STAMPXY;
            ParseFirstToken();
            if (FirstToken.Hash == hashStampXY)
            {
                // The first argument is the x coordinate; it must be numeric, or the statement is
                // marked incorrect and parsing stops.
                LogoExpression x = ParseArgExpression(mainInputScan, this, wExpr, false);
                if (x == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                subexprList.Add(x);
                LastToken = End = x.LastToken;
                if (!x.IsCorrect || !IsNumValue(x))
                {
                    IsCorrect = false;
                    return;
                }
                // The second argument is the y coordinate and is checked the same way; End now
                // moves to its last token.
                LogoExpression y = ParseArgExpression(mainInputScan, this, wExpr, false);
                if (y == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                subexprList.Add(y);
                LastToken = End = y.LastToken;
                if (!y.IsCorrect || !IsNumValue(y))
                {
                    IsCorrect = false;
                    return;
                }
                // The third operand is the image; it updates LastToken but not End, which is set
                // at the end of the constructor.
                LogoExpression ex = ParseExpression(mainInputScan, this, wExpr, false);
                if (ex == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                LastToken = ex.LastToken;
                subexprList.Add(ex);
                if (!ex.IsCorrect || !IsImageValue(ex))
                {
                    IsCorrect = false;
                    return;
                }
                // The statement needs repetition counting if any operand does.
                RepCounting = x.RepCounting || y.RepCounting || ex.RepCounting;

                // optional arg
                Expression percentExpr;
                // Outside the enclosed form, or when no tokens remain, the percentage is 100. For
                // example, an enclosed form with 10, 20, an image and 50 uses 50, while the plain
                // form always uses 100.
                if (!enclosed || mainInputScan.Count == 0)
                {
                    percentExpr = Expression.Constant(100d, typeof(double));
                }
                else
                {
                    LogoExpression exs = ParseArgExpression(mainInputScan, this, wExpr, false);
                    if (exs == null)
                    {
                        Error = ParserMessages.ExprFormat;
                        return;
                    }
                    LastToken = exs.LastToken;
                    subexprList.Add(exs);
                    if (!exs.IsCorrect || !IsNumValue(exs))
                    {
                        IsCorrect = false;
                        return;
                    }
                    RepCounting |= exs.RepCounting;
                    // A constant percentage is embedded directly. The cast unboxes ConstValue, so
                    // if it is not a boxed double the cast throws and GetImplementation reports
                    // ParserStopped.
                    if (exs.IsConstant)
                    {
                        percentExpr = Expression.Constant((double)exs.ConstValue, typeof(double));
                    }
                    else
                        percentExpr = ParseNumValue(exs, wExpr);
                }
                // The overload is chosen by its exact parameter types (image followed by three
                // doubles), so a signature change makes m null and the call below throws.
                MethodInfo m = typeof(Workspace).GetMethod("StampImage", new Type[] { typeof(LogoImage), typeof(double), typeof(double), typeof(double) });

                expression = Expression.Call(wExpr, m, new Expression[] { ParseImageValue(ex, wExpr), percentExpr, ParseNumValue(x, wExpr), ParseNumValue(y, wExpr) });
                RunType = ReturnType.Null;
                // End is brought up to LastToken so it includes the image and any percentage
                // argument.
                End = LastToken;
                return;
            }
            Error = ParserMessages.UnexpectedToken;
        }
    }
}
