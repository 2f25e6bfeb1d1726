/*
 * Parses the SETPOINTXY and PUTPOINTXY primitives. Three arguments are read in order: numeric x,
 * numeric y, then any value-producing color. An optional numeric alpha follows only in the
 * enclosed form, and defaults to 100. The mode fixes the name, expected hash and blend flag: false
 * for Set, true for Put. Result resolves a promise and calls Workspace.SetPoint with color, alpha,
 * x, y and blend, rewrapping any exception. This class has no member-call conversion.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;

using Logos.Expressions;

namespace Logos
{

 public sealed class SetPointXYStatement : LogoExpression
 {
  public static readonly Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
   GetSet = GetSetImplementation, GetPut = GetPutImplementation;

  // 'SETPOINTXY' or 'PUTPOINTXY'
  private static readonly int hashSetPointXY = TurtleCmdNames.SETPOINTXY.GetHashCode();
  private static readonly int hashPutPointXY = TurtleCmdNames.PUTPOINTXY.GetHashCode();

  private enum Mode { Set, Put }

  private static SetPointXYStatement GetSetImplementation(TokenQueue scan, Parser parent,
   ParameterExpression wExpr, bool enclosed)
  {
   try
   {
    return new SetPointXYStatement(scan, parent, wExpr, enclosed, Mode.Set);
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

  private static SetPointXYStatement GetPutImplementation(TokenQueue scan, Parser parent,
   ParameterExpression wExpr, bool enclosed)
  {
   try
   {
    return new SetPointXYStatement(scan, parent, wExpr, enclosed, Mode.Put);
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

  private SetPointXYStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr,
   bool enclosed, Mode mode)
   : base(scan, parent, ReturnType.Null)
  {
   Class = UiClass.Primitive;
   // The hash check below accepts only the primitive matching the mode.
   int hashPrim = 0;
   Expression blendExpr = null;
   switch (mode)
   {
    case Mode.Set:
     Name = TurtleCmdNames.SETPOINTXY;
     blendExpr = Expression.Constant(false, typeof(bool));
     hashPrim = hashSetPointXY;
     break;
    case Mode.Put:
     Name = TurtleCmdNames.PUTPOINTXY;
     blendExpr = Expression.Constant(true, typeof(bool));
     hashPrim = hashPutPointXY;
     break;
   }

   ParseFirstToken();
   if (FirstToken.Hash == hashPrim)
   {
    LogoExpression exprA = ParseArgExpression(mainInputScan, this, wExpr,
     false, default(CancellationToken), FnCallMode.Call, "arg");
    if (exprA == null)
    {
     Error = ParserMessages.ExprFormat;
     return;
    }
    subexprList.Add(exprA);
    LastToken = exprA.LastToken;
    End = LastToken;
    if (!exprA.IsCorrect || !IsNumValue(exprA))
    {
     IsCorrect = false;
     return;
    }

    LogoExpression exprB = ParseArgExpression(mainInputScan, this, wExpr,
     false, default(CancellationToken), FnCallMode.Call, "arg");
    if (exprB == null)
    {
     Error = ParserMessages.ExprFormat;
     return;
    }
    subexprList.Add(exprB);
    LastToken = exprB.LastToken;
    End = LastToken;
    if (!exprB.IsCorrect || !IsNumValue(exprB))
    {
     IsCorrect = false;
     return;
    }

    // The third argument is not required to be numeric. It only has to be correct and produce a
    // value, since Result accepts it as object.
    LogoExpression exprC = ParseArgExpression(mainInputScan, this, wExpr,
    false, default(CancellationToken), FnCallMode.Call, "arg");
    if (exprC == null)
    {
     Error = ParserMessages.ExprFormat;
     return;
    }
    subexprList.Add(exprC);
    LastToken = exprC.LastToken;
    End = LastToken;
    if (!exprC.IsCorrect)
    {
     IsCorrect = false;
     return;
    }
    if (exprC.RunType == ReturnType.None)
    {
     exprC.Error = ParserMessages.ExpectedValue;
     return;
    }
    if (exprC.RunType == ReturnType.Newline)
    {
     exprC.Error = ParserMessages.UnexpectedEnd;
     return;
    }

    // Repetition counting is true if any of the three required arguments counts; alpha adds to
    // this below.
    RepCounting = exprA.RepCounting || exprB.RepCounting || exprC.RepCounting;

    Expression alphaExpr;
    // Alpha is read only when enclosed is set and tokens remain after the color; otherwise it is
    // 100.0.
    if (enclosed && mainInputScan.Count > 0)
    {
     LogoExpression exprA1 = ParseArgExpression(mainInputScan, this, wExpr,
      false, default(CancellationToken), FnCallMode.Call, "arg");
     if (exprA1 == null)
     {
      Error = ParserMessages.ExprFormat;
      return;
     }
     subexprList.Add(exprA1);
     LastToken = exprA1.LastToken;
     End = LastToken;
     if (!exprA1.IsCorrect || !IsNumValue(exprA1))
     {
      IsCorrect = false;
      return;
     }

     RepCounting |= exprA1.RepCounting;

     alphaExpr = ParseNumValue(exprA1, wExpr);
    }
    else
    {
     alphaExpr = Expression.Constant(100.0, typeof(double));
    }

    // x and y become doubles through ParseNumValue and the color is boxed to object. Only the
    // color argument's tokens are embedded, so run-time errors point at the color whichever
    // argument caused them.
    expression = Expression.Call(m_Result,  new Expression[] { wExpr,
     ParseNumValue(exprA, wExpr), ParseNumValue(exprB, wExpr),
     Expression.Convert(exprC.Expr, typeof(object)), alphaExpr, blendExpr,
     Expression.Constant(exprC.FirstToken, typeof(Token)),
     Expression.Constant(exprC.LastToken, typeof(Token)) });
   }
   else
   {
    Error = ParserMessages.UnexpectedToken;
   }
  }

  private static readonly MethodInfo m_Result
    = typeof(SetPointXYStatement).GetMethod("Result", BindingFlags.Static | BindingFlags.NonPublic);

  /// <summary>
  /// The parameter order differs from SetPoint's, which receives color, alpha, x, y and blend.
  /// </summary>
  private static void Result(Workspace w, double x, double y, object color, double alpha, bool blend,
   Token errStart, Token errStop)
  {
   // ProcessPromise may replace color by reference before SetPoint reads it; no null check
   // follows.
   ProcessPromise(ref color);

   try
   {
    w.SetPoint(color, alpha, x, y, blend);
   }
   catch (Exception ex)
   {
    throw new LogoRunException(errStart, errStop, ex.Message);
   }
  }

 }

}
