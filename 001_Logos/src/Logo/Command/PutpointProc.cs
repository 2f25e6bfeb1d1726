/*
 * Parses the SETPOINT and PUTPOINT primitives with one class. The mode picks the expected name and
 * hash and a blend flag: false for Set, true for Put. Parsing reads a value argument and, only in
 * the enclosed form with tokens left, a numeric alpha that defaults to 100. Result resolves a
 * promise and passes value, alpha and blend to Workspace.SetPoint, rewrapping any exception.
 * ConvertToMemberCall packs value and alpha into an object array and returns an action with the
 * blend flag fixed by the mode.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;

using Logos.Expressions;

namespace Logos
{

 public sealed class SetPointStatement : LogoExpression, IMemberActionCall
 {
  /// <summary>
  /// There are two factory delegates, one per primitive; both end in the same constructor.
  /// </summary>
  public static readonly Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
   GetSet = GetSetImplementation, GetPut = GetPutImplementation;

  // 'SETPOINT' or 'PUTPOINT'
  private static readonly int hashSetPoint = TurtleCmdNames.SETPOINT.GetHashCode();
  private static readonly int hashPutPoint = TurtleCmdNames.PUTPOINT.GetHashCode();

  private enum Mode { Set, Put }
  /// <summary>
  /// The mode is stored because ConvertToMemberCall must pick the blend flag again after
  /// construction.
  /// </summary>
  private readonly Mode blendMode;
  /// <summary>
  /// vExpr is the value boxed to object, and aExpr is the double alpha. Both are reused when the
  /// call is rewritten as a member call.
  /// </summary>
  private readonly Expression vExpr, aExpr;
  private readonly Token vErrStartToken, vErrStopToken;

  private static SetPointStatement GetSetImplementation(TokenQueue scan, Parser parent,
   ParameterExpression wExpr, bool enclosed)
  {
   try
   {
    return new SetPointStatement(scan, parent, wExpr, enclosed, Mode.Set);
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

  private static SetPointStatement GetPutImplementation(TokenQueue scan, Parser parent,
   ParameterExpression wExpr, bool enclosed)
  {
   try
   {
    return new SetPointStatement(scan, parent, wExpr, enclosed, Mode.Put);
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

  private SetPointStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr,
   bool enclosed, Mode mode) : base(scan, parent, ReturnType.Null)
  {
   Class = UiClass.Primitive;
   // The switch sets hashPrim, so the first token must match the primitive that was requested. A
   // SETPOINT token reached through GetPut fails with UnexpectedToken.
   int hashPrim = 0;
   Expression blendExpr = null;
   switch (mode)
   {
    case Mode.Set:
     Name = TurtleCmdNames.SETPOINT;
     blendExpr = Expression.Constant(false, typeof(bool));
     hashPrim = hashSetPoint;
     break;
    case Mode.Put:
     Name = TurtleCmdNames.PUTPOINT;
     blendExpr = Expression.Constant(true, typeof(bool));
     hashPrim = hashPutPoint;
     break;
   }
   this.blendMode = mode;

   ParseFirstToken();
   if (FirstToken.Hash == hashPrim)
   {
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
    // As in COLOR, an argument that already has its own error only clears IsCorrect here; None or
    // Newline sets the error on the argument.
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
    RepCounting = exprC.RepCounting;

    vErrStartToken = exprC.FirstToken;
    vErrStopToken = exprC.LastToken;
    vExpr = Expression.Convert(exprC.Expr, typeof(object));

    // Alpha is optional. For example, with only a value, aExpr is the constant 100.0.
    if (enclosed && mainInputScan.Count > 0)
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

     RepCounting |= exprA.RepCounting;

     aExpr = ParseNumValue(exprA, wExpr);
    }
    else
    {
     aExpr = Expression.Constant(100.0, typeof(double));
    }

    // The order matches Result: workspace, value, alpha, blend, start token, stop token. No
    // RunType is assigned, because the statement yields no value.
    expression = Expression.Call(m_Result,
     new Expression[] { wExpr, vExpr, aExpr, blendExpr, 
     Expression.Constant(vErrStartToken, typeof(Token)),
     Expression.Constant(vErrStopToken, typeof(Token)) } );
   }
   else
   {
    Error = ParserMessages.UnexpectedToken;
   }
  }

  private static readonly MethodInfo m_Result
    = typeof(SetPointStatement).GetMethod("Result", BindingFlags.Static | BindingFlags.NonPublic);

  private static void Result(Workspace w, object color, double alpha, bool blend,
   Token errStart, Token errStop)
  {
   // There is no null check after ProcessPromise, unlike COLOR; whatever remains goes to SetPoint.
   ProcessPromise(ref color);
   try
   {
    w.SetPoint(color, alpha, blend);
   }
   catch (Exception ex)
   {
    // The error spans the value argument only, even when alpha caused it.
    throw new LogoRunException(errStart, errStop, ex.Message);
   }
  }

  // part of IMemberActionCall 
  public ActionTask ConvertToMemberCall()
  {
   // The expression now yields object[] { value, alpha }. Slot 1 is a boxed double, which the
   // action unboxes with (double).
   ParameterExpression args = Expression.Variable(typeof(object[]), "args");
   expression = Expression.Block(typeof(object[]), new ParameterExpression[] { args },
    new Expression[]
    {
     Expression.Assign(args, Expression.New(c_ObjectArray_int, Expression.Constant(2))),
     Expression.Call(args, m_Array_SetValue_o_int, Expression.Convert(vExpr, typeof(object)),
      Expression.Constant(0)),
     Expression.Call(args, m_Array_SetValue_o_int, Expression.Convert(aExpr, typeof(object)),
      Expression.Constant(1)),
     args
    });

   // Each branch fixes blend to match the mode, mirroring the blendExpr constant chosen in the
   // constructor.
   Action<Workspace, object[]> f = null;
   switch (blendMode)
   {
    case Mode.Set:
     f = (w, values) => Result(w, values[0], (double)values[1], false,
      vErrStartToken, vErrStopToken);
     break;
    case Mode.Put:
     f = (w, values) => Result(w, values[0], (double)values[1], true,
      vErrStartToken, vErrStopToken);
      break;
   }

   // Both flags are combined: PreferRemoteCall and OnlyOnRemoteObject.
   return new ActionTask(f, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
  }

 }

}
