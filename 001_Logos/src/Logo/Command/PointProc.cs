/*
 * Parses the POINT primitive, which takes no arguments. The expression calls the parameterless
 * Workspace.GetPoint and yields an array. For member calls, the expression is replaced by a null
 * argument array, and a shared static delegate makes the same call.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;


using Logos.Expressions;



namespace Logos
{
 public sealed class PointStatement : LogoExpression, IMemberFunctionCall
 {
  public static readonly Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
   Get = GetImplementation;

  // 'POINT'
  private static readonly int hashPoint = TurtleCmdNames.POINT.GetHashCode();

  private static PointStatement GetImplementation(TokenQueue scan, Parser parent,
   ParameterExpression wExpr, bool enclosed)
  {
   try
   {
    return new PointStatement(scan, parent, wExpr);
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

  private PointStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
   : base(scan, parent, ReturnType.Null)
  {
   Class = UiClass.Primitive;
   Name = TurtleCmdNames.POINT;

   ParseFirstToken();
   if (FirstToken.Hash == hashPoint)
   {
    // The empty Type array selects the parameterless overload; GetPoint also has a Vector3
    // overload.
    expression = Expression.Call(wExpr, typeof(Workspace).GetMethod("GetPoint", new Type[] { }));
    RunType = ReturnType.Array;
   }
   else
   {
    Error = ParserMessages.UnexpectedToken;
   }
  }

  // part of IMemberFunctionCall 
  private static readonly Func<Workspace, object[], object> f
    = (w, args) => w.GetPoint();

  /// <summary>
  /// There are no arguments to pack, so the expression becomes a typed null object[] that the
  /// delegate ignores.
  /// </summary>
  public FunctionTask ConvertToMemberCall()
  {
   expression = Expression.Constant(null, typeof(object[]));
   return new FunctionTask(f, MemberCallMode.OnlyOnRemoteObject);
  }

 }

}
