/*
 * Parses the POINTXY primitive. It reads two numeric arguments, x then y, and fails on the first
 * bad one. The expression calls the workspace's two-double GetPoint directly, so there is no
 * Result wrapper and no run-time error translation here.
 */
using System;
using System.Linq.Expressions;
using System.Threading;


using Logos.Expressions;


namespace Logos
{
 public sealed class PointXYStatement : LogoExpression
 {
  public static readonly Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
   Get = GetImplementation;

  // 'POINTXY'
  private static readonly int hashPointXY = TurtleCmdNames.POINTXY.GetHashCode();

  private static PointXYStatement GetImplementation(TokenQueue scan, Parser parent,
   ParameterExpression wExpr, bool enclosed)
  {
   try
   {
    return new PointXYStatement(scan, parent, wExpr);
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

  private PointXYStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
   : base(scan, parent, ReturnType.Null)
  {
   Class = UiClass.Primitive;
   Name = TurtleCmdNames.POINTXY;

   ParseFirstToken();
   if (FirstToken.Hash == hashPointXY)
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
    // Each argument must be correct and numeric. LastToken and End advance before this check, so a
    // failed statement still spans the consumed argument.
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

    // The statement counts repetition if either argument does.
    RepCounting = exprA.RepCounting || exprB.RepCounting;

    // ParseNumValue turns each argument into the double operand that m_GetPoint_d_d takes.
    expression = Expression.Call(wExpr, Workspace.m_GetPoint_d_d, ParseNumValue(exprA, wExpr), ParseNumValue(exprB, wExpr)); 
    RunType = ReturnType.Array;
   }
   else
   {
    Error = ParserMessages.UnexpectedToken;
   }
  }

 }

}
