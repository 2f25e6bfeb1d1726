/*
 * Resolves a turtle by name and yields its TurtleControl, supporting both a '#' abbreviation
 * followed by a string or bar-string token and the TURTLE keyword with an argument. A name known
 * at parse time is looked up through m_GetTurtle_int with the hash of its lowercased form; a
 * TURTLE argument computed at run time is looked up by string instead. Both paths share one
 * generated block, which throws a LogoRunException after setting a TurtleNotFound message if the
 * lookup returns null.
 */
using System;
using System.Linq.Expressions;
using System.Threading;
using AssemblyBuilder = System.Reflection.Emit.AssemblyBuilder;


namespace Logos
{
    public sealed class TurtleStatement : LogoExpression
    {
        /// <summary>
        /// Parse-time turtle name: lowercased in the '#' form, as written for a constant TURTLE
        /// argument, and unset when the name is computed at run time.
        /// </summary>
        private string turtleName;

        public static Func<TokenQueue,Parser,ParameterExpression,bool,LogoExpression> Get = GetImplementation;

        private static readonly int hashTurtle = Keywords.TURTLE.GetHashCode();


        private static TurtleStatement GetImplementation(TokenQueue scan, Parser parent,
                                                         ParameterExpression wExpr, bool enclosed)
        {
            try { return new TurtleStatement(scan, parent, wExpr); }
            catch {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                return null;
            }
        }


        private TurtleStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            ParseFirstToken();

            Expression nameExpr, tExpr;
            var tName = Expression.Variable(typeof(string),"name");
            var tWork = Expression.Variable(typeof(TurtleControl),"turtle");

            Token first, last;

            // The '#' form takes the name from the very next token rather than from an expression.
            if (FirstToken.CodeLower == "#")
            {
                Class = UiClass.Abbreviation;

                mainInputScan.BufferFront();

                // A plain string token is the name itself; Name gets the original spelling, while
                // the lookup key uses the lowercased code.
                if (mainInputScan.Buffer.Class == Token.TClass.String)
                {
                    LastToken = mainInputScan.FlushBuffer();
                    turtleName = LastToken.CodeLower;
                    Name = '#' + LastToken.Code;
                }
                else if (mainInputScan.Buffer.Class == Token.TClass.BarString)
                {
                    // Bar-delimited names are joined by CombineBarTokens: s[0], lowercased,
                    // becomes the lookup name, and s[1] is used for Name.
                    var s = CombineBarTokens(out last);
                    turtleName = s[0].ToLower();  Name = '#' + s[1];  LastToken = last;
                }
                else
                    { Error = ParserMessages.ExpectedString;  return; }

                End = LastToken;
                nameExpr = Expression.Constant(turtleName,typeof(string));
                // The hash is taken from turtleName, which is already lowercased in this branch.
                tExpr = Expression.Call(TurtleControl.m_GetTurtle_int,
                                        Expression.Constant(turtleName.GetHashCode(),typeof(int)));
                first = FirstToken;  last = LastToken;
            }
            else if (FirstToken.Hash == hashTurtle)
            {
                Class = UiClass.Keyword;
                Name = Keywords.TURTLE;

                var subexpr0 = ParseArgExpression(mainInputScan,this,wExpr,false,default(CancellationToken),FnCallMode.Call,"arg");
                if (subexpr0 == null)
                    { Error = ParserMessages.ExprFormat;  return; }

                subexprList.Add(subexpr0);
                LastToken = subexpr0.LastToken;  End = LastToken;

                if (!subexpr0.IsCorrect || !IsStringValue(subexpr0))
                    { IsCorrect = false;  return; }

                RepCounting = subexpr0.RepCounting;

                // A constant name is resolved to a hash once at parse time. Only the hash is
                // lowercased, so a constant Bob is looked up by the hash of bob while error
                // messages still show Bob.
                if (subexpr0.IsConstant)
                {
                    if (!ParseStringConst(subexpr0,out turtleName))
                        { IsCorrect = false;  return; }

                    nameExpr = Expression.Constant(turtleName,typeof(string));
                    tExpr = Expression.Call(TurtleControl.m_GetTurtle_int,
                                            Expression.Constant(turtleName.ToLower().GetHashCode(),typeof(int)));
                }
                else
                {
                    // A non-constant name goes through m_GetTurtle_str at run time.
                    nameExpr = ParseStringValue(subexpr0,wExpr,false);
                    tExpr = Expression.Call(TurtleControl.m_GetTurtle_str,nameExpr);
                }

                // For the keyword form, an error spans only the argument's tokens, not the TURTLE
                // keyword.
                first = subexpr0.FirstToken;  last = subexpr0.LastToken;
            }
            else
                { Error = ParserMessages.UnexpectedToken;  return; }

            // A null lookup result sets the workspace error to TurtleNotFound formatted with the
            // name, then throws with that text; otherwise the block evaluates to the found turtle.
            expression = Expression.Block(typeof(TurtleControl),new[] {tName,tWork},
                                          Expression.Assign(tName,nameExpr),
                                          Expression.Assign(tWork,tExpr),
                                          Expression.IfThen(Expression.Equal(tWork,Expression.Constant(null)),
                                                            Expression.Block(
                                                                Expression.Call(wExpr,Workspace.m_setError,
                                                                                Expression.Call(m_String_Format_str_o,
                                                                                                Expression.Constant(TurtleCtrlNames.TurtleNotFound,typeof(string)),
                                                                                                Expression.Convert(tName,typeof(object)))),
                                                                Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str,
                                                                                                Expression.Constant(first,typeof(Token)),
                                                                                                Expression.Constant(last,typeof(Token)),
                                                                                                Expression.Call(wExpr,Workspace.m_getError))))),
                                          tWork);

            RunType = ReturnType.Turtle;
        }
    }
}
