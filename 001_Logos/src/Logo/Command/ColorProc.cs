/*
 * Parses the COLOR primitive into an expression tree and evaluates it at run time. The constructor
 * reads one color argument and, only in the enclosed form with tokens left, an optional numeric
 * alpha that otherwise defaults to 100. The built expression calls the static Result, which
 * resolves a promise and converts the value through the workspace's turtle colors. Result returns
 * the four channels rescaled from 0-255 to 0-100. ConvertToMemberCall rewrites the same expression
 * to yield the raw arguments as an object array, and supplies a delegate that feeds them back into
 * Result.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;

using Logos.Expressions;


namespace Logos
{

 /// <summary>
 /// The base is given ReturnType.Null; RunType becomes Array only once a usable color argument has
 /// been parsed.
 /// </summary>
 public sealed class ColorStatement : LogoExpression, IMemberFunctionCall
 {
  public static readonly Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>
   Get = GetImplementation;

  // 'COLOR'
  private static readonly int hashColor = TurtleCmdNames.COLOR.GetHashCode();

  private static ColorStatement GetImplementation(TokenQueue scan, Parser parent,
   ParameterExpression wExpr, bool enclosed)
  {
   // Any exception thrown during construction ends up here. The buffer's error is written only
   // while it still reports correct, so an earlier, more specific message is kept; callers then
   // receive null.
   try
   {
    return new ColorStatement(scan, parent, wExpr, enclosed);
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

  /// <summary>
  /// These tokens span the color argument so run-time errors can point at it. The member-call
  /// closure also captures them.
  /// </summary>
  private Token errStartToken, errStopToken;
  /// <summary>
  /// Both expressions are filled by the constructor and reused by ConvertToMemberCall, which
  /// therefore relies on a successful parse.
  /// </summary>
  private Expression cValueExpr, alphaExpr;

  private ColorStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr,
   bool enclosed)
   : base(scan, parent, ReturnType.Null)
  {
   Class = UiClass.Primitive;
   Name = TurtleCmdNames.COLOR;

   ParseFirstToken();
   if (FirstToken.Hash == hashColor)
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
    // If the argument already carries its own error, only IsCorrect is cleared so that the
    // argument's message is the one reported.
    if (!exprC.IsCorrect)
    {
     IsCorrect = false;
     return;
    }
    // None or Newline means the argument yields no value; the error is attached to the argument,
    // not to this statement.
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
    cValueExpr = Expression.Convert(exprC.Expr, typeof(object));
    errStartToken = exprC.FirstToken;
    errStopToken = exprC.LastToken;
    
    // A second argument is read only when enclosed is set and input remains. For example, a call
    // with just a color gets alpha 100.0.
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

     alphaExpr = ParseNumValue(exprA, wExpr);
    }
    else
    {
     alphaExpr = Expression.Constant(100.0, typeof(double));
    }

    // The argument order must match Result's parameters: workspace, color, alpha, then the start
    // and stop tokens.
    expression = Expression.Call(m_Result, new Expression[] { wExpr,
     cValueExpr, alphaExpr, Expression.Constant(errStartToken, typeof(Token)), Expression.Constant(errStopToken, typeof(Token)) });
    RunType = ReturnType.Array;
   }
   else
   {
    Error = ParserMessages.UnexpectedToken;
   }
  }

  /// <summary>
  /// The lookup is by name and restricted to static non-public methods, so renaming Result or
  /// making it public leaves this null.
  /// </summary>
  private static readonly MethodInfo m_Result
    = typeof(ColorStatement).GetMethod("Result", BindingFlags.Static | BindingFlags.NonPublic);

  /// <summary>
  /// For example, 255 becomes 100 and 128 becomes about 50.2.
  /// </summary>
  const double cscale = 100.0 / 255.0; // 0-255 [internal], 0-100 [final]

  private static LogoArray Result(Workspace w, object color, double alpha, Token errStart, Token errStop)
  {
   // ProcessPromise may replace color by reference; a null left afterwards is reported at the
   // argument's first token only.
   ProcessPromise(ref color);
   if (color == null)
   {
    throw new LogoRunException(errStart, errStart, ParserMessages.ExpectedValue);
   }

   LogoColor c;
   LogoArray outC;
   try
   {
    // Any failure, in the color conversion or the array building, is rethrown as a
    // LogoRunException over the argument span and keeps its original message.
    c = w.TurtleColors.FromResult(color, alpha);
    outC = new LogoArray(cscale * c.R, cscale * c.G, cscale * c.B, cscale * c.A);
   }
   catch (Exception ex)
   {
    throw new LogoRunException(errStart, errStop, ex.Message);
   }
   return outC;
  }

  // part of IMemberFunctionCall 
  public FunctionTask ConvertToMemberCall()
  {
   // The statement now evaluates to object[] { color, alpha }. Slot 1 holds a boxed double, which
   // the delegate below unboxes with (double).
   ParameterExpression args = Expression.Variable(typeof(object[]), "args");
   expression = Expression.Block(typeof(object[]), new ParameterExpression[] { args },
    new Expression[]
    {
     Expression.Assign(args, Expression.New(c_ObjectArray_int, Expression.Constant(2))),
     Expression.Call(args, m_Array_SetValue_o_int, Expression.Convert(cValueExpr, typeof(object)),
      Expression.Constant(0)),
     Expression.Call(args, m_Array_SetValue_o_int, Expression.Convert(alphaExpr, typeof(object)),
      Expression.Constant(1)),
     args
    });

   Func<Workspace, object[], object> f = (w, values) => Result(w, values[0], (double)values[1],
     errStartToken, errStopToken);

   // The returned task pairs the delegate with OnlyOnRemoteObject.
   return new FunctionTask(f, MemberCallMode.OnlyOnRemoteObject);
  }

 }

}
