/*
 * Parses an image command that takes two collection arguments, one for each corner, and compiles
 * it into a LINQ expression tree that calls Result when run. The static Get factory runs the
 * private constructor. The constructor checks the first token against the command's name hash,
 * then reads both arguments in order from mainInputScan and stops at the first failure, leaving
 * IsCorrect false or Error set. When run, Result turns both collections into vectors, requires
 * them to have equal lengths of two or three, and asks the workspace for the image between them.
 * Any exception from Result is caught inside the tree, stored in the workspace, and rethrown as a
 * LogoRunException spanning the whole statement.
 */
using System;
using System.Threading;

using System.Linq.Expressions;
using System.Reflection;

namespace Logos
{
    /// <summary>
    /// Create an image of canvas area
    /// </summary>
    public sealed class ImageStatement : LogoExpression
    {
        /// <summary>
        /// Hash of the command name; the constructor compares it with FirstToken.Hash to reject any
        /// other leading token.
        /// </summary>
        private static readonly int hashImage = Expressions.TurtleCmdNames.IMAGE.GetHashCode();

        #region Factory

        /// <summary>
        /// The parser calls this factory. Any exception during construction gives a null result,
        /// and a scan buffer that is still correct is marked ParserStopped so the line is flagged.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get =
        delegate (TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new ImageStatement(scan, parent, wExpr);
            }
            catch
            {
                // mark scan line as possible infinite loop for linecache
                if ((scan.Buffer != null && scan.Buffer.IsCorrect))
                    scan.Buffer.Error = ParserMessages.ParserStopped;

                return null;
            }
        };

        #endregion

        #region Image

        private ImageStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = Expressions.TurtleCmdNames.IMAGE;

            ParseFirstToken();

            // Only a token that matches the image command's hash produces a runnable expression;
            // any other token sets UnexpectedToken.
            if (FirstToken.Hash == hashImage)
            {
                // The first corner is consumed before the second, so the order of arguments in the
                // source is the order of corners passed to Result.
                var posTmp0 = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");

                if (posTmp0 == null)
                {
                    // mark scan line as possible infinite loop for linecache
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                // The argument is recorded and the statement span is extended to its last token
                // before validation, so a failing argument still lies inside the statement's span.
                subexprList.Add(posTmp0);
                LastToken = posTmp0.LastToken;
                End = LastToken;

                // An argument that is correct but does not give a collection also fails the
                // statement, and no message is set here.
                if (!posTmp0.IsCorrect || !IsCollectionValue(posTmp0))
                {
                    IsCorrect = false;
                    return;
                }

                var posTmp1 = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");

                if (posTmp1 == null)
                {
                    // mark scan line as possible infinite loop for linecache
                    Error = ParserMessages.ExprFormat;
                    return;
                }

                subexprList.Add(posTmp1);
                LastToken = posTmp1.LastToken;
                End = LastToken;

                if (!posTmp1.IsCorrect || !IsCollectionValue(posTmp1))
                {
                    IsCorrect = false;
                    return;
                }

                // The statement counts for RepCounting if either argument does.
                RepCounting = posTmp0.RepCounting || posTmp1.RepCounting;

                var exE = Expression.Variable(typeof(Exception), "e");

                // The try/catch inside the tree routes any run-time error through the workspace
                // error slot. The message is set there, then read back into a LogoRunException
                // tied to the first and last tokens. The trailing null constant only gives the
                // catch block the LogoImage type that TryCatch needs.
                expression = Expression.TryCatch(
                    Expression.Call(m_Result, wExpr,
                        ParseCollectionValue(posTmp0, wExpr), ParseCollectionValue(posTmp1, wExpr)),
                    Expression.Catch(exE,
                        Expression.Block(typeof(LogoImage),
                            Expression.Call(wExpr, Workspace.m_setError, Expression.Property(exE, "Message")),
                            Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str,
                                Expression.Constant(FirstToken, typeof(Token)), Expression.Constant(LastToken, typeof(Token)),
                                Expression.Call(wExpr, Workspace.m_getError))),
                            Expression.Constant(null, typeof(LogoImage)))));
                
                // RunType is set only after the expression is built, so a statement that failed
                // earlier keeps the Null type given to the base constructor.
                RunType = ReturnType.Image;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }

        /// <summary>
        /// Reflection handle to the private static Result, used as the target of the compiled call.
        /// </summary>
        static readonly MethodInfo m_Result =
            typeof(ImageStatement).GetMethod("Result", BindingFlags.Static | BindingFlags.NonPublic);

        private static LogoImage Result(Workspace w, ILogoRCollection pos0, ILogoRCollection pos1)
        {
            // Both positions become plain double arrays, and the length of the first sets the
            // expected size.
            double[] lPos = pos0.ToVector();
            double[] rPos = pos1.ToVector();

            int len = lPos.Length;

            // A length mismatch is reported first. For example, [0 0] with [10 10 10] reports
            // length 2 before the 2-3 range check runs.
            if (len != rPos.Length)
            {
                throw new ArgumentException(string.Format(ParserMessages.CollectionLengthError, len));
            }
            
            LogoImage image = null;

            // Two components build points through the two-argument Vector3 constructor. For
            // example, [0 0] and [100 50] select the area between those corners.
            if (len == 2)
            {
                var lPos2 = new Vector3(lPos[0], lPos[1]);
                var rPos2 = new Vector3(rPos[0], rPos[1]);
                image = w.GetImage(lPos2, rPos2);
            }
            else if (len == 3)
            {
                var lPos3 = new Vector3(lPos[0], lPos[1], lPos[2]);
                var rPos3 = new Vector3(rPos[0], rPos[1], rPos[2]);
                image = w.GetImage(lPos3, rPos3);
            }
            else
            {
                // Any length other than 2 or 3, including empty collections, is rejected with the
                // 2-3 message.
                throw new ArgumentException(string.Format(ParserMessages.CollectionLengthError, "2-3"));
            }

            // A null image from the workspace is not returned; it is reported as a zero-size image
            // error.
            if (image != null)
            {
                return image;
            }
            else
            {
                throw new ApplicationException(Logos.Functions.FunctionMessages.ImageSizeZero);
            }
        }
        #endregion
    }
}
