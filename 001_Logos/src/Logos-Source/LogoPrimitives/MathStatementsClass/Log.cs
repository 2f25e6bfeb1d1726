/*
 * Parses a LOG primitive and turns it into either a folded constant or a LINQ expression tree that
 * computes a natural or arbitrary-base logarithm. Get wraps the private constructor and turns any
 * exception into a null result. The constructor reads the keyword, one numeric argument, and an
 * optional base argument, then picks a branch by which arguments are constant and whether
 * Configuration.AllowInfNaN is on. With AllowInfNaN off, bad inputs are rejected at parse time
 * when constant, or at run time by setting the workspace error and throwing LogoRunException that
 * spans the offending argument's tokens.
 */
using System;
using System.Linq.Expressions;
using Logos.Expressions;

namespace Logos
{
/// <summary>
/// Statement: LOG count [number base]
/// </summary>
public sealed class LogStatement : LogoExpression
{
   /// <summary>
   /// Delegate-typed entry point with the shared factory signature (token queue, parent parser,
   /// workspace parameter, enclosed flag); it yields null instead of throwing when construction
   /// fails.
   /// </summary>
   public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get = GetImplementation;

   private static LogStatement GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
   {
      try
      {
         return new LogStatement(scan, parent, wExpr, enclosed);
      }
      catch
      {
         // The buffer error is overwritten only while the buffer is still marked correct, so an
         // error recorded earlier is kept rather than replaced by the generic stop message.
         if (scan.Buffer != null && scan.Buffer.IsCorrect)
            scan.Buffer.Error = ParserMessages.ParserStopped;
         return null;
      }
   }

   /// <summary>
   /// Precomputed hash of the LOG name, compared with the first token's Hash to confirm the
   /// keyword.
   /// </summary>
   private static readonly int hashLog = MathNames.LOG.GetHashCode();
   /// <summary>
   /// Math.Log(double), the natural logarithm, resolved once for use in Expression.Call.
   /// </summary>
   private static readonly System.Reflection.MethodInfo m_Log_d = typeof(System.Math).GetMethod("Log", new System.Type[] { typeof(double) });
   /// <summary>
   /// Math.Log(double, double), the logarithm of the first value in the base given by the second.
   /// </summary>
   private static readonly System.Reflection.MethodInfo m_Log_d_d = typeof(System.Math).GetMethod("Log", new System.Type[] { typeof(double), typeof(double) });

   /// <summary>
   /// Starts with ReturnType.Null; RunType and End are set only at the very end, after every check
   /// has passed.
   /// </summary>
   private LogStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
      : base(scan, parent, ReturnType.Null)
   {
      Class = UiClass.Primitive;
      Name = MathNames.LOG;

      ParseFirstToken();
      if (FirstToken.Hash != hashLog)
      {
         Error = ParserMessages.UnexpectedToken;
         return;
      }
      // The default CancellationToken never signals cancellation, so argument parsing cannot be
      // cancelled here.
      LogoExpression numArg = ParseArgExpression(mainInputScan, this, wExpr, false, new System.Threading.CancellationToken(), FnCallMode.Call, "arg");
      if (numArg == null)   // null means error and Error is set, null cannot mean "not applicable" (as we already know it's supposed to be here)
      {
         Error = ParserMessages.ExprFormat;     // error
         return;
      }
      // The argument is recorded and LastToken advanced before the validity check, so an invalid
      // argument still appears in subexprList.
      LastToken = numArg.LastToken;
      subexprList.Add(numArg);
      if (!numArg.IsCorrect || !IsNumValue(numArg))
      {
         IsCorrect = false;     // error
         return;
      }
      // RepCounting is inherited from the arguments; the base argument ORs its flag in below.
      RepCounting = numArg.RepCounting;
      LogoExpression baseArg = null;
      // A base is read only in the enclosed form and only if tokens remain; otherwise the
      // statement is a one-argument natural log.
      if (enclosed && mainInputScan.Count > 0)
      {
         baseArg = ParseArgExpression(mainInputScan, this, wExpr, false, new System.Threading.CancellationToken(), FnCallMode.Call, "arg");
         if (baseArg == null)   // null means error and Error is set, null cannot mean "not applicable" (as we already know it's supposed to be here)
         {
            Error = ParserMessages.ExprFormat;     // error
            return;
         }
         LastToken = baseArg.LastToken;
         subexprList.Add(baseArg);
         if (!baseArg.IsCorrect || !IsNumValue(baseArg))
         {
            IsCorrect = false;     // error
            return;
         }
         RepCounting |= baseArg.RepCounting;
      }
      // Constant first argument: if the base is absent or constant too, the whole result is folded
      // at parse time.
      if (numArg.IsConstant)
      {
         double num;
         if (!ParseNumConst(numArg, out num))
         {
            IsCorrect = false;     // error
            return;
         }
         // With AllowInfNaN off, a zero or negative constant is rejected here, e.g. LOG 0; with it
         // on, Math.Log yields -Infinity for 0 and NaN for negatives.
         if (!Configuration.AllowInfNaN && num <= 0.0)
         {
            numArg.Error = ParserMessages.ExpectedPositive;
            IsCorrect = false;     // error
            return;
         }
         if (baseArg == null)
         {
            // Folded natural log, e.g. LOG 1 gives 0.
            ConstValue = System.Math.Log(num);
            expression = Expression.Constant((double)ConstValue);
            IsConstant = true;
         }
         else if (baseArg.IsConstant)
         {
            double logb;
            if (!ParseNumConst(baseArg, out logb))
            {
               IsCorrect = false;     // error
               return;
            }
            // A negative base is always an error; a zero base is allowed only when the number is
            // exactly 1, so (LOG 1 0) passes and (LOG 8 0) is rejected.
            if (!Configuration.AllowInfNaN)
            {
               if (logb < 0.0)
               {
                  baseArg.Error = ParserMessages.ExpectedNonNegative;
                  IsCorrect = false;     // error
                  return;
               }
               if (logb == 0.0 && num != 1.0)
               {
                  baseArg.Error = ParserMessages.ExpectedPositive;
                  IsCorrect = false;     // error
                  return;
               }
            }
            ConstValue = System.Math.Log(num, logb);
            expression = Expression.Constant((double)ConstValue);
            IsConstant = true;
         }
         else if (Configuration.AllowInfNaN)
         {
            expression = Expression.Call(m_Log_d_d,
               Expression.Constant(num, typeof(double)),
               ParseNumValue(baseArg, wExpr));
         }
         else
         {
            // Runtime guard for a variable base: the base must be > 0, or 0 when the constant
            // number is 1. The test num == 1.0 is evaluated now and embedded as a bool constant.
            // Any other base sets the workspace error and throws, pointing at the base's tokens.
            ParameterExpression p = Expression.Variable(typeof(double));
            expression = Expression.Block(typeof(double),
               new ParameterExpression[] { p },
               Expression.Assign(p, ParseNumValue(baseArg, wExpr)),
               Expression.IfThenElse(Expression.OrElse(
                  Expression.GreaterThan(p, Expression.Constant(0.0, typeof(double))),
                  Expression.AndAlso(Expression.IsTrue(Expression.Constant(num == 1.0, typeof(bool))),
                                     Expression.Equal(p, Expression.Constant(0.0, typeof(double))))),
                  Expression.Assign(p, Expression.Call(m_Log_d_d, Expression.Constant(num, typeof(double)), p)),
                  Expression.Block(
                     Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(ParserMessages.ExpectedPositive, typeof(string))),
                     Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str,
                     Expression.Constant(baseArg.FirstToken, typeof(Token)),
                     Expression.Constant(baseArg.LastToken, typeof(Token)),
                     Expression.Call(wExpr, Workspace.m_getError))))),
               p);
         }
      }
      else
      {
         // Non-constant first argument: the number can only be checked at run time.
         if (baseArg == null)
         {
            if (Configuration.AllowInfNaN)
            {
               expression = Expression.Call(m_Log_d, ParseNumValue(numArg, wExpr));
            }
            else
            {
               // The base value is stored in p and replaced by its log. A NaN input also fails the
               // > 0 test, so NaN and values <= 0 both throw with the first argument's tokens.
               ParameterExpression p = Expression.Variable(typeof(double));
               expression = Expression.Block(typeof(double),
                  new ParameterExpression[] { p },
                  Expression.Assign(p, ParseNumValue(numArg, wExpr)),
                  Expression.IfThenElse(
                     Expression.GreaterThan(p, Expression.Constant(0.0, typeof(double))),
                     Expression.Assign(p, Expression.Call(m_Log_d, p)),
                     Expression.Block(
                        Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(ParserMessages.ExpectedPositive, typeof(string))),
                        Expression.Throw(
                           Expression.New(LogoRunException.c_Token_Token_str,
                           Expression.Constant(numArg.FirstToken, typeof(Token)),
                           Expression.Constant(numArg.LastToken, typeof(Token)),
                           Expression.Call(wExpr, Workspace.m_getError)))
                     )),
                  p);
            }
         }
         else if (baseArg.IsConstant)
         {
            double logb;
            if (!ParseNumConst(baseArg, out logb))
            {
               IsCorrect = false;     // error
               return;
            }
            // AllowInfNaN on with a constant base: one direct call with the base embedded as a
            // constant.
            if (Configuration.AllowInfNaN)
            {
               expression = Expression.Call(m_Log_d_d,
                  ParseNumValue(numArg, wExpr),
                  Expression.Constant(logb, typeof(double)));
            }
            else
            {
               // Positive constant base: only the runtime number needs the > 0 guard, e.g. (LOG 8
               // 2) gives 3.
               if (logb > 0.0)
               {
                  ParameterExpression p = Expression.Variable(typeof(double));
                  expression = Expression.Block(typeof(double),
                     new ParameterExpression[] { p },
                     Expression.Assign(p, ParseNumValue(numArg, wExpr)),
                     Expression.IfThenElse(
                        Expression.GreaterThan(p, Expression.Constant(0.0, typeof(double))),
                        Expression.Assign(p, Expression.Call(m_Log_d_d, p, Expression.Constant(logb, typeof(double)))),
                        Expression.Block(
                           Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(ParserMessages.ExpectedPositive, typeof(string))),
                           Expression.Throw(
                              Expression.New(LogoRunException.c_Token_Token_str,
                              Expression.Constant(numArg.FirstToken, typeof(Token)),
                              Expression.Constant(numArg.LastToken, typeof(Token)),
                              Expression.Call(wExpr, Workspace.m_getError)))
                        )),
                     p);
               }
               else if (logb == 0.0)
               {
                  // Zero constant base: the only accepted number is 1, which yields 0 directly
                  // without calling Math.Log; any other number throws, blaming the base's tokens.
                  ParameterExpression p = Expression.Variable(typeof(double));
                  expression = Expression.Block(typeof(double),
                     new ParameterExpression[] { p },
                     Expression.Assign(p, ParseNumValue(numArg, wExpr)),
                     Expression.IfThenElse(
                        Expression.Equal(p, Expression.Constant(1.0, typeof(double))),
                        Expression.Assign(p, Expression.Constant(0.0, typeof(double))),
                        Expression.Block(
                           Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(ParserMessages.ExpectedPositive, typeof(string))),
                           Expression.Throw(
                              Expression.New(LogoRunException.c_Token_Token_str,
                              Expression.Constant(baseArg.FirstToken, typeof(Token)),
                              Expression.Constant(baseArg.LastToken, typeof(Token)),
                              Expression.Call(wExpr, Workspace.m_getError)))
                        )),
                     p);
               }
               else
               {
                  // A negative constant base is rejected at parse time whatever the runtime number
                  // turns out to be.
                  baseArg.Error = ParserMessages.ExpectedNonNegative;
                  IsCorrect = false;     // error
                  return;
               }
            }
         }
         else if (Configuration.AllowInfNaN)     // neither arg is constant
         {
            // Neither argument constant and AllowInfNaN on: both are evaluated and passed straight
            // to Math.Log.
            expression = Expression.Call(m_Log_d_d,
                                         ParseNumValue(numArg, wExpr),
                                         ParseNumValue(baseArg, wExpr));
         }
         else
         {
            // Nested guard: the number is evaluated first, and if it is <= 0 the error points at
            // it and the base is never evaluated. Otherwise the base is evaluated into p1, scoped
            // to the inner block. Base > 0 gives the log, number 1 with base 0 gives 0, and
            // anything else blames the base. E.g. (LOG 8 2) gives 3, (LOG 1 0) gives 0, and (LOG 8
            // 0) throws on the base.
            ParameterExpression p = Expression.Variable(typeof(double));
            ParameterExpression p1 = Expression.Variable(typeof(double));
            expression = Expression.Block(typeof(double),
                  new ParameterExpression[] { p },
                  Expression.Assign(p, ParseNumValue(numArg, wExpr)),
                  Expression.IfThenElse(
                     Expression.GreaterThan(p, Expression.Constant(0.0, typeof(double))),
                     Expression.Block(
                        new ParameterExpression[] { p1 },
                        Expression.Assign(p1, ParseNumValue(baseArg, wExpr)),
                        Expression.IfThenElse(
                           Expression.GreaterThan(p1, Expression.Constant(0.0, typeof(double))),
                           Expression.Assign(p, Expression.Call(m_Log_d_d, p, p1)),
                           Expression.IfThenElse(
                              Expression.AndAlso(
                                 Expression.Equal(p, Expression.Constant(1.0, typeof(double))),
                                 Expression.Equal(p1, Expression.Constant(0.0, typeof(double)))),
                              Expression.Assign(p, Expression.Constant(0.0, typeof(double))),
                              Expression.Block(
                                 Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(ParserMessages.ExpectedPositive, typeof(string))),
                                 Expression.Throw(
                                    Expression.New(LogoRunException.c_Token_Token_str,
                                    Expression.Constant(baseArg.FirstToken, typeof(Token)),
                                    Expression.Constant(baseArg.LastToken, typeof(Token)),
                                    Expression.Call(wExpr, Workspace.m_getError))))))),
                     Expression.Block(
                        Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(ParserMessages.ExpectedPositive, typeof(string))),
                        Expression.Throw(
                           Expression.New(LogoRunException.c_Token_Token_str,
                           Expression.Constant(numArg.FirstToken, typeof(Token)),
                           Expression.Constant(numArg.LastToken, typeof(Token)),
                           Expression.Call(wExpr, Workspace.m_getError))))),
                  p);
         }
      }
      // Reached only on success, since every error path returns earlier; the result type is double
      // for both folded and runtime forms.
      RunType = ReturnType.Double;
      End = LastToken;
   }
}
}
