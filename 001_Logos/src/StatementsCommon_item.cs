/*
 * Parses the ITEM and REF keyword statements and the infix reference form, and compiles item
 * access on a list, property list, array, string, number, boolean or runtime value into an
 * expression tree. ITEM reads its index argument before the thing, while REF and the infix form
 * hold the thing first, so thingArgIdx and indexArgIdx record where each one sits in subexprList.
 * ITEM builds its expression in the constructor, and the two reference forms build it on the first
 * read of Expr. PrepareGetValue is public for reuse: it picks the accessor from the index type and
 * the configured origin, wraps the access in a try/catch, and routes each caught exception through
 * RethrowException to raise a LogoRunException with token positions.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using Logos.Variables;


namespace Logos
{
  public sealed class ItemStatement : LogoExpression
  {
    #region Interfaces

    //public semantics
    public static readonly string RefSymbol = ",";
    public static readonly int RefSymbolHash = RefSymbol.GetHashCode();
    public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetItem = GetItemImplementation;
    public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetRef = GetRefImplementation;
    /// <summary>
    /// The method is looked up by its exact parameter list. If RethrowException's signature
    /// changes, this returns null and building the catch block in PrepareGetValue fails.
    /// </summary>
    public static readonly MethodInfo m_RethrowException = typeof(ItemStatement).GetMethod("RethrowException", new Type[] { typeof(Exception), typeof(Workspace), typeof(Token), typeof(Token), typeof(Token), typeof(Token), typeof(string), typeof(Token), typeof(Token) });

    #endregion

    #region Internals

    //private members
    private static readonly int hashRef = Keywords.REF.GetHashCode();
    private static readonly int hashItem = Keywords.ITEM.GetHashCode();

    private readonly Mode mode;
    /// <summary>
    /// False until PrepareGetValue has run for this instance. The Expr getter uses it to build the
    /// tree once, on first read.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// Positions of the thing and index arguments in subexprList. They differ by mode because ITEM
    /// parses the index first.
    /// </summary>
    private int thingArgIdx;
    private int indexArgIdx;
    /// <summary>
    /// Workspace parameter kept for the deferred build in Expr. It is set only in the reference
    /// modes.
    /// </summary>
    private ParameterExpression wExprParam;

    //private methods
    private static ItemStatement GetItemImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
    {
      try {
        return new ItemStatement(scan, parent, wExpr, Mode.Item);
      }
      catch (Exception) {
        if (scan.Buffer != null && scan.Buffer.IsCorrect)
          scan.Buffer.Error = ParserMessages.ParserStopped;
        return null;
      }
    }
    private static ItemStatement GetRefImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
    {
      try {
        return new ItemStatement(scan, parent, wExpr, Mode.Ref);
      }
      catch (Exception) {
        if (scan.Buffer != null && scan.Buffer.IsCorrect)
          scan.Buffer.Error = ParserMessages.ParserStopped;
        return null;
      }
    }

    /// <summary>
    /// Wraps an infix reference parsed elsewhere by reusing that statement's two subexpressions and
    /// token span. It fails with UnexpectedToken when the infix statement is not a reference.
    /// </summary>
    public ItemStatement(TokenQueue scan, InfixStatement refInfix, ParameterExpression wExpr)
      : base(scan, refInfix.Parent, ReturnType.Null) {
      Name = Keywords.REF;
      mode = Mode.RefInfix;
      if (refInfix.IsReference) {
        subexprList.AddRange(refInfix.Subexpr);
        FirstToken = refInfix.FirstToken;
        Begin = refInfix.Begin;
        LastToken = refInfix.LastToken;
        End = refInfix.End;
        RepCounting = refInfix.RepCounting;
        wExprParam = wExpr;
        thingArgIdx = 0;
        indexArgIdx = 1;
        // RunType is a provisional guess made before the tree exists: collection-like or
        // runtime-typed things give Var, and anything else gives String. The Expr getter later
        // overwrites it with the type PrepareGetValue reports.
        switch (subexprList[thingArgIdx].RunType) {
        case ReturnType.Var:
        case ReturnType.List:
        case ReturnType.PList:
        case ReturnType.Array:
          RunType = ReturnType.Var;
          break;
        default:
          RunType = ReturnType.String;
          break;
        }
        IsReference = true;
        return;
      }
      Error = ParserMessages.UnexpectedToken;
    }

    /// <summary>
    /// Constructor for the keyword forms. RefInfix instances come from the public constructor, so a
    /// RefInfix mode here returns with no name or error.
    /// </summary>
    private ItemStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, Mode m)
      : base(scan, parent, ReturnType.Null) {
      Class = UiClass.Keyword;
      mode = m;
      int hash = 0x00;
      switch (m) {
      case Mode.Item: Name = Keywords.ITEM; hash = hashItem; break;
      case Mode.Ref: Name = Keywords.REF; hash = hashRef; break;
      default: return;
      }
      //Parse the first token
      ParseFirstToken();
      //Is this a known token
      if (FirstToken.Hash == hash) {
        switch (m) {
        case Mode.Item:
          // The index is parsed before the thing, so subexprList holds [index, thing] and the
          // positions below are 1 and 0.
          if (!PrepareIdx(wExpr))
            return;
          if (!PrepareThing(wExpr))
            return;
          thingArgIdx = 1;
          indexArgIdx = 0;
          ReturnType itemType;
          // ITEM compiles at once. A null result from an unsupported argument type leaves
          // expression null, and the error sits on that argument.
          expression = PrepareGetValue(this, thingArgIdx, indexArgIdx, wExpr, out itemType);
          RunType = itemType;
          initialized = true;
          break;
        case Mode.Ref:
          // REF parses the thing and then the index, giving [thing, index]. Compilation waits for
          // the Expr getter, and the statement is marked as a reference.
          if (!PrepareThing(wExpr))
            return;
          if (!PrepareIdx(wExpr))
            return;
          wExprParam = wExpr;
          thingArgIdx = 0;
          indexArgIdx = 1;
          switch (subexprList[thingArgIdx].RunType) {
          case ReturnType.Var:
          case ReturnType.List:
          case ReturnType.PList:
          case ReturnType.Array:
            RunType = ReturnType.Var;
            break;
          default:
            RunType = ReturnType.String;
            break;
          }
          IsReference = true;
          break;
        default: return;
        }
        End = LastToken;
        return;
      }
      Error = ParserMessages.UnexpectedToken;
    }

    /// <summary>
    /// Lazy build for REF and the infix form. For ITEM, initialized is already true, so the
    /// constructor's expression is returned.
    /// </summary>
    public override Expression Expr { 
      get {
        if (!initialized) {
          ReturnType valueType;
          expression = PrepareGetValue(this, thingArgIdx, indexArgIdx, wExprParam, out valueType);
          RunType = valueType;
          initialized = true;
        }
        return expression; 
      } 
    }

    /// <summary>
    /// Parses the next argument as the index, adds it to subexprList and extends LastToken. A
    /// missing argument sets ExprFormat, and a wrong type only clears IsCorrect. RepCounting is
    /// OR-ed, so either argument can set it.
    /// </summary>
    private bool PrepareIdx(ParameterExpression wExpr)
    {
      LogoExpression idxArgExpr = ParseArgExpression(mainInputScan, this, wExpr, false, CancellationToken.None, FnCallMode.Call, "arg");
      // We need to drop it here already
      if (idxArgExpr == null) {
        Error = ParserMessages.ExprFormat;
        return false;
      }
      LastToken = idxArgExpr.LastToken;
      subexprList.Add(idxArgExpr);

      if (!idxArgExpr.IsCorrect || !IsStringValue(idxArgExpr)) {
        IsCorrect = false;
        return false;
      }
      RepCounting |= idxArgExpr.RepCounting;
      return true;
    }

    /// <summary>
    /// Works like PrepareIdx, but the thing argument must be a string or collection value.
    /// </summary>
    private bool PrepareThing(ParameterExpression wExpr)
    {
      LogoExpression thingArgExpr = ParseArgExpression(mainInputScan, this, wExpr, false, CancellationToken.None, FnCallMode.Call, "arg");
      // We need to drop it here already
      if (thingArgExpr == null) {
        Error = ParserMessages.ExprFormat;
        return false;
      }
      LastToken = thingArgExpr.LastToken;
      subexprList.Add(thingArgExpr);

      if (!thingArgExpr.IsCorrect || !IsStringOrCollectionValue(thingArgExpr, true)) {
        IsCorrect = false;
        return false;
      }
      RepCounting |= thingArgExpr.RepCounting;
      return true;
    }

    public override string ToString()
    {
      // The infix form is rendered as its two subexpressions joined by RefSymbol, in parentheses
      // when enclosed. The keyword forms use the base rendering.
      if (mode == Mode.RefInfix) {
        string res;
        if (subexprList.Count == 2)
          res = subexprList[0].ToString() + RefSymbol + subexprList[1].ToString();
        else return "(" + ParserMessages.ErrorStatement + ')';
        if (!IsEnclosed)
          return res;
        return '(' + res + ')';
      }
      return base.ToString();
    }

    /// <summary>
    /// Returns a tree that yields the item and reports its type through runtype. When the index or
    /// thing type is unsupported, it returns null with runtype Null and puts the error on that
    /// argument. prototype supplies the subexpressions and the token span used for runtime errors.
    /// </summary>
    public static Expression PrepareGetValue(LogoExpression prototype, int thingArgIdx, int idxArgIdx, ParameterExpression wExpr, out ReturnType runtype)
    {
      LogoExpression thingArgExpr = prototype.Subexpr[thingArgIdx];
      LogoExpression idxArgExpr = prototype.Subexpr[idxArgIdx];

      Expression idxArg;
      MethodInfo ILogoRCollection_getItem;
      MethodInfo String_getChar;
      ParameterExpression dval, sval, oval;
      switch (idxArgExpr.RunType) {
      case ReturnType.Double:
        // With origin 0 the accessor overloads take only the index. Otherwise the _int overloads
        // also receive the origin as an int constant, so origin 1 passes (idx, 1).
        if (Configuration.DefOriginValue == 0) {
          ILogoRCollection_getItem = m_ILogoRCollection_getItem_d;
          String_getChar = m_String_getChar_d;
        } else {
          ILogoRCollection_getItem = m_ILogoRCollection_getItem_d_int;
          String_getChar = m_String_getChar_d_int;
        }
        // When the argument can produce output, its value goes into a temporary. That way
        // ThrowIfOutputReq runs after evaluation and before the value is used.
        if (idxArgExpr.CanOutputBlock)
          idxArg = Expression.Block(typeof(double), new ParameterExpression[] { dval = Expression.Variable(typeof(double), "dval") },
            Expression.Assign(dval, idxArgExpr.Expr), ThrowIfOutputReq(wExpr, idxArgExpr), dval);
        else {
          idxArg = idxArgExpr.Expr;
        }
        break;
      case ReturnType.String:
        if (Configuration.DefOriginValue == 0) {
          ILogoRCollection_getItem = m_ILogoRCollection_getItem_str;
          String_getChar = m_String_getChar_str;
        } else {
          ILogoRCollection_getItem = m_ILogoRCollection_getItem_str_int;
          String_getChar = m_String_getChar_str_int;
        }
        if (idxArgExpr.CanOutputBlock)
          idxArg = Expression.Block(typeof(string), new ParameterExpression[] { sval = Expression.Variable(typeof(string), "sval") },
            Expression.Assign(sval, idxArgExpr.Expr), ThrowIfOutputReq(wExpr, idxArgExpr), sval);
        else {
          idxArg = idxArgExpr.Expr;
        }
        break;
      case ReturnType.Var:
        if (Configuration.DefOriginValue == 0) {
          ILogoRCollection_getItem = m_ILogoRCollection_getItem_o;
          String_getChar = m_String_getChar_o;
        } else {
          ILogoRCollection_getItem = m_ILogoRCollection_getItem_o_int;
          String_getChar = m_String_getChar_o_int;
        }
        // A runtime-typed index is boxed, passed through ProcessPromise and checked for null
        // before use. When the output check is needed, it sits between promise processing and the
        // null check.
        if (!idxArgExpr.CanOutputBlock) {
          idxArg = Expression.Block(typeof(object), new ParameterExpression[] { oval = Expression.Variable(typeof(object), "oval") },
            Expression.Assign(oval, Expression.Convert(idxArgExpr.Expr, typeof(object))), ProcessPromise(oval), 
            ThrowIfNull(oval, wExpr, idxArgExpr), oval);
        } else
          idxArg = Expression.Block(typeof(object), new ParameterExpression[] { oval = Expression.Variable(typeof(object), "oval") },
            Expression.Assign(oval, Expression.Convert(idxArgExpr.Expr, typeof(object))), ProcessPromise(oval), 
            ThrowIfOutputReq(wExpr, idxArgExpr), ThrowIfNull(oval, wExpr, idxArgExpr), oval);

        break;
      default:
        idxArgExpr.Error = ParserMessages.ExpectedString;
        runtype = ReturnType.Null;
        return null;
      }

      ParameterExpression c = Expression.Variable(typeof(ILogoRCollection), "coll");
      ParameterExpression s = Expression.Variable(typeof(string), "str");
      ParameterExpression d = Expression.Variable(typeof(double), "num");
      ParameterExpression b = Expression.Variable(typeof(bool), "bvalue");
      ParameterExpression obj = Expression.Variable(typeof(object), "obj");
      Expression org = Expression.Constant(Configuration.DefOriginValue, typeof(int));

      Expression[] args;
      Expression[] strArgs;
      if (Configuration.DefOriginValue == 0) {
        args = new Expression[] { idxArg };
        // Slot 0 is a placeholder for the string argument. It is filled below once the thing type
        // is known.
        strArgs = new Expression[] { null, idxArg };
      }
      else {
        args = new Expression[] { idxArg, org };
        strArgs = new Expression[] { null, idxArg, org };
      }
      List<Expression> blockList = new List<Expression>();

      Expression expr;
      switch (thingArgExpr.RunType) {
      case ReturnType.List:
      case ReturnType.PList:
      case ReturnType.Array:
        // Collections call the chosen getItem method on the collection instance, and the result is
        // typed Var.
        if (!thingArgExpr.CanOutputBlock)
          expr = Expression.Call(thingArgExpr.Expr, ILogoRCollection_getItem, args);
        else
          expr = Expression.Block(typeof(object), new[] { c },
            Expression.Assign(c, thingArgExpr.Expr), ThrowIfOutputReq(wExpr, thingArgExpr), 
            Expression.Call(c, ILogoRCollection_getItem, args));
        runtype = ReturnType.Var;
        break;
      case ReturnType.String:
        // Strings go to the static String_getChar method, with the string as first argument
        // followed by the index and, if set, the origin.
        if (!thingArgExpr.CanOutputBlock) {
          strArgs[0] = thingArgExpr.Expr;
          expr = Expression.Call(String_getChar, strArgs);
        } else {
          strArgs[0] = s;
          expr = Expression.Block(typeof(string), new[] { s },
            Expression.Assign(s, thingArgExpr.Expr), ThrowIfOutputReq(wExpr, thingArgExpr),
            Expression.Call(String_getChar, strArgs));
        }
        runtype = ReturnType.String;
        break;
      // Numbers are first converted to text with Configuration.NumFormat, so the index addresses
      // the formatted number and the result is a String.
      case ReturnType.Double:
        strArgs[0] = s;
        blockList.Add(Expression.Assign(d, thingArgExpr.Expr));
        if (thingArgExpr.CanOutputBlock)
          blockList.Add(ThrowIfOutputReq(wExpr, thingArgExpr));
        blockList.Add(Expression.Assign(s, Expression.Call(d, m_Double_ToString, Expression.Constant(Configuration.NumFormat, typeof(System.Globalization.NumberFormatInfo)))));
        blockList.Add(Expression.Call(String_getChar, strArgs));
        expr = Expression.Block(typeof(string), new[] { d, s }, blockList);
        runtype = ReturnType.String;
        break;
      // Booleans are converted with m_Bool_ToString before the same string lookup.
      case ReturnType.Bool:
        strArgs[0] = s;
        blockList.Add(Expression.Assign(b, thingArgExpr.Expr));
        if (thingArgExpr.CanOutputBlock)
          blockList.Add(ThrowIfOutputReq(wExpr, thingArgExpr));
        blockList.Add(Expression.Assign(s, Expression.Call(b, m_Bool_ToString)));
        blockList.Add(Expression.Call(String_getChar, strArgs));
        expr = Expression.Block(typeof(string), new[] { b, s }, blockList);
        runtype = ReturnType.String;
        break;
      // Runtime-typed things are dispatched when the tree runs. An ILogoRCollection uses getItem,
      // while a string, double or bool is turned into a string and passed to String_getChar. Any
      // other value sets ExpectedStringOrCollection on the workspace and throws a LogoRunException
      // over the thing's tokens. The result lands in raw as an object.
      case ReturnType.Var:
        strArgs[0] = s;
        ParameterExpression raw = Expression.Variable(typeof(object));
        blockList.Add(Expression.Assign(obj, Expression.Convert(thingArgExpr.Expr, typeof(object))));
        blockList.Add(ProcessPromise(obj));
        if (thingArgExpr.CanOutputBlock)
          blockList.Add(ThrowIfOutputReq(wExpr, thingArgExpr));
        blockList.Add(ThrowIfNull(obj, wExpr, thingArgExpr));
        blockList.Add(Expression.Assign(c, Expression.TypeAs(obj, typeof(ILogoRCollection))));
        blockList.Add(Expression.IfThenElse(Expression.NotEqual(c, Expression.Constant(null)),
          Expression.Assign(raw, Expression.Call(c, ILogoRCollection_getItem, args)),
          Expression.Block(new[] { s },
            Expression.Assign(s, Expression.TypeAs(obj, typeof(string))),
            Expression.IfThen(Expression.Equal(s, Expression.Constant(null)),
              Expression.IfThenElse(Expression.TypeIs(obj, typeof(double)),
                Expression.Assign(s, Expression.Call(Expression.Convert(obj, typeof(double)), m_Double_ToString, Expression.Constant(Configuration.NumFormat, typeof(System.Globalization.NumberFormatInfo)))),
                Expression.IfThen(Expression.TypeIs(obj, typeof(bool)),
                  Expression.Assign(s, Expression.Call(Expression.Convert(obj, typeof(bool)), m_Bool_ToString))
                )
              )
            ),
            Expression.IfThenElse(Expression.NotEqual(s, Expression.Constant(null)),
              Expression.Assign(raw, Expression.Convert(Expression.Call(String_getChar, strArgs), typeof(object))),
              Expression.Block(Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(ParserMessages.ExpectedStringOrCollection)),
                Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str,
                  Expression.Constant(thingArgExpr.FirstToken, typeof(Token)),
                  Expression.Constant(thingArgExpr.LastToken, typeof(Token)),
                  Expression.Call(wExpr, Workspace.m_getError)))
              )
            )
          )
        ));
        blockList.Add(raw);
        expr = Expression.Block(typeof(object), new[] { obj, c, raw }, blockList);
        runtype = ReturnType.Var;
        break;
      default:
        thingArgExpr.Error = ParserMessages.ExpectedStringOrCollection;
        runtype = ReturnType.Null;
        return null;
      }

      // The catch body must match the try body's type, so it ends with a default of that type.
      // That default is never reached, because RethrowException always throws.
      Expression defreturn;
      Type catchType;
      switch (runtype) {
      case ReturnType.Var:
        defreturn = Expression.Constant(null, typeof(object));
        catchType = typeof(object);
        break;
      case ReturnType.String:
        defreturn = Expression.Constant(String.Empty, typeof(string));
        catchType = typeof(string);
        break;
      default:
        defreturn = Expression.Constant(null, typeof(object));
        catchType = typeof(object);
        break;
      }

      ParameterExpression exc = Expression.Variable(typeof(System.Exception), "e");
      // Each exception from the access goes to RethrowException with the statement, thing and
      // index token spans and the index text.
      return Expression.TryCatch(expr, Expression.Catch(exc, Expression.Block(catchType,
        Expression.Call(m_RethrowException, exc, wExpr,
        Expression.Constant(prototype.FirstToken, typeof(Token)),
        Expression.Constant(prototype.LastToken, typeof(Token)),
        Expression.Constant(thingArgExpr.FirstToken, typeof(Token)),
        Expression.Constant(thingArgExpr.LastToken, typeof(Token)),
        Expression.Constant(idxArgExpr.ToString(), typeof(string)),
        Expression.Constant(idxArgExpr.FirstToken, typeof(Token)),
        Expression.Constant(idxArgExpr.LastToken, typeof(Token))),
        defreturn)));
    }

    /// <summary>
    /// Maps a caught exception to a LogoRunException and always throws. Range and missing-key
    /// errors point at the whole statement, and they use the OutOfRange message with the index text
    /// when the exception message is blank.
    /// </summary>
    public static void RethrowException(Exception e, Workspace w, Token p0, Token p1, Token thing0, Token thing1, string idxStr, Token idx0, Token idx1)
    {
      if (e is IndexOutOfRangeException || e is ArgumentOutOfRangeException || e is System.Collections.Generic.KeyNotFoundException) { 
        //The catched exceptions do not have messages
        if (String.IsNullOrWhiteSpace(e.Message))
          w.Error = String.Format(VariableMessages.OutOfRange, idxStr);
        else
          w.Error = e.Message;
        throw new LogoRunException(p0, p1, w.Error);
      }
      // This check comes after the range case because ArgumentOutOfRangeException derives from
      // ArgumentException. Other argument errors are reported on the index's tokens.
      if (e is ArgumentException) {
        //The data is an arg of the Item statement
        w.Error = e.Message;
        throw new LogoRunException(idx0, idx1, w.Error);
      }
      // An existing LogoRunException keeps its position if it has both tokens. Otherwise it is
      // raised again over the statement's span.
      if (e is LogoRunException) {
        w.Error = e.Message;
        var ex = e as LogoRunException;
        if (ex.FirstToken == null || ex.LastToken == null)
          throw new LogoRunException(p0, p1, ex.Message);
        else
          throw e;
      }
      // For any other exception, the message is copied to the workspace and thrown over the
      // statement span.
      w.Error = e.Message;
      throw new LogoRunException(p0, p1, w.Error);
    }

    private enum Mode
    {
      Item,
      Ref,
      RefInfix
    };

    #endregion

  }
}
