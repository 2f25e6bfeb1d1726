/*
 * Parses the FPUT and LPUT primitives and compiles them to expression trees that put a thing at
 * the front or end of a collection. Two argument expressions are parsed in turn: the thing first,
 * then the collection. The collection's static return type picks the code path. Lists and arrays
 * call FirstPut or LastPut directly, numbers and strings call a string helper that adds one
 * character, and values of unknown type (Var) defer to a runtime helper that checks the type. The
 * Mode passed to the constructor selects the keyword hash and the three MethodInfos, so both
 * primitives share one tree-building path.
 */
using How = Logos.ParserMessages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;
using LogoParams = System.Tuple<Logos.LogoExpression, Logos.LogoExpression, System.Linq.Expressions.ParameterExpression>;

namespace Logos 
{
    public sealed class FLPutStatement : LogoExpression
    {
        // *** Constructor

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetFPut = GetFPutImplementation;
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetLPut = GetLPutImplementation;

        /// <summary>
        /// Factory for FPUT. Any exception thrown while constructing makes this return null. The
        /// token buffer is marked ParserStopped only if it has no error yet, so an earlier error is
        /// kept.
        /// </summary>
        private static LogoExpression GetFPutImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new FLPutStatement(scan, parent, wExpr, Mode.First);
            }
            catch
            {
                // Clean up any partial tokenization done by this failed attempt to parse.
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;

                return null;
            }
        }

        private static LogoExpression GetLPutImplementation(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new FLPutStatement(scan, parent, wExpr, Mode.Last);
            }
            catch
            {
                // Clean up any partial tokenization done by this failed attempt to parse.
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;

                return null;
            }
        }

        /// <summary>
        /// The Mode value only picks the expected keyword hash and the helper methods; everything
        /// after the switch is shared.
        /// </summary>
        private FLPutStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, Mode m)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Keyword;

            // code elsewhere has to dispatch the tokenization to the correct constructor.
            // the word fput or lput is already confirmed when entering here.
            int hash = 0;
            MethodInfo mInfoList = null;
            MethodInfo mInfoString = null;
            MethodInfo mInfoResult = null;

            switch (m)
            {
                case Mode.First:
                    hash = hashFPut;
                    mInfoList = m_ILogoRCollection_FirstPut;
                    mInfoString = m_FPutString;
                    mInfoResult = m_FPutResult;
                    break;

                case Mode.Last:
                    hash = hashLPut;
                    mInfoList = m_ILogoRCollection_LastPut;
                    mInfoString = m_LPutString;
                    mInfoResult = m_LPutResult;
                    break;
            }

            // Before creating any subexpressions, set this statement's name, to avoid impacting the CheckSubError mechanism.
            ParseFirstToken();
            Name = FirstToken.CodeLower;


            // If the first token is not the keyword for this mode, control skips to the
            // UnexpectedToken error at the end.
            if (FirstToken.Hash == hash)
            {
                // The first argument is the thing to insert; it is parsed before the collection,
                // matching the Logo argument order.
                LogoExpression firstVal = ParseArgExpression(mainInputScan, this, wExpr, false, default(System.Threading.CancellationToken), FnCallMode.Call, "arg") as LogoExpression;
                if (firstVal == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                LastToken = firstVal.LastToken;
                subexprList.Add(firstVal);

                if (!firstVal.IsCorrect)
                    { IsCorrect = false; return; }
                // A Void result means the argument yields no value, so the error is attached to
                // the argument itself rather than to this statement.
                if (firstVal.RunType == ReturnType.Void)
                    { firstVal.Error = How.ExpectedValue; IsCorrect = false; return; }

                if (firstVal.RunType == ReturnType.Newline)
                    { Error = How.UnexpectedEnd; return; }

                // The second argument is the collection that receives the thing.
                LogoExpression secondVal = ParseArgExpression(mainInputScan, this, wExpr, false, default(System.Threading.CancellationToken), FnCallMode.Call, "arg") as LogoExpression;
                if (secondVal == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                LastToken = secondVal.LastToken;
                subexprList.Add(secondVal);

                if (!secondVal.IsCorrect)
                    { IsCorrect = false; return; }
                if (secondVal.RunType == ReturnType.Void)
                    { secondVal.Error = How.ExpectedValue; IsCorrect = false; return; }

                if (secondVal.RunType == ReturnType.Newline)
                    { Error = How.UnexpectedEnd; return; }

                // The statement counts repetitions if either argument does.
                RepCounting = firstVal.RepCounting || secondVal.RepCounting;
                End = LastToken;

                // Use the same code generation regardless of mode and specific primitive. Code differences are embedded in the Mode m and hash.
                var val = Expression.Variable(typeof(object), "val");
                var cmds = new List<Expression>();
                // The thing is boxed into the val block variable first, so at run time it is
                // evaluated and null-checked before the collection expression runs.
                cmds.Add(Expression.Assign(val, Expression.Convert(firstVal.Expr, typeof(object))));

                if (firstVal.CanOutputBlock)            // output blocking must go in top-level executable code line.
                    cmds.Add(ThrowIfOutputReq(wExpr, firstVal));

                cmds.Add(ThrowIfNull(val, wExpr, firstVal));
               
                // The collection's static return type decides the call. Anything other than List,
                // Array, Double, String or Var is a parse error on the second argument.
                switch (secondVal.RunType)
                {
                    case ReturnType.List:
                        RunType = ReturnType.List;
                        // FirstPut or LastPut is called on the typed list value, and the result is
                        // cast back to LogoList so the block is typed as a list.
                        cmds.Add(Expression.Convert(Expression.Call(ParseListValue(secondVal, wExpr), mInfoList, val), typeof(LogoList)));
                        expression = Expression.Block(typeof(LogoList), new[] { val }, cmds);
                        break;

                    case ReturnType.Array:
                        RunType = ReturnType.Array;
                        cmds.Add(Expression.Convert(Expression.Call(ParseArrayValue(secondVal, wExpr), mInfoList, val), typeof(LogoArray)));
                        expression = Expression.Block(typeof(LogoArray), new[] { val }, cmds);
                        break;

                    // A numeric collection is treated as a word. For example, LPUT 5 12 reaches
                    // LPutString with collection "12" and thing 5, giving "125".
                    case ReturnType.Double:
                    case ReturnType.String:
                        RunType = ReturnType.String;
                        // firstVal is embedded as a constant so the helper can report a run-time
                        // error at the thing argument's tokens.
                        cmds.Add(Expression.Call(mInfoString, ParseStringValue(secondVal, wExpr, false), val, Expression.Constant(firstVal, typeof(LogoExpression))));
                        expression = Expression.Block(typeof(string), new[] { val }, cmds);
                        break;

                    // For Var the collection's type is known only at run time, so its value is
                    // stored in coll, after val, and passed to FPutResult or LPutResult.
                    case ReturnType.Var:
                        RunType = ReturnType.Var;
                        var coll = Expression.Variable(typeof(object), "coll");
                        cmds.Add(Expression.Assign(coll, Expression.Convert(secondVal.Expr, typeof(object))));
                        if (secondVal.CanOutputBlock)            // output blocking must go in top-level executable code line.
                            cmds.Add(ThrowIfOutputReq(wExpr, secondVal));
                        cmds.Add(ThrowIfNull(coll, wExpr, firstVal));   // Even if the list expression is a temp var whose value will be id'ed at run time.
                        // Both argument expressions are passed as constants so the run-time helper
                        // can point its exception at the right source span.
                        cmds.Add(Expression.Call(mInfoResult, coll, val, Expression.Constant(secondVal, typeof(LogoExpression)), Expression.Constant(firstVal, typeof(LogoExpression))));
                        expression = Expression.Block(typeof(object), new[] { coll, val }, cmds);
                        break;

                    default:
                        secondVal.Error = How.ExpectedListArray;
                        IsCorrect = false;
                        break;
                }
                return;
            }

            // Bad first word
            Error = How.UnexpectedToken;
        }


        // *** Private Methods

        private static string FPutString(string collection, object thing, LogoExpression thingArg)
        {
            // Returns the collection with the thing in front. The thing must be a one-character
            // string or a double whose text under Configuration.NumFormat is one character. For
            // example, "a" with "bc" gives "abc". A thing of 12 formats to two characters and
            // raises ExpectedChar, and a thing of any other type raises ExpectedString.
            string s = null;

            var t = thing as string;
            if (t == null && thing is double)
                t = ((double)thing).ToString(Configuration.NumFormat);
            
            if (t != null)
            {
                if (t.Length == 1)
                    s = t + collection;
                else
                    throw new LogoRunException(thingArg.FirstToken, thingArg.LastToken, ParserMessages.ExpectedChar);
            }

            if (s != null)
                return s;
            throw new LogoRunException(thingArg.FirstToken, thingArg.LastToken, ParserMessages.ExpectedString);
        }

        /// <summary>
        /// Same rules as FPutString, but the character is appended: thing "a" with collection "bc"
        /// gives "bca".
        /// </summary>
        private static string LPutString(string collection, object thing, LogoExpression thingArg)
        {
            string s = null;

            var t = thing as string;
            if (t == null && thing is double)
                t = ((double)thing).ToString(Configuration.NumFormat);
            
            if (t != null)
            {
                if (t.Length == 1)
                    s = collection + t;
                else
                    throw new LogoRunException(thingArg.FirstToken, thingArg.LastToken, ParserMessages.ExpectedChar);
            }

            if (s != null)
                return s;
            throw new LogoRunException(thingArg.FirstToken, thingArg.LastToken, ParserMessages.ExpectedString);
        }

        /// <summary>
        /// Run-time dispatch for FPUT when the collection's type was unknown at parse time. An
        /// ILogoRCollection gets FirstPut. A NotSupportedException becomes ExpectedListArray, and
        /// any other exception leaves final null. Strings and doubles, formatted with
        /// Configuration.NumFormat, go through FPutString. Anything else, or a null result from
        /// FirstPut, ends in ExpectedStringOrCollection.
        /// </summary>
        private static object FPutResult(object collection, object thing, LogoExpression collectionArg, LogoExpression thingArg)
        {
            object final;
            var coll = collection as ILogoRCollection;
            if (coll != null)
            {
                try { final = coll.FirstPut(thing); }
                catch (NotSupportedException)
                    { throw new LogoRunException(collectionArg.FirstToken, collectionArg.LastToken, ParserMessages.ExpectedListArray); }
                catch { final = null; }     // not really expected, but just in case we got control of thrown exceptions, and aren't prepared for that.
            }
            else
            {
                string str = collection as string;
                if (str == null && collection is double)
                    str = ((double)collection).ToString(Configuration.NumFormat);
                
                if (str != null)
                    final = FPutString(str, thing, thingArg);
                else
                    final = null;
            }

            if (final != null)
                return final;
            throw new LogoRunException(collectionArg.FirstToken, collectionArg.LastToken, ParserMessages.ExpectedStringOrCollection);
        }

        /// <summary>
        /// Mirror of FPutResult using LastPut and LPutString, with the same exception mapping and
        /// the same final null check.
        /// </summary>
        private static object LPutResult(object collection, object thing, LogoExpression collectionArg, LogoExpression thingArg)
        {
            object final;
            var coll = collection as ILogoRCollection;
            if (coll != null)
            {
                try { final = coll.LastPut(thing); }
                catch (NotSupportedException)
                    { throw new LogoRunException(collectionArg.FirstToken, collectionArg.LastToken, ParserMessages.ExpectedListArray); }
                catch { final = null; }     // not really expected, but just in case we got control of thrown exceptions, and aren't prepared for that.
            }
            else
            {
                string str = collection as string;
                if (str == null && collection is double)
                    str = ((double)collection).ToString(Configuration.NumFormat);
                
                if (str != null)
                    final = LPutString(str, thing, thingArg);
                else
                    final = null;
            }

            if (final != null)
                return final;
            throw new LogoRunException(collectionArg.FirstToken, collectionArg.LastToken, ParserMessages.ExpectedStringOrCollection);
        }


        // *** Data and embedded types

        private enum Mode : byte { First, Last }

        /// <summary>
        /// These are compared against FirstToken.Hash to confirm which keyword started the
        /// statement.
        /// </summary>
        private static readonly int hashFPut = Keywords.FPUT.GetHashCode();
        private static readonly int hashLPut = Keywords.LPUT.GetHashCode();

        /// <summary>
        /// The helpers are found by name with static non-public binding flags. Renaming a helper
        /// leaves its MethodInfo null, so building Expression.Call throws, and the factory catches
        /// that and returns null.
        /// </summary>
        private readonly static MethodInfo m_FPutString = typeof(FLPutStatement).GetMethod("FPutString", BindingFlags.Static | BindingFlags.NonPublic);
        private readonly static MethodInfo m_LPutString = typeof(FLPutStatement).GetMethod("LPutString", BindingFlags.Static | BindingFlags.NonPublic);
        private readonly static MethodInfo m_FPutResult = typeof(FLPutStatement).GetMethod("FPutResult", BindingFlags.Static | BindingFlags.NonPublic);
        private readonly static MethodInfo m_LPutResult = typeof(FLPutStatement).GetMethod("LPutResult", BindingFlags.Static | BindingFlags.NonPublic);
    }
}
