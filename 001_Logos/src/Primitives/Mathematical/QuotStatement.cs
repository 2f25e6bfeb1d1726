/*
 * Parses the quotient primitive, which divides the first numeric argument by the second and
 * produces a double. GetImplementation runs the constructor and turns any exception into a null
 * result, and it keeps an earlier buffer error if one exists. Division by zero depends on
 * Configuration.AllowInfNaN. When it is set, results such as infinity or NaN pass through
 * unchanged. When it is not, a zero divisor is rejected at parse time for constant operands and at
 * run time otherwise.
 */
using System;
using System.Linq.Expressions;
using Logos.Expressions;

namespace Logos
{
  public sealed class QuotStatement: LogoExpression
  {
    public static Func<TokenQueue,Parser,ParameterExpression,bool,LogoExpression> Get
        = GetImplementation;
    
    private static readonly int hashQuot = MathNames.QUOTIENT.GetHashCode();

    private static QuotStatement GetImplementation(TokenQueue scan, Parser parent,
           ParameterExpression wExpr, bool enclosed)
    {
      try {
        // The enclosed flag is ignored, so exactly two arguments are read.
        return new QuotStatement(scan, parent, wExpr);
      } catch {
        if (scan.Buffer != null && scan.Buffer.IsCorrect)
            scan.Buffer.Error = ParserMessages.ParserStopped;
        return null;
      }
    }

    private QuotStatement(TokenQueue scan, Parser parent,
           ParameterExpression wExpr) : 
        base(scan, parent, ReturnType.Null)
    {
      Class = UiClass.Primitive;
      Name = MathNames.QUOTIENT;
      ParseFirstToken();
      if (FirstToken.Hash != hashQuot) {
        Error = ParserMessages.UnexpectedToken;
        return;
      }
      LogoExpression arg = ParseArgExpression(mainInputScan, this, wExpr, false, 
               default(System.Threading.CancellationToken), FnCallMode.Call,
               "arg");
      if (arg == null) {
        Error = ParserMessages.ExprFormat;
        return;
      }
      subexprList.Add(arg);
      if (!arg.IsCorrect || !IsNumValue(arg)) {
        IsCorrect = false;
        return;
      }
      LogoExpression rArg;
      rArg = ParseArgExpression(mainInputScan, this, wExpr, false, 
               default(System.Threading.CancellationToken), FnCallMode.Call,
               "arg");
      if (rArg == null) {
        Error = ParserMessages.ExprFormat;
        return;
      }
      LastToken = rArg.LastToken;
      subexprList.Add(rArg);
      if (!rArg.IsCorrect || !IsNumValue(rArg)) {
        IsCorrect = false;
        return;
      }
      RepCounting = arg.RepCounting || rArg.RepCounting;
      if (arg.IsConstant && rArg.IsConstant) {
        double dArg, dRArg;
        if (!ParseNumConst(arg, out dArg) ||
              !ParseNumConst(rArg, out dRArg))
        {
          IsCorrect = false;
          return;
        }
        // For constant operands, a zero divisor is reported on the divisor expression itself, so
        // the message points at the second argument.
        if (!Configuration.AllowInfNaN &&
              dRArg == 0) {
        	rArg.Error = ParserMessages.DivideByZero;
	        IsCorrect = false;
	        return;
        }
        // Example: 7 and 2 fold to 3.5, and with AllowInfNaN set, 1 and 0 fold to positive
        // infinity.
        ConstValue = dArg/dRArg;
        expression = Expression.Constant(ConstValue, typeof(double));
        IsConstant = true;
      } else if (Configuration.AllowInfNaN) {
        expression = Expression.Divide(ParseNumValue(arg, wExpr),
                          ParseNumValue(rArg, wExpr));
      } else { 
      //  Operand must not be 0
      //-------------------------
        var qr = Expression.Variable(typeof(double));
        // The divisor is stored in qr so that it is evaluated once and tested before the division,
        // and it is evaluated before the dividend. qr then holds the result, so the block's value
        // is the quotient. On zero, the workspace error is set first, and the thrown
        // LogoRunException carries that message together with the divisor's first and last tokens.
        expression = Expression.Block(typeof(double),
           new ParameterExpression[] {qr},
           Expression.Assign(qr, ParseNumValue(rArg, wExpr)),
           Expression.IfThenElse(
              Expression.NotEqual(qr,
                 Expression.Constant(0.0, typeof(double))),
              Expression.Assign(qr, Expression.Divide(
                                         ParseNumValue(arg, wExpr), qr)),
              Expression.Block(
                 Expression.Call(wExpr, Workspace.m_setError,
                                        Expression.Constant(
                                           ParserMessages.DivideByZero)),
                 Expression.Throw(Expression.New(
                                   LogoRunException.c_Token_Token_str,
                                   Expression.Constant(rArg.FirstToken,
                                                             typeof(Token)),
                                   Expression.Constant(rArg.LastToken,
                                                             typeof(Token)),
                                   Expression.Call(wExpr,
                                                   Workspace.m_getError)))
              )
           ),
           qr)
        ;
      }
      // The declared run type is double whether the result is folded, divided freely or guarded.
      RunType = ReturnType.Double;
      End = LastToken;
    }
  }
}
