/*
 * Parses a Logo 'run' statement, or a bare bracketed block, into a node whose expression runs its
 * argument as code. A literal list argument is reparsed and precompiled at parse time, and the
 * node takes over that list's expression and flags. Any other argument gets a runtime tree that
 * evaluates the value, runs it as a LogoList or as text through an ExecuteCode method, and throws
 * LogoRunException when that returns false. Both factories turn constructor exceptions into a null
 * result, with the message stored on the scanner's buffered token.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Logos
{
  #region class RunStatement
  public sealed class RunStatement : LogoExpression
  {
    // Static factory method to partially hide constructor protection; gets type-specific Token queue,
    // and exception acts as a filter result
    public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get =
      GetImplementation;

    /// <summary>
    /// A null return sends the caller to scan.Buffer for the error; that token gets the message
    /// only while it is still marked correct, so an earlier error is never overwritten, and an
    /// empty message becomes ParserStopped.
    /// </summary>
    static private LogoExpression GetImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
    {
      try
      {
        return new RunStatement(scan, parent, wExpr, false);
      }
      catch (Exception exc)
      {
        if ((scan.Buffer != null) && scan.Buffer.IsCorrect)
        {
          if (exc.Message != String.Empty)
            scan.Buffer.Error = exc.Message;
          else
            scan.Buffer.Error = ParserMessages.ParserStopped;
        }
        return null;
      }
    }

    /// <summary>
    /// Parses a block that has no 'run' keyword and reports failure in the same way as
    /// GetImplementation.
    /// </summary>
    public static RunStatement GetRunBlock(TokenQueue scan, Parser parent, ParameterExpression wExpr)
    { // one statement block, not subblocks
      try
      {
        RunStatement result = new RunStatement(scan, parent, wExpr, true);
        // When the whole argument is one literal list, its subexpressions replace the list
        // wrapper, so the block holds its statements directly.
        ConstListStatement block = (result.Subexpr.Count == 1) ? result.Subexpr[0] as ConstListStatement : null;
        if (block != null)
        { // avoid both expr error and block stack overflow
          result.Subexpr.Clear();
          result.Subexpr.AddRange(block.Subexpr);
        }
        return result;
      }
      catch (Exception exc)
      {
        if ((scan.Buffer != null) && scan.Buffer.IsCorrect)
        {
          if (exc.Message != String.Empty)
            scan.Buffer.Error = exc.Message;
          else
            scan.Buffer.Error = ParserMessages.ParserStopped;
        }
        return null;
      }
    }

    /// <summary>
    /// Reads the optional keyword and one argument from mainInputScan. Soft errors set IsCorrect or
    /// Error and return early. Running out of tokens throws LogoCompilerException, which the
    /// factories catch.
    /// </summary>
    private RunStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool noRunKeyword = false)
               : base(scan, parent, ReturnType.Null)
    {
      // check if we have the block statement with no preceding 'run' keyword
      if (noRunKeyword)
      { // let the parser decide when to stop
        Name = ParserMessages.CodeListStatement;
        if (Configuration.AcceptNewlineBeforeBlocks)
          while ((mainInputScan.Count > 0) && (mainInputScan.Front.Class == Token.TClass.Newline))
            mainInputScan.BufferFront(); // move to expr start
        // Front only peeks, so in block form the opening token stays queued for ParseArgExpression
        // and just marks where the node begins.
        if (mainInputScan.Count > 0)
          FirstToken = LastToken = Begin = mainInputScan.Front;
        else
          throw new LogoCompilerException(ParserMessages.UnexpectedEnd);
      }
      else
      { // must have 'run' keyword
        Class = UiClass.Keyword;
        Name = Keywords.RUN;
        ParseFirstToken();
        if (FirstToken == null)
          throw new LogoCompilerException(ParserMessages.UnexpectedEnd);
        else if (FirstToken.Hash != hashRun)
        {
          FirstToken.Error = ParserMessages.UnexpectedToken;
          IsCorrect = false;
          return;
        }
        if (Configuration.AcceptNewlineBeforeBlocks)
          while ((mainInputScan.Count > 0) && (mainInputScan.Front.Class == Token.TClass.Newline))
            mainInputScan.BufferFront(); // move to expr start
      }
      // now parse run arg
      LogoExpression arg = ParseArgExpression(mainInputScan, this, wExpr);
      // The checks run in order: the argument is unparsable, is incorrect, has no value (error on
      // the argument), or is a bare newline (error on this node).
      if (arg == null)
      {
        Error = ParserMessages.ExprFormat;
        return;
      }
      // The argument is recorded before its correctness is checked, so the token span and ToString
      // include it even on failure.
      subexprList.Add(arg);
      LastToken = arg.LastToken;
      End = LastToken;
      if (!arg.IsCorrect)
      {
        IsCorrect = false;
        return;
      }
      if (arg.RunType == ReturnType.Null)
      {
        arg.Error = ParserMessages.ExpectedValue;
        IsCorrect = false;
        return;
      }
      else if (arg.RunType == ReturnType.Newline)
      {
        Error = ParserMessages.UnexpectedEnd;
        return;
      }
      ConstListStatement argUnboxer = arg as ConstListStatement;

      if (argUnboxer != null)
      { // maybe it's code?
        // A non-empty string back from ReparseAsCode, or a list without an Expr, marks the node
        // incorrect. Otherwise the list's precompiled code becomes this node's expression.
        string code = argUnboxer.ReparseAsCode(wExpr, !noRunKeyword);
        if ((code != String.Empty) || (argUnboxer.Expr == null))
          IsCorrect = false;
        else
        { // code is now parent's Subexpr; swallow ConstListStatement argument Precompiled Expr;
          expression = argUnboxer.Precompile(wExpr, false);
          if (expression == null)
            IsCorrect = false;
          CanOutputBlock = argUnboxer.CanOutputBlock;
          RepCounting = argUnboxer.RepCounting;
          RunType = argUnboxer.RunType;
          OutType = argUnboxer.OutType;
        }
        return;
      }

      // code is enclosed
      List<Expression> stmt = new List<Expression>();
      ParameterExpression list = Expression.Variable(typeof(LogoList), "list");
      ParameterExpression res = Expression.Variable(typeof(object), "result");
      ParameterExpression lre = Expression.Variable(typeof(LogoRunException), "exception");
      // emText and lre serve the shared failure block. The message is DynamicRunError, a newline
      // and the argument's ToString. The thrown exception carries this node's first and last
      // tokens, plus either wExpr.Exception as the inner exception, or wExpr.Error on a new line
      // if that is non-empty.
      ParameterExpression emText = Expression.Variable(typeof(string), "err_msg");
      // exception generation
      BlockExpression exceptionThrowBlock = Expression.Block(new ParameterExpression[] { lre, emText },
        Expression.Assign(emText, Expression.Constant(ParserMessages.DynamicRunError + Environment.NewLine, typeof(string))),
        Expression.Assign(emText, Expression.Call(
          typeof(string).GetMethod("Concat", new Type[] { typeof(string), typeof(string) }),
            emText, Expression.Call(Expression.Convert(arg.Expr, typeof(object)), typeof(object).GetMethod("ToString")))),
        Expression.IfThenElse(Expression.NotEqual(Expression.Property(wExpr, "Exception"), Expression.Constant(null)),
          Expression.Assign(lre, Expression.New(LogoRunException.c_Token_Token_str_Exc,
            Expression.Constant(FirstToken, typeof(Token)), Expression.Constant(LastToken, typeof(Token)), emText, Expression.Property(wExpr, "Exception"))),
        Expression.IfThenElse(Expression.NotEqual(Expression.Property(wExpr, "Error"), Expression.Constant(String.Empty)),
          Expression.Assign(lre, Expression.New(LogoRunException.c_Token_Token_str,
            Expression.Constant(FirstToken, typeof(Token)), Expression.Constant(LastToken, typeof(Token)),
            Expression.Call(typeof(string).GetMethod("Concat", new Type[] { typeof(string), typeof(string), typeof(string) }),
                emText, Expression.Constant(Environment.NewLine), Expression.Property(wExpr, "Error")))),
          Expression.Assign(lre, Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(FirstToken, typeof(Token)),
            Expression.Constant(LastToken, typeof(Token)), emText)))),
        Expression.Throw(lre));


      // A list-typed argument needs no type test. It is stored, checked against output requests if
      // it can output, and executed with the keyword flag; the block yields res.
      if (arg.RunType == ReturnType.List)
      {
        stmt.Add(Expression.Assign(list, arg.Expr));
        if (arg.CanOutputBlock)
          stmt.Add(ThrowIfOutputReq(wExpr, arg));
        stmt.Add(Expression.IfThen(
          Expression.IsFalse(Expression.Call(list, LogoList.m_ExecuteCode,
            wExpr, Expression.Constant(!noRunKeyword), res)), exceptionThrowBlock));
        stmt.Add(res);
        expression = Expression.Block(typeof(object), new ParameterExpression[] { list, res }, stmt);
      }
      else
      {                   
        // An untyped value has its promise resolved and is rejected if null. A LogoList is then
        // run directly; anything else becomes text (doubles formatted with
        // Configuration.NumFormat) and is run with this node's Parent parser.
        ParameterExpression var = Expression.Variable(typeof(object), "var");
        ParameterExpression str = Expression.Variable(typeof(string), "str");

        // run and catch exception
        stmt.Add(Expression.Assign(var, Expression.Convert(arg.Expr, typeof(object))));
        if (arg.CanOutputBlock)
          stmt.Add(ThrowIfOutputReq(wExpr, arg));
        stmt.Add(ProcessPromise(var));
        stmt.Add(ThrowIfNull(var, wExpr, arg));
        stmt.Add(Expression.Assign(list, Expression.TypeAs(var, typeof(LogoList))));
        stmt.Add(
          Expression.IfThenElse(Expression.NotEqual(list, Expression.Constant(null)),
            Expression.IfThen( Expression.IsFalse(Expression.Call(list, LogoList.m_ExecuteCode,
              wExpr, Expression.Constant(!noRunKeyword), res)), exceptionThrowBlock),
            Expression.IfThen(Expression.IsFalse(Expression.Call(LogoExpression.m_ExecuteCode_5arg, new Expression[]
              { Expression.Block(typeof(string), new ParameterExpression[] { str },
                  Expression.IfThenElse(Expression.TypeIs(var, typeof(Double)),
                    Expression.Assign( str, Expression.Call( Expression.Convert(var, typeof(Double)),
                      typeof(Double).GetMethod("ToString", new Type[] { typeof(System.Globalization.NumberFormatInfo) }),
                        Expression.Constant(Configuration.NumFormat))),
                    Expression.Assign(str, Expression.Call(var, typeof(Object).GetMethod("ToString")))),
                  str),
                Expression.Constant(Parent, typeof(Parser)), wExpr, Expression.Constant(!noRunKeyword), res
              })), exceptionThrowBlock)));
        stmt.Add(res);
        expression = Expression.Block(typeof(object), new ParameterExpression[]
          { list, var, res }, stmt);
      }
      // The code is unknown until run time, so the dynamic form is typed Var and may output.
      OutType = RunType = ReturnType.Var;
      CanOutputBlock = true;
      RepCounting = true;
    }

    private static readonly int hashRun = Keywords.RUN.GetHashCode();

    /// <summary>
    /// A keyword node gives "run " plus its argument. A block gives its statements space-separated
    /// inside brackets. Either form is wrapped in parentheses when the node is enclosed.
    /// </summary>
    public override string ToString()
    {
      string result = String.Empty;
      if (FirstToken.Hash == hashRun)
        result = Keywords.RUN + ' ';
      else
        result = "[";
      if (subexprList.Count > 0)
        result += subexprList[0].ToString();
      for (int i = 1; i < subexprList.Count; i++)
        result += ' ' + subexprList[i].ToString();
      if (FirstToken.Hash != hashRun)
        result += ']';
      if (!IsEnclosed)
        return result;
      else
        return '(' + result + ')';
    }
  }
  #endregion
}
