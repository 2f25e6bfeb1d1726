/*
 * Parses the product primitive into a LINQ expression that yields a double and folds constant
 * operands at parse time. Get calls GetImplementation, which runs the private constructor and
 * returns null if it throws. Two arguments are always read. When enclosed is true, further
 * arguments are taken from mainInputScan until it is empty, and each one is multiplied onto the
 * running result, so the accumulated expression and the IsConstant flag are state shared across
 * loop iterations.
 */
using System;
using System.Linq.Expressions;
using Logos.Expressions;

namespace Logos
{
  public sealed class ProdStatement: LogoExpression
  {
    public static Func<TokenQueue,Parser,ParameterExpression,bool,LogoExpression> Get
        = GetImplementation;
    
    private static readonly int hashProd = MathNames.PRODUCT.GetHashCode();
    
    
    private static ProdStatement GetImplementation(TokenQueue scan, Parser parent,
           ParameterExpression wExpr, bool enclosed)
    {
      try {
        return new ProdStatement(scan, parent, wExpr, enclosed);
      } catch {
        // As with the other primitives, a buffer error that was already recorded is kept rather
        // than replaced.
        if (scan.Buffer != null && scan.Buffer.IsCorrect)
            scan.Buffer.Error = ParserMessages.ParserStopped;
        return null;
      }
    }

    private ProdStatement(TokenQueue scan, Parser parent,
           ParameterExpression wExpr, bool enclosed) : 
        base(scan, parent, ReturnType.Null)
    {
      Class = UiClass.Primitive;
      Name = MathNames.PRODUCT; 
      ParseFirstToken();
      if (FirstToken.Hash != hashProd) {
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
      // Only when both leading arguments are constants is the product computed now. Otherwise a
      // Multiply node is built over both numeric values.
      if (arg.IsConstant && rArg.IsConstant) {
        double dArg, dRArg;
        if (!ParseNumConst(arg, out dArg) ||
              !ParseNumConst(rArg, out dRArg))
        {
          IsCorrect = false;
          return;
        }
        ConstValue = dArg * dRArg;
        expression = Expression.Constant(ConstValue, typeof(double));
        IsConstant = true;
      } else {
        expression = Expression.Multiply(ParseNumValue(arg, wExpr), 
                                  ParseNumValue(rArg, wExpr));
      }
      // This is the enclosed form, for example (product 2 3 x 4). Every argument still left in
      // mainInputScan is parsed and multiplied onto the result built so far.
      if (enclosed) {
        while (mainInputScan.Count > 0) {
          LogoExpression rrArg;
          rrArg = ParseArgExpression(mainInputScan, this, wExpr, false, 
                    default(System.Threading.CancellationToken), 
                    FnCallMode.Call, "arg");
          // A missing or non-numeric extra argument stops the whole parse, and the arguments
          // already added stay in subexprList.
          if (rrArg == null) {
            Error = ParserMessages.ExprFormat;
            return;
          }
          LastToken = rrArg.LastToken;
          subexprList.Add(rrArg);
          if (!rrArg.IsCorrect || !IsNumValue(rrArg)) {
            IsCorrect = false;
            return;
          }
          RepCounting |= rrArg.RepCounting;
          // Folding continues only while everything so far is constant. Tracing 2 3 x 4: 2*3 folds
          // to 6, then x makes it 6*x and clears IsConstant, so 4 is appended as (6*x)*4 instead
          // of being folded.
          if (IsConstant && rrArg.IsConstant) {
            double drrArg;
            if (!ParseNumConst(rrArg, out drrArg)) {
              IsCorrect = false;
              return;
            }
            ConstValue = (double)ConstValue * drrArg;
            expression = Expression.Constant(ConstValue, typeof(double));
          } else {
            expression = Expression.Multiply(expression,
                                  ParseNumValue(rrArg, wExpr));
            IsConstant = false;
          }
        }
      }
      // The run type is double on every path, including the folded constant.
      RunType = ReturnType.Double;
      End = LastToken;
    }
  }
}
