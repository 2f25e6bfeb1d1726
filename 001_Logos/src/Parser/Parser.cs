/*
 * Builds a recursive-descent parser for a Logo-style language that turns a token queue into
 * LogoExpression objects. A static constructor fills three shared tables once: keyword builders,
 * predefined command and math builders, and predefined global Function objects, all keyed by name.
 * ParseExpression looks up the front token in those tables, then in user functions found by
 * walking from this parser up its Parent chain, and then lets infix operators extend the result by
 * priority. Instance state is two stacks: stateStack tracks bracket, parenthesis and error nesting
 * for StreamBrackets and StreamParentheses, and infixLevel holds the operator priority that
 * ParseArgExpression pushes. User function tables are guarded by locking each dictionary, so
 * definitions can be read and replaced while other threads parse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using Logos.Expressions;
using Logos.Functions;

namespace Logos
{
	/// <summary>
	/// Function objects are also Parsers, because CheckBaseArgs casts this and Parent to Function
	/// and MergeLocalFunctions reads a Function's localFunctions. So each user function is one
	/// scope in a chain that GetFunction searches from the inside out.
	/// </summary>
	public class Parser : NamedObject
	{
		public enum State
		{
			Neutral,
			InBrackets,
			InParentheses,
			Function,
			FnArguments,
			FnBody,
			Error
		};

		/// <summary>
		/// User-defined functions of this scope. RedefFunction stores them under lowercased names,
		/// and every locked accessor locks on this dictionary object itself. Any other code that
		/// touches it directly should take the same lock.
		/// </summary>
		public readonly Dictionary<string, Function> localFunctions = new Dictionary<string, Function>(64);

		/// <summary>
		/// Static, so one set of tables built in the static constructor is shared by all parser
		/// instances and all threads. After the static constructor no shown code writes to these
		/// tables again.
		/// </summary>
		private static readonly Hashtable keywordExpressions;
		private static readonly Hashtable predefExpressions;
		/// <summary>
		/// Maps a name to one Function instance that is shared by every parser, so any state kept
		/// on such an instance is global.
		/// </summary>
		private static readonly Hashtable globalFunctions;

		/// <summary>
		/// The stream that StreamBrackets and StreamParentheses consume. It can differ from the inp
		/// queue handed to ParseExpression, so bracket streaming always reads from the queue given
		/// to the constructor.
		/// </summary>
		protected TokenQueue mainInputScan;
		/// <summary>
		/// The top entry decides whether the bracket and parenthesis streamers may run. They pop it
		/// when they reach their closing symbol and push Error on failure, which leaves Error on
		/// top for the caller to see.
		/// </summary>
		protected Stack<State> stateStack = new Stack<State>();
		/// <summary>
		/// The top entry is the priority an infix operator must beat to be absorbed by the current
		/// ParseExpression call. The constructor's base entry of 0 keeps Peek from ever hitting an
		/// empty stack.
		/// </summary>
		protected Stack<int> infixLevel = new Stack<int>();

		/// <summary>
		/// Runs once, before first use of the type. Hashtable.Add throws on a duplicate key, so
		/// registering the same name twice in any table would fail type initialization and make
		/// Parser unusable.
		/// </summary>
		static Parser()
		{
			keywordExpressions = new Hashtable(128);
			predefExpressions = new Hashtable(256);
			globalFunctions = new Hashtable(64);

			// Keywords

			keywordExpressions.Add(Keywords.TO, Function.Get);
			keywordExpressions.Add(Keywords.USE, UseStatement.Get);
			keywordExpressions.Add(Keywords.THING, GetVarStatement.Get);
			keywordExpressions.Add(Keywords.NAME, MakeVarStatement.GetName);
			keywordExpressions.Add(Keywords.MAKE, MakeVarStatement.GetGlobal);
			keywordExpressions.Add(Keywords.LET, MakeVarStatement.GetLet);
			keywordExpressions.Add(Keywords.LOCALMAKE, MakeVarStatement.GetLocal);
			keywordExpressions.Add(Keywords.LOCAL, AllocateStatement.GetLocal);
			keywordExpressions.Add(Keywords.GLOBAL, AllocateStatement.GetGlobal);
			keywordExpressions.Add(Keywords.SHARED, AllocateStatement.GetShared);
			keywordExpressions.Add(Keywords.NAMEP, NamePStatement.Get);
			keywordExpressions.Add(Keywords.NAMEP1, NamePStatement.Get);
			keywordExpressions.Add(Keywords.TRUE, ConstStatement.GetBool);
			keywordExpressions.Add(Keywords.FALSE, ConstStatement.GetBool);
			keywordExpressions.Add(Keywords.WORD, WordStatement.Get);
			keywordExpressions.Add(Keywords.TOWORD, ToWordStatement.Get);
			keywordExpressions.Add(Keywords.SENTENCE, ListStatement.GetSentence);
			keywordExpressions.Add(Keywords.SE, ListStatement.GetSe);
			keywordExpressions.Add(Keywords.LIST, ListStatement.GetList);
			keywordExpressions.Add(Keywords.PLIST, PListStatement.Get);
			keywordExpressions.Add(Keywords.ARRAY, ArrayStatement.Get);
			keywordExpressions.Add(Keywords.NEWARRAY, NewArrayStatement.Get);
			keywordExpressions.Add(Keywords.LISTTOARRAY, ArrayListConvStatement.GetToArray);
			keywordExpressions.Add(Keywords.ARRAYTOLIST, ArrayListConvStatement.GetToList);
			keywordExpressions.Add(Keywords.REF, ItemStatement.GetRef);
			keywordExpressions.Add(Keywords.ITEM, ItemStatement.GetItem);
			keywordExpressions.Add(Keywords.SET, SetItemStatement.Get);
			keywordExpressions.Add(Keywords.SETITEM, SetItemStatement.Get);
			keywordExpressions.Add(Keywords.PUSH, PushStatement.GetPush);
			keywordExpressions.Add(Keywords.POP, PopStatement.GetPop);
			keywordExpressions.Add(Keywords.QUEUE, PushStatement.GetQueue);
			keywordExpressions.Add(Keywords.DEQUEUE, PopStatement.GetDequeue);
			keywordExpressions.Add(Keywords.FIRST, FirstLastStatement.GetFirst);
			keywordExpressions.Add(Keywords.LAST, FirstLastStatement.GetLast);
			keywordExpressions.Add(Keywords.FPUT, FLPutStatement.GetFPut);
			keywordExpressions.Add(Keywords.LPUT, FLPutStatement.GetLPut);
			keywordExpressions.Add(Keywords.BUTFIRST, ButFirstLastStatement.GetBFirst);
			keywordExpressions.Add(Keywords.BF, ButFirstLastStatement.GetBFirst);
			keywordExpressions.Add(Keywords.BUTLAST, ButFirstLastStatement.GetBLast);
			keywordExpressions.Add(Keywords.BL, ButFirstLastStatement.GetBLast);
			keywordExpressions.Add(Keywords.COUNT, CountStatement.Get);
			keywordExpressions.Add(Keywords.EMPTYP, EmptyPStatement.Get);
			keywordExpressions.Add(Keywords.EMPTYP1, EmptyPStatement.Get);
			keywordExpressions.Add(Keywords.IF, IfStatement.GetIf);
			keywordExpressions.Add(Keywords.IFELSE, IfStatement.GetIfElse);
			keywordExpressions.Add(Keywords.BREAK, BreakStatement.Get);
			keywordExpressions.Add(Keywords.FOREVER, ForeverStatement.Get);
			keywordExpressions.Add(Keywords.REPEAT, RepeatStatement.Get);
			keywordExpressions.Add(Keywords.REPCOUNT, RepcountStatement.Get);
			keywordExpressions.Add(Keywords.FOREACH, ForeachStatement.Get);
			keywordExpressions.Add(Keywords.FOR, ForStatement.Get);
			keywordExpressions.Add(Keywords.WHILE, WhileStatement.GetWhile);
			keywordExpressions.Add(Keywords.UNTIL, WhileStatement.GetUntil);
			keywordExpressions.Add(Keywords.DO_WHILE, DoStatement.GetDoWhile);
			keywordExpressions.Add(Keywords.DO_UNTIL, DoStatement.GetDoUntil);
			keywordExpressions.Add(Keywords.OUTPUT, OutputStatement.Get);
			keywordExpressions.Add(Keywords.OP, OutputStatement.Get);
			keywordExpressions.Add(Keywords.STOP, StopStatement.Get);
			keywordExpressions.Add(Keywords.DESTROY, DestroyStatement.Get);
			keywordExpressions.Add(Keywords.RUN, RunStatement.Get);
			keywordExpressions.Add(Keywords.INCLUDE, IncludeStatement.Get);
			keywordExpressions.Add(Keywords.IGNORE, IgnoreStatement.Get);
			keywordExpressions.Add(Keywords.NULLP, NullPStatement.Get);
			keywordExpressions.Add(Keywords.NULLP1, NullPStatement.Get);
			keywordExpressions.Add(Keywords.WORDP, WordPStatement.Get);
			keywordExpressions.Add(Keywords.WORDP1, WordPStatement.Get);
			keywordExpressions.Add(Keywords.NUMBERP, NumberPStatement.Get);
			keywordExpressions.Add(Keywords.NUMBERP1, NumberPStatement.Get);
			keywordExpressions.Add(Keywords.BOOLP, BoolPStatement.Get);
			keywordExpressions.Add(Keywords.BOOLP1, BoolPStatement.Get);
			keywordExpressions.Add(Keywords.LISTP, TypePStatement.GetListP);
			keywordExpressions.Add(Keywords.LISTP1, TypePStatement.GetListP);
			keywordExpressions.Add(Keywords.PLISTP, TypePStatement.GetPListP);
			keywordExpressions.Add(Keywords.PLISTP1, TypePStatement.GetPListP);
			keywordExpressions.Add(Keywords.ARRAYP, TypePStatement.GetArrayP);
			keywordExpressions.Add(Keywords.ARRAYP1, TypePStatement.GetArrayP);
			keywordExpressions.Add(Keywords.WAIT, WaitStatement.Get);
			keywordExpressions.Add(Keywords.WAITSIGNAL, WaitSignalStatement.Get);
			keywordExpressions.Add(Keywords.SYNCR, SyncStatement.GetWithRefresh);
			keywordExpressions.Add(Keywords.SYNC, SyncStatement.GetNoRefresh);
			keywordExpressions.Add(Keywords.TIMER, TimerStatement.Get);
			keywordExpressions.Add(Keywords.TIMERP, TypePStatement.GetTimerP);
			keywordExpressions.Add(Keywords.TIMERP1, TypePStatement.GetTimerP);
			keywordExpressions.Add(Keywords.STOPTIMER, StopTimerStatement.Get);
			keywordExpressions.Add(Keywords.TIMEMILLI, TimestampStatement.Get);
			keywordExpressions.Add(Keywords.TIMENOW, TimeNowStatement.Get);
			keywordExpressions.Add(Keywords.TIME2WORD, Time2WordStatement.Get);
			keywordExpressions.Add(Keywords.WHO, WhoStatement.Get);
			keywordExpressions.Add(Keywords.THIS, ThisStatement.Get);
			keywordExpressions.Add(Keywords.SETNAME, SetNameStatement.Get);
			keywordExpressions.Add(Keywords.ALL, AllStatement.Get);
			keywordExpressions.Add(Keywords.CHILDREN, ChildrenStatement.Get);
			keywordExpressions.Add(Keywords.PARENT, ParentStatement.Get);
			keywordExpressions.Add(Keywords.NEWT, NewturtleStatement.GetSync);
			keywordExpressions.Add(Keywords.NEWTURTLE, NewturtleStatement.GetSync);
			keywordExpressions.Add(Keywords.NEWTURTLES, NewturtlesStatement.GetSync);
			keywordExpressions.Add(Keywords.ANEWT, NewturtleStatement.GetAsync);
			keywordExpressions.Add(Keywords.ANEWTURTLE, NewturtleStatement.GetAsync);
			keywordExpressions.Add(Keywords.ANEWTURTLES, NewturtlesStatement.GetAsync);
			keywordExpressions.Add(Keywords.TURTLE, TurtleStatement.Get);
			keywordExpressions.Add(Keywords.TURTLEP, TypePStatement.GetTurtleP);
			keywordExpressions.Add(Keywords.TURTLEP1, TypePStatement.GetTurtleP);
			keywordExpressions.Add(Keywords.TALKTO, TalkToStatement.Get);
			keywordExpressions.Add(Keywords.TTO, TalkToStatement.Get);
			keywordExpressions.Add(Keywords.ASK, AskInvokeStatement.GetAsk);
			keywordExpressions.Add(Keywords.INVOKE, AskInvokeStatement.GetInvoke);
			keywordExpressions.Add(Keywords.SIGNAL, SignalStatement.GetFree);
			keywordExpressions.Add(Keywords.SIGNALW, SignalStatement.GetBlocking);
			keywordExpressions.Add(Keywords.LOCK, LockStatement.Get);
			keywordExpressions.Add(Keywords.FUNC, GetFuncStatement.Get);
			keywordExpressions.Add(Keywords.FUNCP, TypePStatement.GetFuncP);
			keywordExpressions.Add(Keywords.FUNCP1, TypePStatement.GetFuncP);
			keywordExpressions.Add(Keywords.DEFINEDP, DefinedPStatement.Get);
			keywordExpressions.Add(Keywords.DEFINEDP1, DefinedPStatement.Get);
			keywordExpressions.Add(Keywords.CALL, FnDynamicCallStatement.GetCall);
			keywordExpressions.Add(Keywords.WINDOW, WallsModeStatement.GetWindow);
			keywordExpressions.Add(Keywords.WRAP, WallsModeStatement.GetWrap);
			keywordExpressions.Add(Keywords.FENCE, WallsModeStatement.GetFence);
			keywordExpressions.Add(Keywords.BOUNCE, WallsModeStatement.GetBounce);
			keywordExpressions.Add(Keywords.CLEARALL, ClearAllStatement.Get);
			keywordExpressions.Add(Keywords.IMAGEP, TypePStatement.GetImageP);
			keywordExpressions.Add(Keywords.IMAGEP1, TypePStatement.GetImageP);

			// Arithmetic and Logic Ops

			predefExpressions.Add(MathNames.INT, IntStatement.Get);
			predefExpressions.Add(MathNames.ROUND, RoundStatement.Get);
			predefExpressions.Add(MathNames.ABS, AbsStatement.Get);
			predefExpressions.Add(MathNames.SIGN, SignStatement.Get);
			predefExpressions.Add(MathNames.SUM, SumStatement.Get);
			predefExpressions.Add(MathNames.DIFFERENCE, DiffStatement.Get);
			predefExpressions.Add(MathNames.PRODUCT, ProdStatement.Get);
			predefExpressions.Add(MathNames.QUOTIENT, QuotStatement.Get);
			predefExpressions.Add(MathNames.MODULO, ModStatement.Get);
			predefExpressions.Add(MathNames.REMAINDER, ModStatement.Get);		// Assumes integer type
			predefExpressions.Add(MathNames.SQRT, SqrtStatement.Get);
			predefExpressions.Add(MathNames.POWER, PowerStatement.Get);
			predefExpressions.Add(MathNames.EXP, ExpStatement.Get);
			predefExpressions.Add(MathNames.LOG, LogStatement.Get);

			predefExpressions.Add(MathNames.SIN, TrigoStatement.GetSinDeg);
			predefExpressions.Add(MathNames.RADSIN, TrigoStatement.GetSinRad);
			predefExpressions.Add(MathNames.COS, TrigoStatement.GetCosDeg);
			predefExpressions.Add(MathNames.RADCOS, TrigoStatement.GetCosRad);
			predefExpressions.Add(MathNames.TAN, TrigoStatement.GetTanDeg);
			predefExpressions.Add(MathNames.RADTAN, TrigoStatement.GetTanRad);

			predefExpressions.Add(MathNames.ASIN, ArcTrigoStatement.GetASinDeg);
			predefExpressions.Add(MathNames.RADASIN, ArcTrigoStatement.GetASinRad);
			predefExpressions.Add(MathNames.ACOS, ArcTrigoStatement.GetACosDeg);
			predefExpressions.Add(MathNames.RADACOS, ArcTrigoStatement.GetACosRad);
			predefExpressions.Add(MathNames.ATAN, ArcTrigoStatement.GetATanDeg);
			predefExpressions.Add(MathNames.RADATAN, ArcTrigoStatement.GetATanRad);

			predefExpressions.Add(MathNames.VALIDNUMP, MathPStatement.GetValid);
			predefExpressions.Add(MathNames.VALIDNUMP1, MathPStatement.GetValid);
			predefExpressions.Add(MathNames.NANP, MathPStatement.GetNaN);
			predefExpressions.Add(MathNames.NANP1, MathPStatement.GetNaN);
			predefExpressions.Add(MathNames.INFP, MathPStatement.GetInf);
			predefExpressions.Add(MathNames.INFP1, MathPStatement.GetInf);
			predefExpressions.Add(MathNames.POSINFP, MathPStatement.GetPosInf);
			predefExpressions.Add(MathNames.POSINFP1, MathPStatement.GetPosInf);
			predefExpressions.Add(MathNames.NEGINFP, MathPStatement.GetNegInf);
			predefExpressions.Add(MathNames.NEGINFP1, MathPStatement.GetNegInf);

			predefExpressions.Add(MathNames.AND, AndStatement.Get);
			predefExpressions.Add(MathNames.OR, OrStatement.Get);
			predefExpressions.Add(MathNames.XOR, XorStatement.Get);
			predefExpressions.Add(MathNames.NOT, NotStatement.Get);

			predefExpressions.Add(MathNames.BITAND, BitAndStatement.Get);
			predefExpressions.Add(MathNames.BITOR, BitOrStatement.Get);
			predefExpressions.Add(MathNames.BITXOR, BitXorStatement.Get);
			predefExpressions.Add(MathNames.BITNOT, BitNotStatement.Get);
			predefExpressions.Add(MathNames.LSHIFT, LShiftStatement.Get);
			// No RSHIFT or CLSHIFT (would have undefined results on negative nums)

			// Random

			predefExpressions.Add(MathNames.RERANDOM, RerandomStatement.Get);
			predefExpressions.Add(MathNames.RANDOM, RandomStatement.GetInt);
			predefExpressions.Add(MathNames.RUNIF, RandomStatement.GetUnif);
			predefExpressions.Add(MathNames.RNORM, RandomStatement.GetGauss);
			predefExpressions.Add(MathNames.PICK, PickStatement.Get);

			// Turtle Commands

			predefExpressions.Add(TurtleCmdNames.CLEAN, CleanStatement.Get);
			predefExpressions.Add(TurtleCmdNames.CLEARSCREEN, ClearScrStatement.Get);
			predefExpressions.Add(TurtleCmdNames.CS, ClearScrStatement.Get);
			predefExpressions.Add(TurtleCmdNames.REFRESH, RefreshStatement.Get);
			predefExpressions.Add(TurtleCmdNames.HOME, HomeStatement.Get);

			predefExpressions.Add(TurtleCmdNames.PENDOWNP, IsPenDownStatement.Get);
			predefExpressions.Add(TurtleCmdNames.PENDOWNP1, IsPenDownStatement.Get);
			predefExpressions.Add(TurtleCmdNames.PENDOWN, SetPenUpDownStatement.GetDown);
			predefExpressions.Add(TurtleCmdNames.PD, SetPenUpDownStatement.GetDown);
			predefExpressions.Add(TurtleCmdNames.PENUP, SetPenUpDownStatement.GetUp);
			predefExpressions.Add(TurtleCmdNames.PU, SetPenUpDownStatement.GetUp);
			predefExpressions.Add(TurtleCmdNames.PENSIZE, PenSizeStatement.Get);
			predefExpressions.Add(TurtleCmdNames.PS, PenSizeStatement.Get);
			predefExpressions.Add(TurtleCmdNames.SETPENSIZE, SetPenSizeStatement.Get);
			predefExpressions.Add(TurtleCmdNames.SETPS, SetPenSizeStatement.Get);
			predefExpressions.Add(TurtleCmdNames.PENCOLOR, PenColorStatement.Get);
			predefExpressions.Add(TurtleCmdNames.PC, PenColorStatement.Get);
			predefExpressions.Add(TurtleCmdNames.SETPENCOLOR, SetPenColorStatement.Get);
			predefExpressions.Add(TurtleCmdNames.SETPC, SetPenColorStatement.Get);
			predefExpressions.Add(TurtleCmdNames.TURTLECOLOR, TurtleColorStatement.Get);
			predefExpressions.Add(TurtleCmdNames.TC, TurtleColorStatement.Get);
			predefExpressions.Add(TurtleCmdNames.SETTURTLECOLOR, SetTurtleColorStatement.Get);
			predefExpressions.Add(TurtleCmdNames.SETTC, SetTurtleColorStatement.Get);
			predefExpressions.Add(TurtleCmdNames.COLOR, ColorStatement.Get);
			predefExpressions.Add(TurtleCmdNames.SETCOLOR, SetColorStatement.Get);
			predefExpressions.Add(TurtleCmdNames.PALETTE, PaletteStatement.Get);
			predefExpressions.Add(TurtleCmdNames.SETPALETTE, SetPaletteStatement.Get);

			predefExpressions.Add(TurtleCmdNames.SHOWNP, IsVisibleStatement.Get);
			predefExpressions.Add(TurtleCmdNames.SHOWNP1, IsVisibleStatement.Get);
			predefExpressions.Add(TurtleCmdNames.SHOWTURTLE, SetVisibleStatement.GetShow);
			predefExpressions.Add(TurtleCmdNames.ST, SetVisibleStatement.GetShow);
			predefExpressions.Add(TurtleCmdNames.HIDETURTLE, SetVisibleStatement.GetHide);
			predefExpressions.Add(TurtleCmdNames.HT, SetVisibleStatement.GetHide);

			predefExpressions.Add(TurtleCmdNames.XCOR, XYZCorStatement.GetX);
			predefExpressions.Add(TurtleCmdNames.YCOR, XYZCorStatement.GetY);
			predefExpressions.Add(TurtleCmdNames.ZCOR, XYZCorStatement.GetZ);
			predefExpressions.Add(TurtleCmdNames.SETX, SetXorYStatement.GetSetX);
			predefExpressions.Add(TurtleCmdNames.SETY, SetXorYStatement.GetSetY);
			predefExpressions.Add(TurtleCmdNames.SETXY, SetXYStatement.Get);
			predefExpressions.Add(TurtleCmdNames.POS, PosStatement.Get);
			predefExpressions.Add(TurtleCmdNames.SETPOS, SetPosStatement.Get);
			predefExpressions.Add(TurtleCmdNames.DISTANCE, DistanceStatement.Get);

			predefExpressions.Add(TurtleCmdNames.POINT, PointStatement.Get);
			predefExpressions.Add(TurtleCmdNames.POINTAT, PointAtStatement.Get);
			predefExpressions.Add(TurtleCmdNames.POINTXY, PointXYStatement.Get);
			predefExpressions.Add(TurtleCmdNames.SETPOINT, SetPointStatement.GetSet);
			predefExpressions.Add(TurtleCmdNames.PUTPOINT, SetPointStatement.GetPut);
			predefExpressions.Add(TurtleCmdNames.SETPOINTXY, SetPointXYStatement.GetSet);
			predefExpressions.Add(TurtleCmdNames.PUTPOINTXY, SetPointXYStatement.GetPut);

			predefExpressions.Add(TurtleCmdNames.HEADDIR, HeadDirStatement.Get);
			predefExpressions.Add(TurtleCmdNames.HEADING, HeadingStatement.Get);
			predefExpressions.Add(TurtleCmdNames.SETHEADING, SetHeadingStatement.Get);
			predefExpressions.Add(TurtleCmdNames.SETH, SetHeadingStatement.Get);
			predefExpressions.Add(TurtleCmdNames.TOWARDS, TowardsStatement.Get);

			predefExpressions.Add(TurtleCmdNames.MOVEDIR, MoveDirStatement.Get);
			predefExpressions.Add(TurtleCmdNames.SETMOVEDIR, SetMoveDirStatement.Get);
			predefExpressions.Add(TurtleCmdNames.REFLECT, ReflectStatement.Get);
			predefExpressions.Add(TurtleCmdNames.ALIGNH, AlignHeadingStatement.Get);
			predefExpressions.Add(TurtleCmdNames.SETHEADDIR, SetHeadDirStatement.Get);

			predefExpressions.Add(TurtleCmdNames.MOVE, MoveStatement.GetMoveDir);
			predefExpressions.Add(TurtleCmdNames.FORWARD, MoveStatement.GetForward);
			predefExpressions.Add(TurtleCmdNames.FD, MoveStatement.GetForward);
			predefExpressions.Add(TurtleCmdNames.BACK, MoveStatement.GetBackward);
			predefExpressions.Add(TurtleCmdNames.BK, MoveStatement.GetBackward);
			predefExpressions.Add(TurtleCmdNames.RIGHT, TurnStatement.GetRight);
			predefExpressions.Add(TurtleCmdNames.RT, TurnStatement.GetRight);
			predefExpressions.Add(TurtleCmdNames.LEFT, TurnStatement.GetLeft);
			predefExpressions.Add(TurtleCmdNames.LT, TurnStatement.GetLeft);

			predefExpressions.Add(TurtleCmdNames.RADIUS, RadiusStatement.Get);
			predefExpressions.Add(TurtleCmdNames.SETRADIUS, SetRadiusStatement.Get);
			predefExpressions.Add(TurtleCmdNames.SETR, SetRadiusStatement.Get);

			predefExpressions.Add(TurtleCmdNames.LINE, DrawLineStatement.Get);
			predefExpressions.Add(TurtleCmdNames.ARC, ArcStatement.Get);
			predefExpressions.Add(TurtleCmdNames.ARCR, ArcStatement.GetRight);
			predefExpressions.Add(TurtleCmdNames.ARCL, ArcStatement.GetLeft);

			predefExpressions.Add(TurtleCmdNames.MOUSEPOS, MousePosStatement.Get);

			predefExpressions.Add(TurtleCmdNames.TURTLEIMG, TurtleImageStatement.Get);
			predefExpressions.Add(TurtleCmdNames.TI, TurtleImageStatement.Get);
			predefExpressions.Add(TurtleCmdNames.SETTURTLEIMG, SetTurtleImgStatement.Get);
			predefExpressions.Add(TurtleCmdNames.SETTI, SetTurtleImgStatement.Get);

			predefExpressions.Add(TurtleCmdNames.IMAGE, ImageStatement.Get);
			predefExpressions.Add(TurtleCmdNames.STAMP, StampStatement.Get);
			predefExpressions.Add(TurtleCmdNames.STAMPXY, StampXYStatement.Get);
			predefExpressions.Add(TurtleCmdNames.RENDER, RenderStatement.Get);
			predefExpressions.Add(TurtleCmdNames.SAVESCR, SaveScrStatement.Get);

			// UI Control Commands

			predefExpressions.Add(UiControlCmdNames.GETTEXT, GetControlTextStatement.Get);
			predefExpressions.Add(UiControlCmdNames.SETTEXT, SetControlTextStatement.Get);
			predefExpressions.Add(UiControlCmdNames.GETVALUE, GetControlValueStatement.Get);
			predefExpressions.Add(UiControlCmdNames.SETVALUE, SetControlValueStatement.Get);
			predefExpressions.Add(UiControlCmdNames.SETONCLICK, SetControlEventStatement.GetClick);
			predefExpressions.Add(UiControlCmdNames.SETONCHANGE, SetControlEventStatement.GetChange);
			predefExpressions.Add(UiControlCmdNames.CHECKEDP, GetChkBoxStateStatement.Get);
			predefExpressions.Add(UiControlCmdNames.CHECKEDP1, GetChkBoxStateStatement.Get);

			predefExpressions.Add(UiControlCmdNames.BUTTON, ButtonStatement.Get);
			predefExpressions.Add(UiControlCmdNames.SLIDER, SliderStatement.Get);
			predefExpressions.Add(UiControlCmdNames.LISTVIEW, ListViewStatement.Get);
			predefExpressions.Add(UiControlCmdNames.CHECKBOX, ChkBoxStatement.Get);
			predefExpressions.Add(UiControlCmdNames.TEXTBOX, TxtBoxStatement.Get);
			predefExpressions.Add(UiControlCmdNames.LABEL, LabelStatement.Get);

			// Event Commands

			predefExpressions.Add(EventHandleNames.EVENTENABLE, SetEventStatement.GetEnable);
			predefExpressions.Add(EventHandleNames.EVENTDISABLE, SetEventStatement.GetDisable);

			// Predefined Global Functions

			Function f;

			// One instance can be registered under its own Name and under an alias, as here with
			// SETBG. Both keys then return the same object.
			f = new FnSetBkgColor();
			globalFunctions.Add(f.Name, f);
			globalFunctions.Add(TurtleCmdNames.SETBG, f);
			// Two separate instances built with different flags. Each is stored under its own
			// Name, so the two Name values must differ or Add would throw.
			f = new FnSetPointAt(false);
			globalFunctions.Add(f.Name, f);
			f = new FnSetPointAt(true);
			globalFunctions.Add(f.Name, f);
			f = new FnParse();
			globalFunctions.Add(f.Name, f);
			f = new FnFileExists();
			globalFunctions.Add(f.Name, f);
			globalFunctions.Add(TurtleCmdNames.FILEP1, f);
			f = new FnReadFile();
			globalFunctions.Add(f.Name, f);
			f = new FnReadList();
			globalFunctions.Add(f.Name, f);
			f = new FnReadArray();
			globalFunctions.Add(f.Name, f);
			f = new FnWriteData();
			globalFunctions.Add(f.Name, f);
			f = new FnReadImage();
			globalFunctions.Add(f.Name, f);
			f = new FnWriteImage();
			globalFunctions.Add(f.Name, f);
			f = new FnStampAt();
			globalFunctions.Add(f.Name, f);
			f = new FnPrint();
			globalFunctions.Add(f.Name, f);
		}

		// Expression lookup 

		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> KeywordExpression(string name)
		{
			// The name is lowercased before lookup, so a key stored with uppercase letters could
			// never match. The as cast returns null both when the name is missing and when the
			// stored delegate is not exactly this Func type, and callers treat either case as not
			// found.
			return keywordExpressions[name.ToLower()] as Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>;
		}

		public static Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> PredefExpression(string name)
		{
			return predefExpressions[name.ToLower()] as Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression>;
		}

		/// <summary>
		/// Searches only the static predefined functions. Scoped user functions are reached through
		/// GetFunction.
		/// </summary>
		public static Function GlobalFunction(string name)
		{
			return globalFunctions[name.ToLower()] as Function;
		}

		public static bool HasGlobalFunction(string name)
		{
			// Uses the same lowercasing as GlobalFunction, so this returns true exactly when
			// GlobalFunction would find an entry.
			return globalFunctions.Contains(name.ToLower());
		}

		/// <summary>
		/// Checks only the three static tables. A name defined just as a user function in some
		/// scope yields false here.
		/// </summary>
		public static bool IdentifierDefined(string name)
		{
			string lname = name.ToLower();

			return keywordExpressions.ContainsKey(lname) || predefExpressions.ContainsKey(lname) ||
					globalFunctions.ContainsKey(lname);
		}

		/// <summary>
		/// Copies every entry of fsrc's table into this scope, overwriting any same-named entry.
		/// Keys are copied as they are, so they stay lowercased if fsrc filled its table through
		/// RedefFunction.
		/// </summary>
		public void MergeLocalFunctions(Function fsrc)
		{
			foreach (KeyValuePair<string, Function> kvp in fsrc.localFunctions)
				localFunctions[kvp.Key] = kvp.Value;
		}

		// Function lookup

		protected Function NotGlobalFunction(string name)
		{
			// The nearest scope wins. If both this parser and its parent define a name, the
			// parent's entry is never reached. The recursion ends at a parser whose Parent is
			// null, and the result is null if no scope defines the name.
			Function f = LocalFunction(name);
			if (f == null && Parent != null) f = Parent.NotGlobalFunction(name);
			return f;
		}

		/// <summary>
		/// Mirrors NotGlobalFunction but only reports whether any scope from here to the root has
		/// the name.
		/// </summary>
		protected bool HasNotGlobalFunction(string name)
		{
			var has = HasLocalFunction(name);
			if (!has && Parent != null) has = Parent.HasNotGlobalFunction(name);
			return has;
		}

		/// <summary>
		/// Looks in this scope only, with no parent or global fallback. On a miss, TryGetValue
		/// leaves rfunct null.
		/// </summary>
		public Function LocalFunction(string name)
		{
			Function rfunct;

			string localname = name.ToLower();
			bool gotLock = false;

			try
			{
				// The Enter overload with ref gotLock sets the flag only once the lock is held, so
				// the finally block releases the lock only if it was actually taken.
				Monitor.Enter(localFunctions, ref gotLock);
				localFunctions.TryGetValue(localname, out rfunct);
			}
			finally
			{
				if (gotLock)
					Monitor.Exit(localFunctions);
			}

			return rfunct;
		}

		/// <summary>
		/// Same locking and lowercasing as LocalFunction, but it answers presence without returning
		/// the function.
		/// </summary>
		public bool HasLocalFunction(string name)
		{
			var name_ = name.ToLower();

			bool gotLock = false, retVal = false;

			try
			{
				Monitor.Enter(localFunctions, ref gotLock);
				retVal = localFunctions.ContainsKey(name_);
			}
			finally
			{
				if (gotLock)
					Monitor.Exit(localFunctions);
			}

			return retVal;
		}



		/// <summary>
		/// Checks that a new definition of f matches the argument signature of the nearest existing
		/// same-named definition. That definition may sit in this scope or in an enclosing Function
		/// scope.
		/// </summary>
		bool CheckBaseArgs(Function f)
		{
			var bLevel = 0;
			// When this parser is not a Function, as with a plain top-level Parser, bitem is null.
			// The loop is skipped and any signature is accepted.
			var bitem = this as Function;

			while (bitem != null)
			{
				Function bf = bitem.LocalFunction(f.Name);

				if (bf != null)
				{
					bool match = true;
					// Minimum, default and maximum argument counts must all be equal before the
					// arguments are compared one by one. A difference in any of the three counts
					// is a mismatch.
					if (bf.ArgMinCount == f.ArgMinCount &&
						bf.ArgDefCount == f.ArgDefCount &&
						bf.ArgMaxCount == f.ArgMaxCount)
					{
						for (int i = 0; i < f.Args.Count; i++)
						{
							// Arguments are compared by position through their Hash values. For
							// example, two definitions with the same three counts but swapped
							// argument names at position 0 mismatch here.
							if (f.Args[i].Hash != bf.Args[i].Hash)
							{
								match = false;
								break;
							}
						}
					}
					else
						match = false;

					// Only the first definition found is compared. Once it matches, the walk stops
					// and definitions further out are never checked.
					if (match)
						break;
					else
					{
						// Level 0 means the old definition is in this same scope, so the error
						// reports a redefinition mismatch. A hit in an enclosing Function scope
						// reports an override mismatch instead.
						if (bLevel == 0)
							f.Error = FunctionMessages.RedefArgsNotMatch;
						else
							f.Error = FunctionMessages.OverrideArgsNotMatch;
						return false;
					}
				}

				// The walk stops at the first Parent that is not a Function. The root parser's own
				// table is therefore never compared.
				bitem = bitem.Parent as Function;
				bLevel++;
			}

			return true;
		}

		public virtual bool RedefFunction(Function f)
		{
			// Return true if 1st definition or redefinition is successful (caller needs to explicitly signal error).
			// Return false if error in (1) arg lists being different on redef (but okay on the initial creation)
			// or (2) arg lists being different on a switch from a standard redef to a method override redef.

			bool gotLock = false;

			// The lock on this scope's dictionary is held for the whole check and replace, so no
			// other thread can slip a definition in between. CheckBaseArgs locks this same
			// dictionary again through LocalFunction, which works because Monitor allows a thread
			// to re-enter a lock it already holds.
			try
			{
				Monitor.Enter(localFunctions, ref gotLock);

				string name = f.Name.ToLower();

				// Both validations run before any change, so a false return leaves the table
				// exactly as it was. Only CheckBaseArgs is shown to set f.Error.
				if (!CheckBaseArgs(f))
					return false;

				if (!TurtleControl.CheckEventArgs(f))
					return false;

				// The replaced definition, or null when there is none, is kept on the new Function
				// as PrevDef. This forms a chain back through earlier definitions of the same
				// name.
				localFunctions.TryGetValue(name, out f.PrevDef);

				if (f.PrevDef != null)
					localFunctions.Remove(name);

				// The old key is removed first because Dictionary.Add throws on an existing key.
				localFunctions.Add(name, f);
			}
			finally
			{
				if (gotLock)
					Monitor.Exit(localFunctions);
			}

			return true;
		}

		/// <summary>
		/// Removes the name from this scope only and returns the removed Function, or null if the
		/// name was absent. Enclosing scopes are left untouched, so a same-named outer definition
		/// becomes visible again to GetFunction.
		/// </summary>
		public virtual Function UndefFunction(string name)
		{
			string name_ = name.ToLower();
			Function fundef;
			bool gotLock = false;

			try
			{
				Monitor.Enter(localFunctions, ref gotLock);

				localFunctions.TryGetValue(name_, out fundef);

				if (fundef != null)
					localFunctions.Remove(name_);
			}
			finally
			{
				if (gotLock)
					Monitor.Exit(localFunctions);
			}

			return fundef;
		}

		/// <summary>
		/// Scoped user definitions shadow global ones. If a user function shares its name with a
		/// global function, the user's version is returned here. ParseExpression, however, checks
		/// the keyword and predefined tables before calling this.
		/// </summary>
		public Function GetFunction(string name)
		{
			Function rfunct = NotGlobalFunction(name);
			if (rfunct == null) rfunct = GlobalFunction(name);
			return rfunct;
		}

		// Parser nesting (for functions)

		public Parser Parent { get; protected set; }

		/// <summary>
		/// Copied from the parent when the parser is built. Child parsers created later inherit the
		/// current value, but existing children are not updated.
		/// </summary>
		protected bool CreateCode { get; private set; }

		/// <summary>
		/// Affects this parser and any child parsers constructed after the call.
		/// </summary>
		public void DisableCodeGeneration() { CreateCode = false; }

		// Constructor

		public Parser(TokenQueue scan, Parser parent)
		{
			mainInputScan = scan;
			Parent = parent;
			// A root parser, one with no parent, always starts with code generation on.
			CreateCode = parent != null ? parent.CreateCode : true;

			// The base entries give both stacks a defined top. Because of them, the Peek calls in
			// the streamers and in ParseExpression never run on an empty stack.
			stateStack.Push(State.Neutral);
			infixLevel.Push(0);
		}

		/// <summary>
		/// Parses one expression from the front of inp, then keeps folding following infix
		/// operators into it while their priority beats the current infixLevel. Builders receive
		/// the parent argument rather than this, along with wExpr and enclosed, and may consume
		/// further tokens themselves. The result can carry an Error instead of being null, so
		/// callers should check IsCorrect as well as null.
		/// </summary>
		protected LogoExpression ParseExpression(TokenQueue inp, Parser parent, ParameterExpression wExpr,
			bool enclosed = false,
			CancellationToken ct = default(CancellationToken), FnCallMode callMode = FnCallMode.Call)
		{
			// Returns null on empty input or a cancelled token, before any token is consumed.
			if (inp.Count == 0 || ct.IsCancellationRequested)
				return null;

			LogoExpression expr = null;
			string tokenName;

			// After BufferFront, the token's class and lowercased code are read from inp.Buffer.
			// The builders called below work from that buffered token.
			inp.BufferFront();
			tokenName = inp.Buffer.CodeLower;

			switch (inp.Buffer.Class)
			{
				// Identifiers are resolved in a fixed order: keyword, predefined command, user or
				// global function, constant, and finally a dynamic dot call. A user function that
				// shares a name with a keyword or predefined command is therefore never reached
				// here.
				case Token.TClass.Identifier:

					// Keyword?

					Func<TokenQueue, Parser, ParameterExpression, bool, LogoExpression> fnp =
						KeywordExpression(tokenName);

					if (fnp != null)
					{
						expr = fnp(inp, parent, wExpr, enclosed);
						break;
					}

					// Predefined procedure?

					fnp = PredefExpression(tokenName);

					if (fnp != null)
					{
						expr = fnp(inp, parent, wExpr, enclosed);
						break;
					}

					// Function call?

					Function tfn = GetFunction(tokenName);

					if (tfn != null)
					{
						// FunctionCallStatement receives the resolved Function and the caller's
						// callMode. Only this path and the parenthesis path use callMode.
						expr = FunctionCallStatement.GetCall(inp, parent, wExpr, tfn, callMode, enclosed);
						break;
					}

					// Boolean, int or double constant?

					expr = ConstStatement.Get(inp, parent, wExpr, enclosed);

					// No? Let's try turtle command with a fn call as input

					if (expr == null || expr.Error != ParserMessages.UndefinedConst)
						break;

					expr = FnDynamicCallStatement.GetDot(inp, parent, wExpr, enclosed);

					break;

				// Each listed symbol starts its own construct: a quoted word, a variable, a list,
				// an array, a function reference, a turtle reference, or a parenthesized group.
				// Only "(" receives callMode instead of enclosed.
				case Token.TClass.Symbol:

					switch (tokenName)
					{
						case "\"":
							expr = ConstStatement.Get(inp, parent, wExpr, enclosed);
							break;

						case ":":
							expr = GetVarStatement.Get(inp, parent, wExpr, enclosed);
							break;

						case "[":
							expr = ConstListStatement.Get(inp, parent, wExpr, enclosed);
							break;

						case "{":
							expr = ConstArrayStatement.Get(inp, parent, wExpr, enclosed);
							break;

						case "$":
							expr = GetFuncStatement.Get(inp, parent, wExpr, enclosed);
							break;

						case "#":
							expr = TurtleStatement.Get(inp, parent, wExpr, enclosed);
							break;

						case "(":
							expr = ParenthesesStatement.Get(inp, parent, wExpr, callMode);
							break;

						// Any other symbol, such as a stray closing bracket, becomes an
						// ErrorStatement rather than null.
						default:
							expr = new ErrorStatement(inp, parent, ParserMessages.UnexpectedToken);
							break;
					}
					break;

				case Token.TClass.Number:
					expr = ConstStatement.Get(inp, parent, wExpr, enclosed);
					break;

				// An infix token at the very start is passed with a null left operand, so
				// InfixStatement must handle the prefix or unary form.
				case Token.TClass.Infix:
					expr = InfixStatement.Get(inp, parent, null, wExpr);
					break;

				case Token.TClass.Newline:
					expr = NewlineStatement.Get(inp, parent, wExpr, enclosed);
					break;
			}

			// The loop stops on errors and on newlines, so an operator on the next line never
			// joins the expression that ends the previous line.
			while (expr != null && expr.IsCorrect && expr.RunType != LogoExpression.ReturnType.Newline &&
					inp.Count > 0 && inp.Front.Class == Token.TClass.Infix)
			{
				// An operator is absorbed only if its priority is strictly greater than the top of
				// infixLevel. For example, with a level of 2 on top, an operator of priority 2
				// stops the loop and is left in inp for an enclosing parse.
				if (Symbols.InfixPriority(inp.Front.CodeLower) <= infixLevel.Peek())
					break;

				// Special case infix op for "run expr" when "expr" returns a fn object
				if (expr.RunType == default(LogoExpression.ReturnType) &&
					(inp.Front.CodeLower != "@" || !(expr is IMemberCall)))
				{
					// An expression whose RunType is the enum's default value takes no infix
					// operators at all. The one exception is "@" following an IMemberCall.
					break;
				}

				inp.BufferFront();
				// The new infix expression takes the old expr as its left operand, so a chain of
				// higher-priority operators builds up left to right in this loop.
				expr = InfixStatement.Get(inp, parent, expr, wExpr);
			}

			var fnexpr = expr as FnDynamicCallStatement;

			// A dynamic call with no keyword becomes UndefinedIdentifier unless the parser running
			// this method is itself a ParenthesesStatement. So that form is accepted only inside
			// parentheses.
			if (fnexpr != null && fnexpr.NoKeyword && !(this is ParenthesesStatement))
				expr.Error = ParserMessages.UndefinedIdentifier;

			return expr;
		}


		/// <summary>
		/// Parses an argument that may only contain operators stronger than argType. The priority
		/// of argType is pushed for the duration of the call and then popped.
		/// </summary>
		protected LogoExpression ParseArgExpression(TokenQueue inp, Parser parent, ParameterExpression wExpr,
			bool enclosed = false,
			CancellationToken ct = default(CancellationToken), FnCallMode callMode = FnCallMode.Call, string argType = "arg")
		{
			// If Symbols.InfixPriority of "arg" is above the priority of some operator, that
			// operator is left after the argument for the enclosing expression. It does not bind
			// into the argument.
			infixLevel.Push(Symbols.InfixPriority(argType));
			LogoExpression expr = ParseExpression(inp, parent, wExpr, enclosed, ct, callMode);
			infixLevel.Pop();
			return expr;
		}


		/// <summary>
		/// Collects the tokens between an already consumed opening bracket and its matching close
		/// into a new Brackets queue, taking them from mainInputScan. The caller must push
		/// InBrackets first. On success the matching close has popped that state, and the close
		/// itself is not queued.
		/// </summary>
		protected TokenQueue StreamBrackets(string openSymbol = "[")
		{
			// Also returns null, with no error set, for any open symbol other than "[" or "{".
			if (stateStack.Peek() != State.InBrackets)
				return null;

			string closeSymbol, otherOpSymbol, otherClSymbol;

			if (openSymbol == "[")
			{
				closeSymbol = "]";
				otherOpSymbol = "{";
				otherClSymbol = "}";
			}
			else if (openSymbol == "{")
			{
				closeSymbol = "}";
				otherOpSymbol = "[";
				otherClSymbol = "]";
			}
			else
				return null;

			// nestCount starts at 1 for the opening bracket the caller already consumed. Same-kind
			// opens raise it and closes lower it, and the loop ends when it reaches 0.
			var bracketQueue = new TokenQueue(TokenQueue.QClass.Brackets);
			int nestCount = 1;

			// The state check also ends the loop as soon as a nested call or an error branch
			// pushes Error onto stateStack.
			while (nestCount > 0 && mainInputScan.Count > 0 && stateStack.Peek() == State.InBrackets)
			{
				mainInputScan.BufferFront();

				switch (mainInputScan.Buffer.Class)
				{
					case Token.TClass.Symbol:

						// A nested bracket of the same kind is kept in the queue, so for input "a
						// [ b ] c ]" the queue holds "a [ b ] c". Only the outermost close is
						// dropped.
						if (mainInputScan.Buffer.Code == openSymbol)
						{
							bracketQueue.Enqueue(mainInputScan.FlushBuffer());
							nestCount++;
						}
						else if (mainInputScan.Buffer.Code == closeSymbol)
						{
							// At depth 1 the close is not enqueued. Popping here removes the
							// InBrackets state that the caller pushed.
							if (nestCount > 1)
								bracketQueue.Enqueue(mainInputScan.FlushBuffer());
							else // nestCount == 1 so we are closing
								stateStack.Pop();

							nestCount--;
						}
						else if (mainInputScan.Buffer.Code == otherOpSymbol)
						{
							// The other bracket kind is handled by recursion with its own
							// InBrackets entry. The inner call pops that entry at its close, and
							// the inner tokens are then copied between the opening token and the
							// token left in Buffer, so the nested pair appears whole inside this
							// queue.
							bracketQueue.Enqueue(mainInputScan.Buffer);
							stateStack.Push(State.InBrackets);
							var otherBrackets = StreamBrackets(otherOpSymbol);

							// If the inner call failed, nothing from it is copied. The Error it
							// pushed then ends this loop as well.
							if (otherBrackets != null && stateStack.Peek() != State.Error)
							{
								while (otherBrackets.Count > 0)
									bracketQueue.Enqueue(otherBrackets.Dequeue());

								bracketQueue.Enqueue(mainInputScan.Buffer);   // to match other i/p
							}
						}
						else if (mainInputScan.Buffer.Code == otherClSymbol)
						{
							// A close of the other kind at this level has no matching open, so it
							// is marked on the token and stops streaming.
							mainInputScan.Buffer.Error = ParserMessages.UnexpectedClosingBracket;
							stateStack.Push(State.Error);
						}
						else
						{
							mainInputScan.Buffer.Error = ParserMessages.UnexpectedToken;
							stateStack.Push(State.Error);
						}

						break;

					case Token.TClass.String:
					case Token.TClass.BarString:
					case Token.TClass.BarNewline:

						bracketQueue.Enqueue(mainInputScan.FlushBuffer());
						break;

					case Token.TClass.Newline:

						// Whether a line break may appear inside a list or array depends on
						// Configuration.AcceptNewlineInBrackets. Without it, the newline token is
						// marked with the missing-close error for the current bracket kind.
						if (Configuration.AcceptNewlineInBrackets)
							bracketQueue.Enqueue(mainInputScan.FlushBuffer());
						else
						{
							if (openSymbol == "[")
								mainInputScan.Buffer.Error = ParserMessages.ExpectedClosingList;
							else if (openSymbol == "{")
								mainInputScan.Buffer.Error = ParserMessages.ExpectedClosingArray;
							else
								mainInputScan.Buffer.Error = ParserMessages.ParserStopped;

							stateStack.Push(State.Error);
						}
						break;

					default:
						mainInputScan.Buffer.Error = ParserMessages.UnexpectedToken;
						stateStack.Push(State.Error);
						break;
				}
			}

			// On error, the Error state stays on the stack for callers. The buffered token is
			// marked ParserStopped only if no more specific error was already set on it.
			if (stateStack.Peek() == State.Error)
			{
				if (mainInputScan.Buffer != null && mainInputScan.Buffer.IsCorrect)
					mainInputScan.Buffer.Error = ParserMessages.ParserStopped;

				return null;
			}

			// Input ran out before the matching close. The last queued token carries the error,
			// and if nothing was queued no token is marked, but Error is still pushed.
			if (nestCount > 0)
			{
				if (bracketQueue.Count > 0)
				{
					if (openSymbol == "[")
						bracketQueue.Back.Error = ParserMessages.ExpectedClosingList;
					else if (openSymbol == "{")
						bracketQueue.Back.Error = ParserMessages.ExpectedClosingArray;
					else
						bracketQueue.Back.Error = ParserMessages.ParserStopped;
				}

				stateStack.Push(State.Error);
				return null;
			}

			return bracketQueue;
		}

		/// <summary>
		/// Same contract as StreamBrackets for parentheses: the caller consumes "(" and pushes
		/// InParentheses, and a successful match pops it and drops the final ")".
		/// </summary>
		protected TokenQueue StreamParentheses()
		{
			if (stateStack.Peek() != State.InParentheses) return null;

			var parenQueue = new TokenQueue(TokenQueue.QClass.Parentheses);
			int nestCount = 1;

			// Unlike the bracket streamer, every token class and every symbol other than the
			// parentheses is queued unchanged. Only newlines can cause an error inside the loop.
			while (nestCount > 0 && mainInputScan.Count > 0 && stateStack.Peek() == State.InParentheses)
			{
				mainInputScan.BufferFront();

				switch (mainInputScan.Buffer.Class)
				{
					case Token.TClass.Symbol:

						switch (mainInputScan.Buffer.Code)
						{
							// Don't really work inside {}; but works inside [] b/c Logo
							// includes a sublist as a single element in the higher level list.

							case "(":
								parenQueue.Enqueue(mainInputScan.FlushBuffer());
								nestCount++;
								break;

							case ")":
								if (nestCount > 1)
									parenQueue.Enqueue(mainInputScan.FlushBuffer());
								else  // nestCount == 1 so we are closing
									stateStack.Pop();

								nestCount--;
								break;

							default:  // handles {,} and []
								parenQueue.Enqueue(mainInputScan.FlushBuffer());
								break;
						}
						break;

					case Token.TClass.Newline:

						// Line breaks inside parentheses are allowed only when
						// Configuration.AcceptNewlineInParentheses is set.
						if (Configuration.AcceptNewlineInParentheses)
							parenQueue.Enqueue(mainInputScan.FlushBuffer());
						else
						{
							mainInputScan.Buffer.Error = ParserMessages.ExpectedClosingParenthesis;
							stateStack.Push(State.Error);
						}

						break;

					default:
						parenQueue.Enqueue(mainInputScan.FlushBuffer());
						break;
				}
			}

			// The Error state is left on top for the caller, and the buffered token gets
			// ParserStopped unless it already holds an error.
			if (stateStack.Peek() == State.Error)
			{
				if (mainInputScan.Buffer != null && mainInputScan.Buffer.IsCorrect)
					mainInputScan.Buffer.Error = ParserMessages.ParserStopped;

				return null;
			}

			// Running out of input with parentheses still open marks the last queued token, if
			// there is one, and pushes Error. For example, "a ( b" leaves nestCount at 2 and "b"
			// is marked.
			if (nestCount > 0)
			{
				if (parenQueue.Count > 0)
					parenQueue.Back.Error = ParserMessages.ExpectedClosingParenthesis;

				stateStack.Push(State.Error);
				return null;
			}

			return parenQueue;
		}
	}
}
