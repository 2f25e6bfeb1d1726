/*
 * Parses the POINTAT primitive. It takes one collection argument, whose tokens are embedded for
 * error reporting. At run time Result turns the collection into a numeric vector. It asks the
 * workspace for the point at those 2-D or 3-D coordinates and returns that as an array.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;


using Logos.Expressions;


namespace Logos
{

 public sealed class PointAtStatement : LogoExpression
 {
  public static readonly Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
   Get = GetImplementation;

  // 'POINTAT'
  private static readonly int hashPointAt = TurtleCmdNames.POINTAT.GetHashCode();

  private static PointAtStatement GetImplementation(TokenQueue scan, Parser parent,
   ParameterExpression wExpr, bool enclosed)
  {
   try
   {
    return new PointAtStatement(scan, parent, wExpr);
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

  private PointAtStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
   : base(scan, parent, ReturnType.Null)
  {
   Class = UiClass.Primitive;
   Name = TurtleCmdNames.POINTAT;

   ParseFirstToken();
   if (FirstToken.Hash == hashPointAt)
   {
    LogoExpression pos = ParseArgExpression(mainInputScan, this, wExpr,
     false, default(CancellationToken), FnCallMode.Call, "arg");
    if (pos == null)
    {
     Error = ParserMessages.ExprFormat;
     return;
    }
    subexprList.Add(pos);
    LastToken = pos.LastToken;
    End = LastToken;
    // The argument must be both correct and a collection value; otherwise only IsCorrect is
    // cleared.
    if (!pos.IsCorrect || !IsCollectionValue(pos))
    {
     IsCorrect = false;
     return;
    }
    RepCounting = pos.RepCounting;

    // ParseCollectionValue supplies the ILogoRCollection that Result expects as its second
    // parameter.
    expression = Expression.Call(m_Result, wExpr,
     ParseCollectionValue(pos, wExpr), Expression.Constant(pos.FirstToken, typeof(Token)),
     Expression.Constant(pos.LastToken, typeof(Token)));
    RunType = ReturnType.Array;
   }
   else
   {
    Error = ParserMessages.UnexpectedToken;
   }
  }

  private static readonly MethodInfo m_Result
    = typeof(PointAtStatement).GetMethod("Result", BindingFlags.Static | BindingFlags.NonPublic);

  /// <summary>
  /// A vector of length 2, such as 10 20, becomes Vector3(10, 20); length 3 uses all three values.
  /// Any other length raises ArgumentException with "2-3" formatted into the message.
  /// </summary>
  private static LogoArray Result(Workspace w, ILogoRCollection pos, Token errStart, Token errStop)
  {
   try
   {
    double[] p = pos.ToVector();
    if (p.Length == 2)
    {
     return w.GetPoint(new Vector3(p[0], p[1]));
    }
    else if (p.Length == 3)
    {
     return w.GetPoint(new Vector3(p[0], p[1], p[2]));
    }
    else
    {
     throw new ArgumentException(string.Format(ParserMessages.CollectionLengthError, "2-3"));
    }
   }
   catch (Exception ex)
   {
    // Every failure, including one from ToVector or GetPoint, becomes a LogoRunException over the
    // argument's tokens.
    throw new LogoRunException(errStart, errStop, ex.Message);
   }
  }

 }

}
