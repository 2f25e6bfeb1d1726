/*
 * Builds LINQ expression trees for four Logo primitives: enabling or disabling a named event
 * handler, reading the turtle image, setting the turtle image, and reading the turtle color. Each
 * class's constructor checks that the first token matches one of its command names, parses its
 * arguments from mainInputScan, and stores a tree in the inherited expression field that acts on
 * the workspace parameter wExpr. Each class exposes a static delegate that wraps its private
 * constructor, turning any exception into a null result. ConvertToMemberCall replaces that tree
 * with one that only packs the evaluated arguments into an object array, and returns a delegate
 * that does the real work on a Workspace. That delegate receives the array together with a
 * MemberCallMode.
 */
using System;
using System.Reflection;
using System.Linq.Expressions;
using Expr = System.Linq.Expressions.Expression;
using Logos.Functions;
using Logos.Expressions;

namespace Logos
{
    /// <summary>
    /// Compiles the enable and disable event commands; one class serves both, and the Mode value
    /// chosen by the factory selects the command name, the TurtleControl method and the argument
    /// passed to it.
    /// </summary>
    public sealed class SetEventStatement : LogoExpression, IMemberActionCall
    {
        enum Mode
        {
            Enable,
            Disable
        }

        /// <summary>
        /// Token span of the name argument, kept so the delegate built in ConvertToMemberCall can
        /// report runtime errors at the same source position as the compiled tree.
        /// </summary>
        private readonly Token nameErrStart;
        private readonly Token nameErrStop;
        /// <summary>
        /// Compiled string expression for the event name; reused by ConvertToMemberCall as the
        /// single packed argument.
        /// </summary>
        private readonly Expression nameExpr;
        private readonly Mode mode;
        /// <summary>
        /// Hash of the command name, computed once and compared against FirstToken.Hash to
        /// recognise the command.
        /// </summary>
        private static readonly int hashEnable = EventHandleNames.EVENTENABLE.GetHashCode();
        private static readonly int hashDisable = EventHandleNames.EVENTDISABLE.GetHashCode();

        /// <summary>
        /// Any exception thrown while parsing is swallowed and turned into a null result; the
        /// buffer is flagged with ParserStopped only if it was not already in error, so an earlier,
        /// more specific message is kept. The enclosed flag is not used by this command.
        /// </summary>
        private static SetEventStatement GetEnableImplementation(
            TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new SetEventStatement(scan, parent, wExpr, Mode.Enable); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                {
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }
                return null;
            }
        }

        private static SetEventStatement GetDisableImplementation(
            TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new SetEventStatement(scan, parent, wExpr, Mode.Disable); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                {
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }
                return null;
            }
        }

        /// <summary>
        /// Factory delegates sharing the signature used by every Get field in this file; they
        /// choose the mode the constructor should parse.
        /// </summary>
        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetEnable =
            GetEnableImplementation;

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> GetDisable =
            GetDisableImplementation;

		/// <summary>
		/// Parses one string argument and builds a tree that looks up the event's VTEntry and calls
		/// EnableEvent or DisableEvent on the control, throwing a LogoRunException when the lookup
		/// or the call fails.
		/// </summary>
		private SetEventStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr, Mode m)
			: base(scan, parent, ReturnType.Null)
		{
            Class = UiClass.Primitive;
            this.mode = m;
            int hashName = 0;
            String fnName = String.Empty;
            // Selects the command name, its hash and the TurtleControl method name by reflection;
            // the name in fnName must match a public method on TurtleControl, or GetMethod returns
            // null and the tree cannot be built.
            switch (m)
            {
                case Mode.Enable:
                    Name = EventHandleNames.EVENTENABLE;
                    hashName = hashEnable;
                    fnName = "EnableEvent";
                    break;
                case Mode.Disable:
                    Name = EventHandleNames.EVENTDISABLE;
                    hashName = hashDisable;
                    fnName = "DisableEvent";
                    break;
            }
            
            ParseFirstToken();
            // If the first token is not the selected command's name, the else branch records
            // UnexpectedToken and no expression is built.
            if (FirstToken.Hash == hashName)
            {
                var nameArg = ParseArgExpression(mainInputScan, this, wExpr, false);
                // A null argument means nothing parseable followed the command, which is reported
                // as a format error on this statement.
                if (nameArg == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                subexprList.Add(nameArg);
                LastToken = nameArg.LastToken;
                End = LastToken;
                // LastToken and End are updated before the validity check so an error still covers
                // the whole text consumed so far.
                if (!nameArg.IsCorrect || !IsStringValue(nameArg))
                {
                    IsCorrect = false;
                    return;
                }
                nameErrStart = nameArg.FirstToken;
                nameErrStop = nameArg.LastToken;
                // The statement inherits the argument's repeat-count flag because its only runtime
                // input is that argument.
                RepCounting = nameArg.RepCounting;
                nameExpr = ParseStringValue(nameArg, wExpr, false);

                // Block-local variable holding the VTable lookup result, so the lookup runs once
                // and feeds both the null test and the enable call.
                var vte = Expr.Variable(typeof(VTEntry), "vte");
                Expression evExpr = null;
                // EnableEvent takes the VTEntry found by the lookup, while DisableEvent takes the
                // name string; both modes still do the lookup first, so an unknown name fails with
                // EventFuncNotFound before the control is called.
                switch (m)
                {
                    case Mode.Enable:
                        evExpr = vte;
                        break;
                    case Mode.Disable:
                        evExpr = nameExpr;
                        break;
                }
                // Selects the String.Format(string, object) overload; nameExpr is converted to
                // Object below so it matches this signature.
                var formatMethod = typeof(String).GetMethod("Format", new Type[] { typeof(String), typeof(Object) });
                // Tree shape: vte = w.VirtualFunctions[name]; if vte is null, set w.Error to
                // EventFuncNotFound and throw; otherwise call
                // w.Parent.Ctrl.EnableEvent/DisableEvent and, if it returns false, set w.Error to
                // NotValidEventName and throw. Each throw reuses w.Error as its message and the
                // argument's tokens as the span.
                this.expression = Expr.Block(
                    new ParameterExpression[] { vte },
                    Expr.Assign(
                        vte,
                        Expr.Property(
                            Expr.Property(wExpr, "VirtualFunctions"),
                            typeof(VTable).GetProperty("Item",
                                typeof(VTEntry), new Type[] { typeof(String) }),
                            nameExpr)),
                     Expr.IfThenElse(
                        Expr.NotEqual(vte, Expr.Constant(null)),
                         Expr.IfThen(
                            Expr.IsFalse(
                                Expr.Call(
                                    Expr.Property(
                                        Expr.Property(wExpr, "Parent"),
                                        "Ctrl"),
                                    typeof(TurtleControl).GetMethod(fnName),
                                    evExpr)),
                            Expr.Block(
                                Expr.Assign(
                                    Expr.Property(wExpr, "Error"),
                                    Expr.Call(
                                        formatMethod,
                                        Expr.Constant(FunctionMessages.NotValidEventName, typeof(String)),
                                        Expr.Convert(nameExpr, typeof(Object)))),
                                Expr.Throw(Expr.New(
                                    LogoRunException.c_Token_Token_str,
                                    Expr.Constant(nameArg.FirstToken, typeof(Token)),
                                    Expr.Constant(nameArg.LastToken, typeof(Token)),
                                    Expr.Property(
                                        wExpr, "Error"
                                    ))))),
                        Expr.Block(
                            Expr.Assign(
                                Expr.Property(wExpr, "Error"),
                                Expr.Call(
                                    formatMethod,
                                    Expr.Constant(FunctionMessages.EventFuncNotFound, typeof(String)),
                                    Expr.Convert(nameExpr, typeof(Object)))),
                            Expr.Throw(Expr.New(
                                LogoRunException.c_Token_Token_str,
                                Expr.Constant(nameArg.FirstToken, typeof(Token)),
                                Expr.Constant(nameArg.LastToken, typeof(Token)),
                                Expr.Property(
                                    wExpr, "Error"))))));
                // The command produces no value, so the run type stays Null.
                RunType = ReturnType.Null;
			}
			else
			{
				Error = ParserMessages.UnexpectedToken;
			}
        }

        /// <summary>
        /// Moves execution out of the compiled tree: the tree is rewritten to evaluate only the
        /// name into a one-element object array, and the returned ActionTask runs a delegate that
        /// repeats the lookup, control call and error handling on whatever Workspace it is given.
        /// </summary>
        public ActionTask ConvertToMemberCall()
        {
            var args = Expr.Variable(typeof(object[]), "args");
            // The block's value is the array itself; index 0 holds the boxed name string the
            // delegate reads back.
            this.expression = Expr.Block(
                typeof(object[]),
                new ParameterExpression[] { args },
                Expr.Assign(args,
                    Expr.New(
                        c_ObjectArray_int,
                        Expr.Constant(1, typeof(int)))),
                Expr.Call(
                    args,
                    m_Array_SetValue_o_int,
                    Expr.Convert(nameExpr, typeof(object)),
                    Expr.Constant(0, typeof(int))),
                args);

            Action<Workspace, object[]> f = null;
            switch (mode)
            {
                case Mode.Enable:
                    // Same logic as the Enable branch of the compiled tree, but written as
                    // ordinary code against the workspace passed in; the tokens come from the
                    // fields captured at parse time.
                    f = (Workspace w, object[] callArgs) =>
                    {
                        // The cast relies on slot 0 holding the string produced by
                        // ParseStringValue.
                        var strName = (String)callArgs[0];
                        VTEntry ev = w.VirtualFunctions[strName];
                        if (ev != null)
                        {
                            if (!w.Parent.Ctrl.EnableEvent(ev))
                            {
                                w.Error = string.Format(
                                                FunctionMessages.NotValidEventName,
                                                strName);
                                throw new LogoRunException(
                                    nameErrStart,
                                    nameErrStop,
                                    w.Error);
                            }
                        }
                        else
                        {
                            w.Error = string.Format(
                                            FunctionMessages.EventFuncNotFound,
                                            strName);
                            throw new LogoRunException(
                                nameErrStart,
                                nameErrStop,
                                w.Error);
                        }
                    };
                    break;

                case Mode.Disable:
                    // Disable variant: the lookup only confirms the event exists, and the name
                    // string, not the VTEntry, is passed to DisableEvent.
                    f = (w, callArgs) =>
                    {
                        var strName = (String)callArgs[0];
                        VTEntry ev = w.VirtualFunctions[strName];
                        if (ev != null)
                        {
                            if (!w.Parent.Ctrl.DisableEvent(strName))
                            {
                                w.Error = string.Format(
                                                FunctionMessages.NotValidEventName,
                                                strName);
                                throw new LogoRunException(
                                    nameErrStart,
                                    nameErrStop,
                                    w.Error);
                            }
                        }
                        else
                        {
                            w.Error = string.Format(
                                            FunctionMessages.EventFuncNotFound,
                                            strName);
                            throw new LogoRunException(
                                nameErrStart,
                                nameErrStop,
                                w.Error);
                        }
                    };
                    break;
            }

            // The action is returned with PreferRemoteCall as its call mode.
            return new ActionTask(f, MemberCallMode.PreferRemoteCall);
        }
    }

    /// <summary>
    /// Compiles the turtle image query, which returns an image from Workspace.GetTurtleImage for a
    /// heading; the heading is an optional numeric argument allowed only in the enclosed form.
    /// </summary>
    public sealed class TurtleImageStatement : LogoExpression, IMemberFunctionCall
    {
        private static readonly int hashTurtleImg = TurtleCmdNames.TURTLEIMG.GetHashCode();
        private static readonly int hashTI = TurtleCmdNames.TI.GetHashCode();
        /// <summary>
        /// Compiled heading expression of type double; shared by the direct tree and the
        /// member-call argument array.
        /// </summary>
        private Expression headingExpr;
		
		/// <summary>
		/// Same exception-to-null wrapping as the other factories; here the enclosed flag is passed
		/// through because it decides whether a heading argument is parsed.
		/// </summary>
		private static TurtleImageStatement GetImplementation(
			TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try { return new TurtleImageStatement(scan, parent, wExpr, enclosed); }
			catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                {
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }
                return null;
            }
		}
		
		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get =
			GetImplementation;
		
		
		private TurtleImageStatement(
			TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
			: base(scan, parent, ReturnType.Null)
		{
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.TURTLEIMG;
            ParseFirstToken();
            if ((FirstToken.Hash == hashTI) ||
                (FirstToken.Hash == hashTurtleImg))
            {
                // Without an enclosed form, or with no tokens left, the heading defaults to 0 and
                // nothing more is parsed.
                if (!enclosed || mainInputScan.Count == 0)
                {
                    headingExpr = Expr.Constant(0D, typeof(double));
                }
                else
                {
                    var arg0 = ParseArgExpression(mainInputScan, this, wExpr, false);
                    if (arg0 == null)
                    {
                        Error = ParserMessages.ExprFormat;
                        return;
                    }
                    subexprList.Add(arg0);
                    LastToken = arg0.LastToken;
                    End = LastToken;
                    // The heading must be a valid numeric expression; otherwise the statement is
                    // marked incorrect and no expression is built.
                    if (!arg0.IsCorrect || !IsNumValue(arg0))
                    {
                        IsCorrect = false;
                        return;
                    }
                    RepCounting = arg0.RepCounting;
                    headingExpr = ParseNumValue(arg0, wExpr);
                }
                // GetTurtleImage is resolved by name on Workspace and receives the double heading.
                this.expression = Expr.Call(
                        wExpr,
                        typeof(Workspace).GetMethod("GetTurtleImage"),
                        headingExpr);
                // The result is an image value, unlike the other command classes here, whose run
                // type stays Null.
                RunType = ReturnType.Image;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
		}

        /// <summary>
        /// Shared stateless delegate; the unboxing cast requires slot 0 to hold a boxed double,
        /// which holds because headingExpr is either the double constant or ParseNumValue's result
        /// converted to object.
        /// </summary>
        private static Func<Workspace, object[], object> f = (w, args) =>
            {
                return w.GetTurtleImage((double)args[0]);
            };
        /// <summary>
        /// Rewrites the tree to produce a one-element array holding the heading and returns the
        /// function with OnlyOnRemoteObject.
        /// </summary>
        public FunctionTask ConvertToMemberCall()
        {
            var args = Expr.Variable(typeof(object[]), "args");
            this.expression = Expr.Block(
                typeof(object[]),
                new ParameterExpression[] { args },
                Expr.Assign(args,
                    Expr.New(
                        c_ObjectArray_int,
                        Expr.Constant(1, typeof(int)))),
                Expr.Call(
                    args,
                    m_Array_SetValue_o_int,
                    Expr.Convert(headingExpr, typeof(object)),
                    Expr.Constant(0, typeof(int))),
                args);
            return new FunctionTask(f, MemberCallMode.OnlyOnRemoteObject);
        }
    }

    /// <summary>
    /// Compiles the set-turtle-image command: a first argument that is either an image name or an
    /// image, then, in the enclosed form only, an optional heading-change image and an optional
    /// heading count.
    /// </summary>
    public sealed class SetTurtleImgStatement : LogoExpression, IMemberActionCall
	{
        private static readonly int hashSetTurtleImg = TurtleCmdNames.SETTURTLEIMG.GetHashCode();
        private static readonly int hashSetTI = TurtleCmdNames.SETTI.GetHashCode();
        /// <summary>
        /// Upper bound on the side length of a stored turtle image; Result shrinks anything larger
        /// to this size.
        /// </summary>
        private const int maxSize = 513;
		/// <summary>
		/// First argument boxed as Object, because its type is checked only at runtime in Result.
		/// </summary>
		private readonly Expression hImgExpr;
        private readonly Expression cImgExpr;
        private readonly Expression nHeadingsExpr;
        /// <summary>
        /// Span of the first argument, used for every runtime error Result raises, including errors
        /// about the second image.
        /// </summary>
        private readonly Token hErrStartToken;
        private readonly Token hErrStopToken;
		
		private static SetTurtleImgStatement GetImplementation(
			TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
		{
			try { return new SetTurtleImgStatement(scan, parent, wExpr, enclosed); }
			catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                {
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }
                return null;
            }
		}
		
		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get =
			GetImplementation;
		
		
		private SetTurtleImgStatement(
			TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
			: base(scan, parent, ReturnType.Null)
		{
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.SETTURTLEIMG;
            ParseFirstToken();
            if ((FirstToken.Hash == hashSetTI) ||
                (FirstToken.Hash == hashSetTurtleImg))
            {
                // The first argument may be of any type except Unknown or Newline; deciding
                // between name and image is left to Result at run time.
                var arg0 = ParseArgExpression(mainInputScan, this, wExpr, false);
                if (arg0 == null)
                {
                    Error = ParserMessages.ExprFormat;
                    return;
                }
                subexprList.Add(arg0);
                LastToken = arg0.LastToken;
                End = LastToken;
                if (!arg0.IsCorrect)
                {
                    IsCorrect = false;
                    return;
                }
                else if (arg0.RunType == ReturnType.Unknown)
                {
                    // These two cases attach their messages to the argument expression itself
                    // rather than to this statement.
                    arg0.Error = ParserMessages.ExpectedValue;
                    return;
                }
                else if (arg0.RunType == ReturnType.Newline)
                {
                    arg0.Error = ParserMessages.UnexpectedEnd;
                    return;
                }

                RepCounting = arg0.RepCounting;

                hErrStartToken = arg0.FirstToken;
                hErrStopToken = arg0.LastToken;
                hImgExpr = Expr.Convert(arg0.Expr, typeof(Object));

                // Default of 360 headings applies when no third argument is given.
                nHeadingsExpr = Expr.Constant(360, typeof(int));
                // The second and third arguments are read only when the call is enclosed and
                // tokens remain; the third requires the second.
                if (enclosed && (mainInputScan.Count > 0))
                {
                    // Arg 2 expression has been requested.
                    var arg1 = ParseArgExpression(mainInputScan, this, wExpr, false);
                    if (arg1 == null)
                    {
                        Error = ParserMessages.ExprFormat;
                        return;
                    }
                    subexprList.Add(arg1);
                    LastToken = arg1.LastToken;
                    End = LastToken;
                    if (!arg1.IsCorrect || !IsImageValue(arg1))
                    {
                        IsCorrect = false;
                        return;
                    }
                    // Repeat counting is OR-combined so any argument that needs it makes the whole
                    // statement need it.
                    RepCounting |= arg1.RepCounting;
                    cImgExpr = ParseImageValue(arg1, wExpr);

                    // It could be that we have also arg 3.
                    if (mainInputScan.Count > 0)
                    {
                        // Arg 3 expression has been requested.
                        var arg2 = ParseArgExpression(mainInputScan, this, wExpr, false);
                        if (arg2 == null)
                        {
                            Error = ParserMessages.ExprFormat;
                            return;
                        }
                        subexprList.Add(arg2);
                        LastToken = arg2.LastToken;
                        End = LastToken;
                        if (!arg2.IsCorrect || !IsNumValue(arg2))
                        {
                            IsCorrect = false;
                            return;
                        }
                        RepCounting |= arg2.RepCounting;
                        // Accepted as any numeric value, then compiled through ParseIntValue so
                        // the tree passes an int to Result.
                        nHeadingsExpr = ParseIntValue(arg2, wExpr);
                    }
                }
                else
                {
                    // Typed null constant so the Call expression matches Result's LogoImage
                    // parameter when no second image is given.
                    cImgExpr = Expr.Constant(null, typeof(LogoImage));
                }

                // Static call to Result with the workspace as first argument; the error tokens are
                // embedded as constants from parse time.
                this.expression = Expr.Call(
                    m_Result,
                    wExpr,
                    hImgExpr, cImgExpr, nHeadingsExpr, 
                    Expr.Constant(hErrStartToken, typeof(Token)),
                    Expr.Constant(hErrStopToken, typeof(Token)));
			}
			else
			{
                Error = ParserMessages.UnexpectedToken;
			}
		}

        /// <summary>
        /// Runtime body of the command, shared by the compiled tree and the member-call delegate: a
        /// string selects a named image, an image is validated, squared and capped, and anything
        /// else throws ExpectedImage.
        /// </summary>
        private static void Result(
            Workspace w, Object hImgSrc, LogoImage cImage, int nHeadings,
            Token errStart, Token errStop)
        {
            // ProcessPromise receives hImgSrc by reference before any type test, so the tests
            // below see whatever value it leaves there.
            ProcessPromise(ref hImgSrc);

            // String must be the name of the image
            var name = hImgSrc as String;
            // A name goes straight to OnGrfxTurtleImage; the second image and the heading count
            // are ignored in this case.
            if (name != null)
            {
                w.OnGrfxTurtleImage(name);
                return;
            }

            LogoImage hImg;
            // Otherwise, it must be a graphic image, or an arg error
            if ((hImg = hImgSrc as LogoImage) != null)
            {
                // Sizes are compared before any resizing, so both images must match exactly as
                // supplied: 100x80 with 100x80 passes, 100x80 with 80x100 throws ImageSizeError.
                if (cImage != null)
                {
                    // Check validity of the heading changing image
                    if ((cImage.Width != hImg.Width) || (cImage.Height != hImg.Height))
                        throw new LogoRunException(errStart, errStop, ParserMessages.ImageSizeError);
                }

                // Restrict the maximum width and height of the images
                // to a reasonable value.
                if (hImg.Width != hImg.Height || 
                    hImg.Width > maxSize || hImg.Height > maxSize)
                {
                    // The target side is the larger dimension capped at maxSize: 200x100 becomes
                    // 200x200, 600x400 becomes 513x513, and a square 700x700 becomes 513x513.
                    int n = hImg.Width;
                    if (hImg.Height > n) n = hImg.Height;
                    if (n > maxSize) n = maxSize;
                    var resized = hImg.GetResized(n, n);
                    // When the same image instance was passed twice, the change image follows the
                    // resized copy, so the check below finds it already square and within bounds
                    // and skips a second resize.
                    if (hImg == cImage)
                    {
                        cImage = resized;
                    }
                    hImg = resized;
                }
                if (cImage != null)
                {
                    // The change image gets the same squaring and cap independently; since sizes
                    // matched earlier, both end with the same side unless it was the same
                    // instance.
                    if (cImage.Width != cImage.Height ||
                    cImage.Width > maxSize || cImage.Height > maxSize)
                    {
                        int n = cImage.Width;
                        if (cImage.Height > n) n = cImage.Height;
                        if (n > maxSize) n = maxSize;
                        cImage = cImage.GetResized(n, n);
                    }
                }
                w.OnGrfxTurtleImage(hImg, cImage, nHeadings);               
                return;
            }

            // Reached for any value that is neither a string nor a LogoImage, including null.
            throw new LogoRunException(errStart, errStop, ParserMessages.ExpectedImage);
        }

        /// <summary>
        /// Resolved by name with NonPublic and Static flags; renaming Result or changing its
        /// visibility would make this lookup yield null.
        /// </summary>
        private static readonly MethodInfo m_Result =
            typeof(SetTurtleImgStatement).GetMethod(
                "Result", BindingFlags.Static | BindingFlags.NonPublic);

        /// <summary>
        /// Rewrites the tree to fill a three-element array in the order main source, change image,
        /// heading count; the delegate reads the slots back by the same indices.
        /// </summary>
        public ActionTask ConvertToMemberCall()
        {
            var args = Expr.Variable(typeof(object[]), "args");
            this.expression = Expr.Block(
                typeof(object[]),
                new ParameterExpression[] { args },
                Expr.Assign(args,
                    Expr.New(
                        c_ObjectArray_int,
                        Expr.Constant(3, typeof(int)))),
                Expr.Call(
                    args,
                    m_Array_SetValue_o_int,
                    Expr.Convert(hImgExpr, typeof(object)),
                    Expr.Constant(0, typeof(int))),
                Expr.Call(
                    args,
                    m_Array_SetValue_o_int,
                    Expr.Convert(cImgExpr, typeof(object)),
                    Expr.Constant(1, typeof(int))),
                Expr.Call(
                    args,
                    m_Array_SetValue_o_int,
                    Expr.Convert(nHeadingsExpr, typeof(object)),
                    Expr.Constant(2, typeof(int))),
                args);

            Action<Workspace, object[]> f = (w, callArgs) =>
            {
                // The unboxing casts rely on slot 1 holding a LogoImage or null and slot 2 a boxed
                // int, which the typed expressions above guarantee.
                Result(w, callArgs[0], (LogoImage)callArgs[1], (int)callArgs[2],
                            this.hErrStartToken, this.hErrStopToken);
            };
            // Both call-mode flags are combined for this action.
            return new ActionTask(f, MemberCallMode.PreferRemoteCall | MemberCallMode.OnlyOnRemoteObject);
        }
    }

    /// <summary>
    /// Compiles the turtle color query, which takes no arguments and returns the workspace's
    /// TurtleImgColor as a Logo array.
    /// </summary>
    public sealed class TurtleColorStatement : LogoExpression, IMemberFunctionCall
    {
        private static readonly int hashTurtleColor = TurtleCmdNames.TURTLECOLOR.GetHashCode();
        private static readonly int hashTC = TurtleCmdNames.TC.GetHashCode();

        private static TurtleColorStatement GetImplementation(
            TokenQueue scan, Parser parent, ParameterExpression wExpr, bool enclosed)
        {
            try { return new TurtleColorStatement(scan, parent, wExpr); }
            catch
            {
                if (scan.Buffer != null && scan.Buffer.IsCorrect)
                {
                    scan.Buffer.Error = ParserMessages.ParserStopped;
                }
                return null;
            }
        }

        public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> Get =
            GetImplementation;


        /// <summary>
        /// Parses only the command name; any enclosed form or argument tokens are not consumed
        /// here.
        /// </summary>
        private TurtleColorStatement(TokenQueue scan, Parser parent, ParameterExpression wExpr)
            : base(scan, parent, ReturnType.Null)
        {
            Class = UiClass.Primitive;
            Name = TurtleCmdNames.TURTLECOLOR;
            ParseFirstToken();
            if ((FirstToken.Hash == hashTC) ||
                (FirstToken.Hash == hashTurtleColor))
            {
                // Calls ToLogoArray on the TurtleImgColor property of the workspace parameter, so
                // the color is read when the tree runs, not at parse time.
                this.expression = Expr.Call(
                    Expression.Property(
                        wExpr,
                        "TurtleImgColor"),
                    typeof(LogoColor).GetMethod("ToLogoArray"));
                RunType = ReturnType.Array;
            }
            else
            {
                Error = ParserMessages.UnexpectedToken;
            }
        }

        /// <summary>
        /// Stateless delegate that reads the color from the workspace it is given; the argument
        /// array is ignored.
        /// </summary>
        private static Func<Workspace, object[], object> f = (w, args) =>
        {
            return w.TurtleImgColor.ToLogoArray();
        };
        public FunctionTask ConvertToMemberCall()
        {
            // With no arguments, the rewritten tree only supplies a typed null in place of the
            // argument array.
            this.expression = Expr.Constant(null, typeof(Object[]));
            return new FunctionTask(f, MemberCallMode.OnlyOnRemoteObject);
        }
    }
}
