/*
 * Parses a two-argument modulo or remainder primitive into a LINQ expression that yields a double.
 * The constructor reads the keyword and then two numeric arguments in order. Each argument goes
 * into subexprList, and parsing stops at the first bad one with an error or IsCorrect set to
 * false. Two constant arguments are folded at parse time; otherwise an expression tree is built.
 * Modulo gives the result the divisor's sign, while remainder keeps the sign of C#'s %, which
 * follows the dividend.
 */
using System;
using System.Linq.Expressions;
using Logos.Expressions;

namespace Logos
{
  public sealed class ModStatement: LogoExpression
  {
    /// <summary>
    /// A null return means the constructor threw; the buffer error becomes ParserStopped only when
    /// a buffer exists and is still marked correct.
    /// </summary>
    public static Func<TokenQueue,Parser,ParameterExpression,bool,LogoExpression> Get
        = GetImplementation;
    
    private static readonly int hashMod = MathNames.MODULO.GetHashCode();
    private static readonly int hashRem = MathNames.REMAINDER.GetHashCode();

    private static ModStatement GetImplementation(TokenQueue scan, Parser parent,
           ParameterExpression wExpr, bool enclosed)
    {
      try {
        return new ModStatement(scan, parent, wExpr);
      } catch {
        if (scan.Buffer != null && scan.Buffer.IsCorrect)
            scan.Buffer.Error = ParserMessages.ParserStopped;
        return null;
      }
    }

    private ModStatement(TokenQueue scan, Parser parent,
           ParameterExpression wExpr) : 
        base(scan, parent, ReturnType.Null)
    {
      Class = UiClass.Primitive;
      Name = MathNames.MODULO;
      ParseFirstToken();
      // Both keywords pass here; the later branches tell them apart by the same hash.
      if (FirstToken.Hash != hashMod && FirstToken.Hash != hashRem) { 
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
      // The last token comes from the second argument, so the statement's span covers both
      // operands.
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
        // For -7 and 3, % gives -1. For modulo, the signs of -1 and 3 differ, so 3 is added,
        // giving 2; remainder keeps -1.
        double dRes = dArg % dRArg;
        if (FirstToken.Hash == hashMod && dRes != 0 && (dRes < 0) != (dRArg < 0))
          dRes += dRArg;
        ConstValue = dRes;
        expression = Expression.Constant(ConstValue, typeof(double));
        IsConstant = true;
      } else if (FirstToken.Hash == hashMod) {
        Expression lhs = ParseNumValue(arg, wExpr);
        Expression rhs = ParseNumValue(rArg, wExpr);
        // The operands are held in block variables so each is evaluated once, even though the sign
        // check reads them again.
        ParameterExpression a = Expression.Variable(lhs.Type, "a");
        ParameterExpression b = Expression.Variable(rhs.Type, "b");
        ParameterExpression r = Expression.Variable(lhs.Type, "r");
        Expression zero = Expression.Default(lhs.Type);
        // The block mirrors the constant fold, and the outer Convert makes the result a double to
        // match RunType.
        expression = Expression.Convert(Expression.Block(new[] { a, b, r },
            Expression.Assign(a, lhs),
            Expression.Assign(b, rhs),
            Expression.Assign(r, Expression.Modulo(a, b)),
            Expression.Condition(
                Expression.AndAlso(Expression.NotEqual(r, zero),
                    Expression.NotEqual(Expression.LessThan(r, zero),
                                        Expression.LessThan(b, zero))),
                Expression.Add(r, b), r)),
            typeof(double));
      } else {
        expression = Expression.Convert(Expression.Modulo(
                              ParseNumValue(arg, wExpr),
                              ParseNumValue(rArg, wExpr)),
                              typeof(double));
      }
      RunType = ReturnType.Double;
      End = LastToken;
    }
  }
}
