/*
 * Parses the palette command, which takes an optional string name, and compiles it into a call on
 * the workspace's TurtleColors palette that returns an array. Get wraps the private constructor
 * and turns any construction exception into null. The constructor stores the name expression in
 * nameExpr. ConvertToMemberCall later reuses nameExpr to pack a one-element argument array for a
 * delegate that makes the same GetArray call on a given workspace.
 */
using System;
using System.Text;
using System.Threading;

using System.Linq.Expressions;
using System.Reflection;

namespace Logos
{
    public sealed class PaletteStatement : LogoExpression, IMemberFunctionCall
    {
        #region Factory

        /// <summary>
        /// Parser-facing factory. Any exception during construction yields null and marks a
        /// still-correct scan buffer as ParserStopped.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get =
        delegate(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try
            {
                return new PaletteStatement(scan, parent, wExpr, enclosed);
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

        #region Palette

        /// <summary>
        /// Compared with FirstToken.Hash so that only the palette command is accepted.
        /// </summary>
        private static readonly int hashPalette = Expressions.TurtleCmdNames.PALETTE.GetHashCode();

        // argument
        private Expression nameExpr;

        // ctor.
        private PaletteStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = Expressions.TurtleCmdNames.PALETTE;

            ParseFirstToken();

            if (FirstToken.Hash == PaletteStatement.hashPalette)
            {
                // The name is read only when the caller passes enclosed as true and tokens remain.
                // Otherwise an empty string is used, so a bare palette command still calls
                // GetArray.
                if (enclosed && mainInputScan.Count > 0)
                {
                    var vTmp = ParseArgExpression(mainInputScan, this, wExpr, false, default(CancellationToken), FnCallMode.Call, "arg");

                    if (vTmp == null)
                    {
                        // mark scan line as possible infinite loop for linecache
                        Error = ParserMessages.ExprFormat;
                        return;
                    }

                    subexprList.Add(vTmp);
                    LastToken = vTmp.LastToken;
                    End = LastToken;

                    // The argument must be a string value. Anything else marks the statement
                    // incorrect and leaves nameExpr unset.
                    if (!vTmp.IsCorrect || !IsStringValue(vTmp))
                    {
                        IsCorrect = false;
                        return;
                    }

                    RepCounting = vTmp.RepCounting;
                    // ParseStringValue turns the argument into the string-typed expression that
                    // GetArray takes.
                    nameExpr = ParseStringValue(vTmp, wExpr, false);
                }
                else
                {
                    nameExpr = Expression.Constant(string.Empty, typeof(string));
                }

                // return new array with tc and ws
                expression = Expression.Call(Expression.Property(wExpr, "TurtleColors"),
                    typeof(Palette).GetMethod("GetArray"), nameExpr);

                // Declares the statement's result as an array, replacing the Null type given to
                // the base constructor.
                RunType = ReturnType.Array;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }
        #endregion

        #region IMemberFunctionCall members

        /// <summary>
        /// Convert expression into a palette member call.
        /// </summary>
        /// <returns>Prepared library function call</returns>
        public FunctionTask ConvertToMemberCall()
        {
            // This method replaces expression, so afterwards the tree builds the argument array
            // instead of calling GetArray directly. It relies on nameExpr having been set by a
            // successful constructor.
            var argsE = Expression.Variable(typeof(object[]), "args");

            // sets args array
            expression = Expression.Block(typeof(object[]), new[] { argsE },
                Expression.Assign(argsE, Expression.New(c_ObjectArray_int, Expression.Constant(1))),
                Expression.Call(argsE, m_Array_SetValue_o_int, Expression.Convert(nameExpr, typeof(object)), Expression.Constant(0)),
                argsE);

            Func<Workspace, object[], object> fn =
                delegate (Workspace w, object[] args)
                {
                    // args[0] is cast to string, matching the single slot filled from nameExpr.
                    return w.TurtleColors.GetArray((string)args[0]);
                };

            // The task is flagged to run only on a remote object.
            return new FunctionTask(fn, MemberCallMode.OnlyOnRemoteObject);
        }
        #endregion
    }
}
