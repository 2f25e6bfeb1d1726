/*
 * Parses the list-to-array and array-to-list keyword statements, which take one argument each, and
 * compiles each into an expression tree that builds a new LogoArray or LogoList from the
 * argument's collection. The two public delegates are the parser entry points, and each calls the
 * private constructor with its Mode. The constructor checks the first token against the keyword
 * hash for that mode, parses the argument, checks its type and sets RunType. Any exception during
 * construction becomes a null result, and the token buffer is marked as stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;


namespace Logos
{
  public sealed class ArrayListConvStatement : LogoExpression
  {
    #region Interfaces

    //public semantics
    public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetToArray = GetToArrayImplementation;
    public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetToList = GetToListImplementation;

    #endregion

    #region Internals

    //private members
    private static readonly int hashToArray = Keywords.LISTTOARRAY.GetHashCode();
    private static readonly int hashToList = Keywords.ARRAYTOLIST.GetHashCode();

    //private methods
    private static ArrayListConvStatement GetToArrayImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
    {
      try {
        return new ArrayListConvStatement(scan, parent, wExpr, Mode.ToArray);
      }
      catch (Exception) {
        if (scan.Buffer != null && scan.Buffer.IsCorrect)
          scan.Buffer.Error = ParserMessages.ParserStopped;
        return null;
      }
    }
    private static ArrayListConvStatement GetToListImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
    {
      try {
        return new ArrayListConvStatement(scan, parent, wExpr, Mode.ToList);
      }
      catch (Exception) {
        if (scan.Buffer != null && scan.Buffer.IsCorrect)
          scan.Buffer.Error = ParserMessages.ParserStopped;
        return null;
      }
    }
    private ArrayListConvStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, Mode m)
      : base(scan, parent, ReturnType.Null) {
      Class = UiClass.Keyword;
      int hash = 0;
      switch (m) {
      case Mode.ToArray: hash = hashToArray; break;
      case Mode.ToList: hash = hashToList; break;
      }
      //Parse the first token
      ParseFirstToken();
      Name = FirstToken.CodeLower;
      //Is this a known token
      if (FirstToken.Hash == hash) {
        LogoExpression arg0Expr = ParseArgExpression(mainInputScan, this, wExpr, false, CancellationToken.None, FnCallMode.Call, "arg");
        // We need to drop it here already
        if (arg0Expr == null) {
          Error = ParserMessages.ExprFormat;
          return;
        }

        LastToken = arg0Expr.LastToken;
        subexprList.Add(arg0Expr);
        RepCounting = arg0Expr.RepCounting;

        switch (m) {
        case Mode.ToArray:
          // A wrong-typed argument only clears IsCorrect. No message is set here, and expression
          // stays unset.
          if (!arg0Expr.IsCorrect || !IsListValue(arg0Expr)) {
            IsCorrect = false;return;
          }
          // The LogoArray constructor overload that takes an ILogoRCollection is picked by
          // reflection, and the converted argument supplies its elements.
          expression = Expression.New(typeof(LogoArray).GetConstructor(new Type[] { typeof(ILogoRCollection) }), ParseListValue(arg0Expr, wExpr));
          RunType = ReturnType.Array;
          break;
        case Mode.ToList:
          if (!arg0Expr.IsCorrect || !IsArrayValue(arg0Expr)) {
            IsCorrect = false;return;
          }
          expression = Expression.New(typeof(LogoList).GetConstructor(new Type[] { typeof(ILogoRCollection) }), ParseRWCollectionValue(arg0Expr, wExpr));
          RunType = ReturnType.List;
          break;
        }
        End = LastToken;
        return;
      }
      // Reached when the first token's hash differs from the keyword hash of the requested mode.
      Error = ParserMessages.UnexpectedToken;
    }

    private enum Mode
    {
      ToArray,
      ToList
    };

    #endregion
  }
}
