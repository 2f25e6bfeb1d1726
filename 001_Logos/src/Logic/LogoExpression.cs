/*
 * Builds the Logo parse tree and turns it into LINQ expression trees that run against a Workspace
 * parameter. ParseScan pulls expressions from a token queue into subexprList, puts use statements
 * first, then function definitions, then everything else, and rejects values that no statement
 * consumes. ParseToBlock or ParseToLambda then turns that list into a block with a shared
 * "procExit" label for output, stop and destroy. The static ParseToBlock, ParseToFunc and
 * ExecuteCode entry points chain scanning, filtering, parsing, compiling and running, and record
 * failures on the Workspace. The Is*Value helpers check an argument's static RunType at parse
 * time, and the Parse*Value helpers emit the matching run-time conversion, which resolves Promise
 * values and throws LogoRunException spanning the argument's tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Globalization;
using System.Reflection;
using Logos.Functions;

namespace Logos
{
    /// <summary>
    /// Base node of the parse tree. Each node keeps its child expressions, the static kind of value
    /// it yields (RunType), the kind of value its output statements may yield (OutType), its token
    /// range for error reports, and the built expression returned by Expr. ParseScan must run
    /// before ParseToBlock or ParseToLambda, because both read subexprList.
    /// </summary>
    public class LogoExpression : Parser
    {
        /// <summary>
        /// Reflection handles are resolved once when the class is initialised and serve as targets
        /// of Expression.Call in generated code. If an overload is not found, GetMethod returns
        /// null and the failure shows up only when a generated call uses that field.
        /// </summary>
        protected static readonly MethodInfo m_Bool_ToString = typeof(bool).GetMethod("ToString", new Type[] { });
        /// <summary>
        /// Double.ToString(NumberFormatInfo) is the overload used with Configuration.NumFormat, so
        /// generated number-to-text conversions follow the same format as parsing.
        /// </summary>
        protected static readonly MethodInfo m_Double_ToString = typeof(double).GetMethod("ToString", new Type[] { typeof(NumberFormatInfo) });
        /// <summary>
        /// The last parameter type comes from MakeByRefType because an Expression.Call to a method
        /// with an out parameter must match the by-ref signature. A ParameterExpression passed in
        /// that position receives the parsed value.
        /// </summary>
        protected static readonly MethodInfo m_Double_TryParse = typeof(double).GetMethod("TryParse", new Type[] { typeof(string), typeof(NumberStyles), typeof(NumberFormatInfo), typeof(double).MakeByRefType() });
        /// <summary>
        /// int.TryParse(string, out int) uses the current culture and default integer style.
        /// ParseIntValue and ParseIntFromObj try it before falling back to the double parse with
        /// Configuration.NumFormat.
        /// </summary>
        protected static readonly MethodInfo m_Int_TryParse = typeof(int).GetMethod("TryParse", new Type[] { typeof(string), typeof(int).MakeByRefType() });
        protected static readonly MethodInfo m_Bool_TryParse = typeof(bool).GetMethod("TryParse", new Type[] { typeof(string), typeof(bool).MakeByRefType() });
        protected static readonly MethodInfo m_String_Substring_int_int = typeof(string).GetMethod("Substring", new Type[] { typeof(int), typeof(int) });
        /// <summary>
        /// The String.Format overloads with one and two object arguments let generated code build
        /// messages from run-time values, as ThrowProcNotFound does with a run-time name.
        /// </summary>
        protected static readonly MethodInfo m_String_Format_str_o = typeof(string).GetMethod("Format", new Type[] { typeof(string), typeof(object) });
        protected static readonly MethodInfo m_String_Format_str_o_o = typeof(string).GetMethod("Format", new Type[] { typeof(string), typeof(object), typeof(object) });
        protected static readonly MethodInfo m_String_Concat_str_str = typeof(string).GetMethod("Concat", new Type[] { typeof(string), typeof(string) });
        protected static readonly MethodInfo m_String_ToLower = typeof(string).GetMethod("ToLower", new Type[] { });
        /// <summary>
        /// Getter of String.Length, taken from the property so it can be called like a method in an
        /// Expression.Call.
        /// </summary>
        protected static readonly MethodInfo m_String_getLength = typeof(string).GetProperty("Length").GetGetMethod();
        protected static readonly MethodInfo m_Object_ToString = typeof(object).GetMethod("ToString");
        /// <summary>
        /// Constructor of object[] that takes a length, used to emit new object[n] for argument
        /// arrays.
        /// </summary>
        protected static readonly ConstructorInfo c_ObjectArray_int = typeof(object[]).GetConstructor(new Type[] { typeof(int) });
        /// <summary>
        /// Array.SetValue and Array.GetValue work on any array through the base Array type, so one
        /// handle serves every element type.
        /// </summary>
        protected static readonly MethodInfo m_Array_SetValue_o_int = typeof(Array).GetMethod("SetValue", new Type[] { typeof(object), typeof(int) });
        protected static readonly MethodInfo m_Array_GetValue_o_int = typeof(Array).GetMethod("GetValue", new Type[] { typeof(int) });
        /// <summary>
        /// Getters and methods of the read-only collection interface: count, first and last value,
        /// adding at either end, and the views without the first or last element.
        /// </summary>
        protected static readonly MethodInfo m_ILogoRCollection_getCount = typeof(ILogoRCollection).GetProperty("Count").GetGetMethod();
        protected static readonly MethodInfo m_ILogoRCollection_getFirst = typeof(ILogoRCollection).GetProperty("FirstValue").GetGetMethod();
        protected static readonly MethodInfo m_ILogoRCollection_getLast = typeof(ILogoRCollection).GetProperty("LastValue").GetGetMethod();
        protected static readonly MethodInfo m_ILogoRCollection_FirstPut = typeof(ILogoRCollection).GetMethod("FirstPut");
        protected static readonly MethodInfo m_ILogoRCollection_LastPut = typeof(ILogoRCollection).GetMethod("LastPut");
        protected static readonly MethodInfo m_ILogoRCollection_getButFirst = typeof(ILogoRCollection).GetProperty("ButFirst").GetGetMethod();
        protected static readonly MethodInfo m_ILogoRCollection_getButLast = typeof(ILogoRCollection).GetProperty("ButLast").GetGetMethod();
        /// <summary>
        /// Item indexer getters are distinguished only by their parameter types: int, double,
        /// string or object, each alone or followed by an int. Every overload needs its own handle
        /// because GetProperty is resolved by signature.
        /// </summary>
        protected static readonly MethodInfo m_ILogoRCollection_getItem_int = typeof(ILogoRCollection).GetProperty("Item", new Type[] { typeof(int) }).GetGetMethod();
        protected static readonly MethodInfo m_ILogoRCollection_getItem_d = typeof(ILogoRCollection).GetProperty("Item", new Type[] { typeof(double) }).GetGetMethod();
        protected static readonly MethodInfo m_ILogoRCollection_getItem_str = typeof(ILogoRCollection).GetProperty("Item", new Type[] { typeof(string) }).GetGetMethod();
        protected static readonly MethodInfo m_ILogoRCollection_getItem_o = typeof(ILogoRCollection).GetProperty("Item", new Type[] { typeof(object) }).GetGetMethod();
        protected static readonly MethodInfo m_ILogoRCollection_getItem_d_int = typeof(ILogoRCollection).GetProperty("Item", new Type[] { typeof(double), typeof(int) }).GetGetMethod();
        protected static readonly MethodInfo m_ILogoRCollection_getItem_str_int = typeof(ILogoRCollection).GetProperty("Item", new Type[] { typeof(string), typeof(int) }).GetGetMethod();
        protected static readonly MethodInfo m_ILogoRCollection_getItem_o_int = typeof(ILogoRCollection).GetProperty("Item", new Type[] { typeof(object), typeof(int) }).GetGetMethod();
        /// <summary>
        /// Item indexer setters of the writable collection interface, with the same seven
        /// signatures as the read-only getters above.
        /// </summary>
        protected static readonly MethodInfo m_ILogoRWCollection_setItem_int = typeof(ILogoRWCollection).GetProperty("Item", new Type[] { typeof(int) }).GetSetMethod();
        protected static readonly MethodInfo m_ILogoRWCollection_setItem_d = typeof(ILogoRWCollection).GetProperty("Item", new Type[] { typeof(double) }).GetSetMethod();
        protected static readonly MethodInfo m_ILogoRWCollection_setItem_str = typeof(ILogoRWCollection).GetProperty("Item", new Type[] { typeof(string) }).GetSetMethod();
        protected static readonly MethodInfo m_ILogoRWCollection_setItem_o = typeof(ILogoRWCollection).GetProperty("Item", new Type[] { typeof(object) }).GetSetMethod();
        protected static readonly MethodInfo m_ILogoRWCollection_setItem_d_int = typeof(ILogoRWCollection).GetProperty("Item", new Type[] { typeof(double), typeof(int) }).GetSetMethod();
        protected static readonly MethodInfo m_ILogoRWCollection_setItem_str_int = typeof(ILogoRWCollection).GetProperty("Item", new Type[] { typeof(string), typeof(int) }).GetSetMethod();
        protected static readonly MethodInfo m_ILogoRWCollection_setItem_o_int = typeof(ILogoRWCollection).GetProperty("Item", new Type[] { typeof(object), typeof(int) }).GetSetMethod();
        /// <summary>
        /// StringAccess.GetChar overloads mirror the collection indexers for strings, taking the
        /// string first and then the index in the same type combinations.
        /// </summary>
        protected static readonly MethodInfo m_String_getChar_d = typeof(StringAccess).GetMethod("GetChar", new Type[] { typeof(string), typeof(double) });
        protected static readonly MethodInfo m_String_getChar_str = typeof(StringAccess).GetMethod("GetChar", new Type[] { typeof(string), typeof(string) });
        protected static readonly MethodInfo m_String_getChar_o = typeof(StringAccess).GetMethod("GetChar", new Type[] { typeof(string), typeof(object) });
        protected static readonly MethodInfo m_String_getChar_d_int = typeof(StringAccess).GetMethod("GetChar", new Type[] { typeof(string), typeof(double), typeof(int) });
        protected static readonly MethodInfo m_String_getChar_str_int = typeof(StringAccess).GetMethod("GetChar", new Type[] { typeof(string), typeof(string), typeof(int) });
        protected static readonly MethodInfo m_String_getChar_o_int = typeof(StringAccess).GetMethod("GetChar", new Type[] { typeof(string), typeof(object), typeof(int) });
        protected static readonly MethodInfo m_String_TryToWord_o = typeof(StringAccess).GetMethod("TryToWord", new Type[] { typeof(object) });
        /// <summary>
        /// Public so that other classes can emit calls to ILogoObject.Execute. One overload takes a
        /// FunctionTask and one an ActionTask, each with an object[] of arguments.
        /// </summary>
        public static readonly MethodInfo m_Execute_FnCall_obj = typeof(ILogoObject).GetMethod("Execute", new Type[] { typeof(FunctionTask), typeof(object[]) });
        public static readonly MethodInfo m_Execute_ActCall_obj = typeof(ILogoObject).GetMethod("Execute", new Type[] { typeof(ActionTask), typeof(object[]) });

        /// <summary>
        /// Maps a ReturnType to the CLR type used for the result variable in ParseToBlock. It is
        /// filled by the static constructor. Null maps to a null Type, and UiControl, Sound and
        /// Newline have no entry at all.
        /// </summary>
        protected static readonly Dictionary<ReturnType, Type> typeDictionary = new Dictionary<ReturnType, Type>(24);
        /// <summary>
        /// Holds only a rooted directory path or an empty string, as the CodeDir setter enforces.
        /// Readers go through CodeDir, which falls back to the parent chain.
        /// </summary>
        private string codeDir;
        /// <summary>
        /// Handle to the string-based ExecuteCode overload, with its out object parameter made
        /// by-ref, so generated code can parse and run Logo text supplied at run time.
        /// </summary>
        public static readonly MethodInfo m_ExecuteCode_5arg = typeof(LogoExpression).GetMethod("ExecuteCode", new Type[] { typeof(string), typeof(Parser), typeof(Workspace), typeof(bool), typeof(object).MakeByRefType() });

        /// <summary>
        /// The built expression tree of this node. Expr returns it, and derived classes are
        /// expected to assign it while parsing.
        /// </summary>
        protected Expression expression;

        /// <summary>
        /// The static kind of value an expression produces. Var means any object whose type is
        /// known only at run time. Newline marks a line-break result that ParseScan, ParseToBlock
        /// and ParseToLambda skip. None, Empty, Void and Unknown all share the value of Null, so a
        /// switch can list only one of them.
        /// </summary>
        public enum ReturnType : byte
        {
            Null = 0,
            Var = 1,
            Bool = 2,
            Double = 3,
            String = 4,
            List = 5,
            PList = 6,
            Array = 7,
            Function = 8,
            Object = 9,
            Turtle = 10,
            Timer = 11,
            UiControl = 12,
            Label = 13,
            Button = 14,
            Slider = 15,
            ChkBox = 16,
            TxtBox = 17,
            ListView = 18,
            Image = 19,
            Sound = 20,
            Newline = 21,
            None = Null, Empty = Null, Void = Null, Unknown = Null
        }

        /// <summary>
        /// Category that the visual editor uses to colour a token. Every new expression starts as
        /// Other, and DisableUiFormatting switches it to Hidden.
        /// </summary>
        public enum UiClass : byte
        {
            FnDef,        // Wyrażenie definiujące funkcję LUB nazwa użytej funkcji
            FnUse,        // Nazwa statycznie niezdefiniowanej funkcji
            FnExit,       // Nazwa punktu wyjścia z funkcji
            Keyword,      // Keywords.IF Keywords.DEFINE
            Primitive,    // FORWARD
            Abbreviation, // FD
            String,       // To "list
            Constant,     // Liczbowe i wartościowe PI i TRUE
            Comment,      // Komentarze
            Other,        // Wszystkie pozostałe tokeny
            Hidden        // Element bez oznaczenia w edytorze wizualnym
        }

        public UiClass Class { get; protected set; }

        /// <summary> Wyłączenie kolorowania wyrażenia w edytorze wizualnym </summary>
        public void DisableUiFormatting()
        {
            Class = UiClass.Hidden;
        }

        /// <summary> Rodzaj wartości generowanej przez wyrażenie </summary>
        public ReturnType RunType { get; protected set; }

        /// <summary> Rodzaj ewentualnego bloku wyjściowego </summary>
        public ReturnType OutType { get; protected set; }

        /// <summary> Wartość generowana przez wyrażenie jest referencją </summary>
        public bool IsReference { get; protected set; }

        /// <summary> Wyrażenie może przyjąć składnię "wyrażenie"(w znaczeniu wartości) </summary>
        public bool CanPromise { get; protected set; }

        /// <summary> Wyrażenie może zwracać warunkowo blok wyjściowy </summary>
        public bool CanOutputBlock { get; protected set; }

        /// <summary> Wyrażenie liczy powtórzenia </summary>
        public bool RepCounting { get; protected set; }

        /// <summary> Flaga wykrycia obecności bloku next lub stop </summary>
        public bool BreakStackIdx { get; set; }

        /// <summary> Czy dotyczy wyrażenia otoczonego nawiasami </summary>
        public bool IsEnclosed { get; set; }

        /// <summary> Wyrażenie może dotyczyć samych wartości stałych </summary>
        public bool IsConstant { get; protected set; }

        /// <summary> Przechowuje wartość stałą </summary>
        public object ConstValue { get; protected set; }

        /// <summary> Pierwszy token wyrażenia - używany w wyjątkach </summary>
        public Token FirstToken { get; protected set; }

        /// <summary> Ostatni token wyrażenia - używany w wyjątkach </summary>
        public Token LastToken { get; protected set; }

        /// <summary> Jeżeli wyrażenie zostało otoczone nawiasami, to nie pokrywa się z FirstToken; używany w edytorze wizualnym </summary>
        public Token Begin { get; protected set; }

        /// <summary> Jeżeli wyrażenie zostało otoczone nawiasami, to nie pokrywa się z LastToken; używany w edytorze wizualnym </summary>
        public Token End { get; protected set; }

        /// <summary>
        /// Starts a node's token range. If the scanner buffer is empty, the front token of the
        /// queue is buffered first. The token returned by FlushBuffer then becomes all four range
        /// markers, so a one-token expression spans exactly itself until a caller extends LastToken
        /// or End.
        /// </summary>
        protected void ParseFirstToken()
        {
            if (mainInputScan.Buffer == null)
            {
                mainInputScan.BufferFront();
            }

            FirstToken = mainInputScan.FlushBuffer();
            LastToken = FirstToken;
            Begin = FirstToken;
            End = FirstToken;
        }

        /// <summary> Funkcja wchłaniająca wyrażenia wielowierszowe i scalająca je w jedno </summary>
        protected string[] CombineBarTokens(out Token last)
        {
            // last stays null when no BarString token is buffered, and both strings are then
            // returned empty.
            last = null;
            // Index 0 collects the text with every '|' removed, and index 1 collects the raw text
            // with the bars kept, for display and for value respectively.
            string[] catCode = { string.Empty, string.Empty };
            if (mainInputScan.Buffer == null)
            {
                mainInputScan.BufferFront();
            }
            // Each pass consumes one BarString token plus any newline tokens after it, so a
            // bar-delimited string split across several lines is merged into one value.
            while (mainInputScan.Buffer != null && mainInputScan.Buffer.Class == Token.TClass.BarString)
            {
                last = mainInputScan.Buffer; // W buforze na tym etapie powinien być tylko ciąg znaków
                // For a buffered token whose code is |ab c|, catCode[0] grows by "ab c" and
                // catCode[1] by "|ab c|". Every bar is removed, not only the outer pair.
                catCode[0] += last.Code.Replace("|", string.Empty);
                catCode[1] += last.Code;
                bool newlineOccured = false; // Co najmniej jeden znak nowego wiersza
                // Each consecutive BarNewline token is moved into the buffer, becomes last, and
                // adds one Environment.NewLine to both strings. Two newline tokens in a row
                // therefore yield two line breaks.
                while (mainInputScan.Count > 0 && mainInputScan.Front.Class == Token.TClass.BarNewline) // Poza sytuacją '|E|'('E' dowolny ciąg znaków), nie powinno istnieć '|' po znaku nowego wiersza
                {
                    last = mainInputScan.BufferFront();
                    catCode[0] += Environment.NewLine;
                    catCode[1] += Environment.NewLine;
                    newlineOccured = true;
                }
                // The string continues only when at least one newline was consumed and the next
                // queued token is another BarString. That token is buffered and the loop takes it.
                // Otherwise the buffer is flushed and the loop condition is checked again against
                // what remains buffered.
                if (newlineOccured && mainInputScan.Count > 0 && mainInputScan.Front.Class == Token.TClass.BarString) // Obsługa '|E|'
                {
                    mainInputScan.BufferFront();
                }
                else
                {
                    mainInputScan.FlushBuffer();
                }
            }
            return catCode;
        }

        /// <summary>
        /// Sets only FirstToken and LastToken. Begin and End, which the visual editor uses, are
        /// left as they were.
        /// </summary>
        public void SetRange(Token first, Token last)
        {
            FirstToken = first;
            LastToken = last;
        }

        /// <summary>
        /// Fills typeDictionary once per AppDomain, before any static member is used. Adding a
        /// ReturnType that ParseToBlock must type as a block result requires an entry here, or that
        /// path throws NotImplementedException.
        /// </summary>
        static LogoExpression()
        {
            typeDictionary.Add(ReturnType.Null, null);
            typeDictionary.Add(ReturnType.Var, typeof(object));
            typeDictionary.Add(ReturnType.Double, typeof(double));
            typeDictionary.Add(ReturnType.String, typeof(string));
            typeDictionary.Add(ReturnType.Bool, typeof(bool));
            typeDictionary.Add(ReturnType.List, typeof(LogoList));
            typeDictionary.Add(ReturnType.Array, typeof(LogoArray));
            typeDictionary.Add(ReturnType.PList, typeof(LogoDictionary));
            typeDictionary.Add(ReturnType.Function, typeof(Function));
            typeDictionary.Add(ReturnType.Object, typeof(LogoObject));
            typeDictionary.Add(ReturnType.Turtle, typeof(TurtleControl));
            typeDictionary.Add(ReturnType.Timer, typeof(TimerControl));
            typeDictionary.Add(ReturnType.Label, typeof(ILogoUiLabel));
            typeDictionary.Add(ReturnType.Button, typeof(ILogoUiButton));
            typeDictionary.Add(ReturnType.ChkBox, typeof(ILogoUiChkBox));
            typeDictionary.Add(ReturnType.TxtBox, typeof(ILogoUiTxtBox));
            typeDictionary.Add(ReturnType.Slider, typeof(ILogoUiSlider));
            typeDictionary.Add(ReturnType.ListView, typeof(ILogoUiListView));
            typeDictionary.Add(ReturnType.Image, typeof(LogoImage));
        }

        /// <summary>
        /// Resolves the directory for relative file operations by walking up the Parent chain. It
        /// stops at the first ancestor with a non-blank directory, or at the first parent that is
        /// not a LogoExpression. For example, a node with no directory whose parent has C:\code
        /// returns C:\code. If no ancestor has one, the result is an empty string, never null.
        /// </summary>
        public string CodeDir
        {
            get
            {
                string result = codeDir;
                LogoExpression alePa = this;
                while (string.IsNullOrWhiteSpace(result))
                {
                    // The as cast ends the walk at a parent of another Parser type, or at the
                    // root, without throwing.
                    alePa = alePa.Parent as LogoExpression;
                    if (alePa == null)
                    {
                        break;
                    }
                    result = alePa.codeDir;
                }
                if (result != null) return result;
                return string.Empty;
            }
            set
            {
                // Only non-blank rooted paths are stored. A relative value such as scripts is
                // stored as an empty string, so the getter then falls through to the nearest
                // ancestor's directory instead.
                if (!string.IsNullOrWhiteSpace(value) && System.IO.Path.IsPathRooted(value))
                {
                    codeDir = value;
                }
                else
                {
                    codeDir = string.Empty;
                }
            }
        }

        /// <summary>
        /// Child expressions in the order ParseScan puts them: use statements, then function
        /// definitions, then all others in source order. Subexpr exposes this same list to callers.
        /// </summary>
        protected readonly List<LogoExpression> subexprList = new List<LogoExpression>();

        /// <summary>
        /// Every node starts as a correct, non-constant, non-enclosed expression with no token
        /// range and no output type. Its RunType comes from the argument, which defaults to Null,
        /// so a plain node yields no value until parsing sets one.
        /// </summary>
        protected LogoExpression(TokenQueue scan, Parser parent, ReturnType rtype = ReturnType.Null) : base(scan, parent)
        {
            Class = UiClass.Other;
            // The generic statement label is used by ToString until a derived class assigns its
            // own name.
            Name = ParserMessages.LogoStatement;
            FirstToken = null;
            LastToken = null;
            Begin = null;
            End = null;
            RepCounting = false;
            BreakStackIdx = false;
            IsEnclosed = false;
            IsConstant = false;
            ConstValue = null;
            IsCorrect = true;
            IsReference = false;
            CanPromise = false;
            OutType = ReturnType.Null;
            RunType = rtype;
        }

        /// <summary> Informacja o błędzie </summary>
        public bool IsCorrect { get; protected set; }

        /// <summary> Źródło błędu </summary>
        public bool IsErrorSource
        {
            // True only when this node is marked incorrect and none of its direct children is. The
            // error then started here rather than being passed up from a child. A failed node with
            // a failed child returns false, and the child is the source. Only one level of
            // children is checked.
            get
            {
                bool result = !IsCorrect;
                if (result)
                {
                    foreach (var le in Subexpr)
                    {
                        if (!le.IsCorrect)
                        {
                            result = false;
                            break;
                        }
                    }
                }
                return result;
            }
        }

        /// <summary> Retrieves the last error encountered </summary>
        public string Error
        {
            get
            {
                // Lookup order is FirstToken's error, then LastToken's, then the first incorrect
                // child's Error, which recurses. A failed node with no flagged token or child
                // reports the generic unresolved message.
                if (IsCorrect) return string.Empty;
                if (FirstToken != null && !FirstToken.IsCorrect) { return FirstToken.Error; }
                if (LastToken != null && !LastToken.IsCorrect) { return LastToken.Error; }
                foreach (var le in subexprList) { if (!le.IsCorrect) { return le.Error; } }
                return CommonMessages.UnresolvedError;
            }
            set
            {
                // A non-empty message marks the node incorrect and writes the text onto FirstToken
                // when there is one. With no FirstToken the text itself is not kept, so the getter
                // later falls back through LastToken and the children. A null or empty value only
                // sets IsCorrect back to true.
                if (value != null && value != string.Empty)
                {
                    if (FirstToken != null) FirstToken.Error = value;
                    IsCorrect = false;
                }
                else
                {
                    IsCorrect = true;
                }
            }
        }

        public string ErrorMessageFull()
        {
            if (IsCorrect) return string.Empty;
            string result = string.Empty;
            string linecol = string.Empty;
            if (FirstToken != null) { linecol = "line:" + FirstToken.Line + " col:" + FirstToken.Col + " "; }
            if (FirstToken != null && !FirstToken.IsCorrect) { result = FirstToken.Error; }
            else if (LastToken != null && !LastToken.IsCorrect) { result = LastToken.Error; }
            else
            {
                foreach (var le in subexprList) { if (!le.IsCorrect) { result = le.Error; break; } }
                if (result == string.Empty) result = CommonMessages.UnresolvedError;
            }
            return linecol + ToString() + Environment.NewLine + result;
        }

        /// <summary>
        /// Goes depth-first into the first incorrect child at each level and returns the deepest
        /// message found. A node whose children are all correct reports its own Error. ParseScan
        /// uses it so the reported text points at the innermost failure.
        /// </summary>
        public string NestedErrorMessage()
        {
            if (IsCorrect) return string.Empty;
            foreach (var le in subexprList)
            {
                if (!le.IsCorrect) { return le.NestedErrorMessage(); }
            }
            return Error;
        }

        /// <summary>
        /// Returns the live list, not a copy, so anything added or removed through it changes this
        /// node's children and what ParseToBlock emits.
        /// </summary>
        public List<LogoExpression> Subexpr
        {
            get
            {
                return subexprList;
            }
        }

        /// <summary>
        /// Rebuilds source-like text by joining Name and the ToString of each child with single
        /// spaces, recursively. For example, Name sum with children 1 and 2 and IsEnclosed set
        /// gives "(sum 1 2)". Because children are in subexprList order, hoisted definitions appear
        /// first.
        /// </summary>
        public override string ToString()
        {
            string result = Name;
            foreach (LogoExpression le in subexprList)
            {
                result = result + ' ' + le.ToString();
            }
            if (IsEnclosed)
            {
                return '(' + result + ')';
            }
            else
            {
                return result;
            }
        }

        /// <summary>
        /// Main parse loop. It reads expressions until the queue is empty or the parser's state
        /// stack shows Error, then sorts them into subexprList and hands this node to
        /// CompilationManager. It returns an empty or blank string on success and an error message
        /// otherwise. allowRunType decides whether the last expression may leave a value, which is
        /// true when the caller wants that value as the block's result.
        /// </summary>
        public string ParseScan(TokenQueue scan, ParameterExpression wExpr, bool allowRunType, CancellationToken ct = default(CancellationToken))
        {
            string parseResult = string.Empty;

            LogoExpression priorExpr = null;
            List<UseStatement> useList = new List<UseStatement>();
            List<Function> funList = new List<Function>();
            List<LogoExpression> metaList = new List<LogoExpression>();
            // An Error pushed on stateStack by a nested parse stops the loop, as do the Error
            // pushes below.
            while (scan.Count > 0 && stateStack.Peek() != State.Error)
            {
                // Each call parses one complete expression, including its arguments, with this
                // node as parent and the shared workspace parameter wExpr. Returned nodes are
                // therefore built against the same ParameterExpression that the final lambda
                // binds.
                LogoExpression lExpr = ParseExpression(scan, this, wExpr, false, ct, FnCallMode.Call);
                if (lExpr != null)
                {
                    if (lExpr.IsCorrect)
                    {
                        // Line-break results are dropped entirely. They never become priorExpr, so
                        // a value followed only by a newline is still checked against the next
                        // real statement.
                        if (lExpr.RunType == ReturnType.Newline) continue;
                        // Use statements and function definitions go into their own lists, so they
                        // end up before ordinary code whatever their position in the source. They
                        // also never count as a preceding value.
                        UseStatement uExpr = lExpr as UseStatement;
                        if (uExpr != null)
                        {
                            useList.Add(uExpr);
                        }
                        else
                        {
                            Function fExpr = lExpr as Function;
                            if (fExpr != null)
                            {
                                funList.Add(fExpr);
                            }
                            else
                            {
                                metaList.Add(lExpr);
                                // A new statement after a value-producing one means that value was
                                // never consumed, which is a parse error. This covers any typed
                                // value and any variable read, unless the earlier node can act as
                                // a promise. Other Var results pass here because they may be null
                                // at run time, and ParseToBlock and ParseToLambda check those with
                                // ThrowIfNotNull. For example, in 10 fd 20 the constant 10 is
                                // flagged when fd arrives.
                                if (priorExpr != null && priorExpr.RunType != ReturnType.Null && (priorExpr.RunType != ReturnType.Var || priorExpr is GetVarStatement) && !priorExpr.CanPromise)
                                {
                                    stateStack.Push(State.Error);
                                    priorExpr.Error = ParserMessages.UnexpectedValue;
                                    parseResult = priorExpr.ErrorMessageFull();
                                    break;
                                }
                                priorExpr = lExpr;
                            }
                        }
                    }
                    else
                    {
                        // A failed child also fails this node. It is still kept in metaList so
                        // that ToString and the error lookups can reach it, and its deepest
                        // message becomes the result.
                        IsCorrect = false;
                        metaList.Add(lExpr);
                        parseResult = lExpr.NestedErrorMessage();
                        break;
                    }
                }
                else
                {
                    // A null result means parsing could not go on. The message tells cancellation
                    // apart from any other stop by checking the token, and pushing Error makes
                    // later checks see the failure.
                    stateStack.Push(State.Error);
                    if (ct.IsCancellationRequested)
                    {
                        parseResult = ParserMessages.ActionCancelled;
                    }
                    else
                    {
                        parseResult = ParserMessages.ParserStopped;
                    }
                    break;
                }
            }

            // Umieszczenie funkcji i definicji funkcji na początku listy wyrażeń składowych
            subexprList.AddRange(useList);
            // Appending in this order hoists definitions ahead of the code that uses them. The
            // children are added even when parsing failed, so error reporting still sees them.
            subexprList.AddRange(funList);
            subexprList.AddRange(metaList);

            // The same unconsumed-value rule applied to the last expression. It only applies when
            // allowRunType is false, because otherwise a trailing value is the block's result.
            if (string.IsNullOrWhiteSpace(parseResult) && !allowRunType && priorExpr != null && priorExpr.RunType != ReturnType.Null && (priorExpr.RunType != ReturnType.Var || priorExpr is GetVarStatement) && !priorExpr.CanPromise)
            {
                stateStack.Push(State.Error);
                priorExpr.Error = ParserMessages.UnexpectedValue;
                parseResult = priorExpr.ErrorMessageFull();
            }

            // Obsługa wyrażeń zawierających funkcje użytkownika
            if (string.IsNullOrWhiteSpace(parseResult))
            {
                // User functions met while parsing are resolved here. Any message returned by
                // Compile becomes the result, so a compile failure is reported just like a parse
                // failure.
                parseResult = CompilationManager.Compile(this, ct);
            }
            else
            {
                // On failure the node is handed to Drop instead of being compiled.
                CompilationManager.Drop(this);
            }

            return parseResult;
        }

        /// <summary>
        /// Builds the children into one block. Each output, stop and destroy jumps to a common
        /// procExit label. When the last child yields a value, the block returns it in a variable
        /// named result, typed from typeDictionary, or as object when forcedObjOut is set.
        /// Otherwise the block is void. RunType, OutType, CanOutputBlock and RepCounting are all
        /// recomputed from the children.
        /// </summary>
        protected BlockExpression ParseToBlock(ParameterExpression wExpr, bool forcedObjOut = false)
        {
            OutType = ReturnType.Null;
            RunType = ReturnType.Null;
            if (subexprList.Count > 0)
            {
                bool canOut = true;
                bool promise = false;
                bool procPromise = false;
                CanOutputBlock = false;
                RepCounting = false;
                // Scratch variable that takes Var values nobody consumed, so they can be checked
                // for null. It is declared in the block only when the promise flag records that it
                // was used.
                ParameterExpression wTest = Expression.Variable(typeof(object));
                LabelTarget exit = Expression.Label("procExit");
                List<Expression> lExpr = new List<Expression>();
                // Index in lExpr of the latest child's own expression. Jump statements appended
                // after it mean it is not always the last index.
                int pLastIdx = -1;
                LogoExpression priorLE = null;
                foreach (var ile in subexprList)
                {
                    if (ile.RunType != ReturnType.Newline)
                    {
                        // Wymuszenie wygenerowania błędu "nie oczekiwano wartości"
                        if (priorLE != null && priorLE.RunType == ReturnType.Var && !priorLE.CanPromise)
                        {
                            lExpr[pLastIdx] = Expression.Assign(wTest, priorLE.Expr);
                            lExpr.Insert(pLastIdx + 1, ThrowIfNotNull(wTest, wExpr, priorLE));
                            promise = true;
                        }

                        // After any inserted check, pLastIdx lands on this child's expression,
                        // because both the insert and the Add happen before Count is read.
                        lExpr.Add(ile.Expr);
                        pLastIdx = lExpr.Count - 1;
                        priorLE = ile;
                        procPromise = false;
                        if (ile.CanOutputBlock)
                        {
                            // Output, stop and destroy always leave the block, so an unconditional
                            // jump follows them and procPromise records that the jump is the last
                            // element so far.
                            if (ile is OutputStatement || ile is StopStatement || ile is DestroyStatement)
                            {
                                lExpr.Add(Expression.Goto(exit));
                                procPromise = true;
                            }
                            else if (!(ile is Function))
                            {
                                // Any other output-capable child except a function definition may
                                // raise an output somewhere deeper. After it runs,
                                // Workspace.PendingOutput is tested, and the block jumps to its
                                // exit when an output is waiting.
                                lExpr.Add(Expression.IfThen(Expression.Property(wExpr, typeof(Workspace)
                                    .GetProperty("PendingOutput").GetGetMethod()), Expression.Goto(exit)));
                            }
                            // The first output-capable child fixes OutType. A later one with a
                            // different OutType clears canOut, which widens OutType to Var
                            // afterwards. For example, one branch outputting a Double and another
                            // a String gives Var.
                            if (!CanOutputBlock)
                            {
                                OutType = ile.OutType;
                                CanOutputBlock = true;
                            }
                            else if (ile.OutType != OutType)
                            {
                                canOut = false;
                            }
                        }
                        if (!(ile is Function))
                        {
                            // Repetition counting from any non-function child marks the whole
                            // block. Function definitions are left out because their bodies do not
                            // run here.
                            RepCounting |= ile.RepCounting;
                        }
                    }
                }
                if (CanOutputBlock)
                {
                    // When the last child was an output, stop or destroy, its trailing jump is
                    // replaced by the label itself, since a jump to the very next statement does
                    // nothing. Otherwise the label is appended at the end.
                    if (procPromise) { lExpr[lExpr.Count - 1] = Expression.Label(exit); }
                    else { lExpr.Add(Expression.Label(exit)); }
                    // The last child's OutType is also compared. Any mismatch with the first
                    // output's type, including a final child that leaves OutType at Null, makes
                    // OutType Var.
                    if (priorLE.OutType != OutType)
                    {
                        canOut = false; // Wiele możliwych typów wartości generowanych przez instrukcje 'output'
                    }
                    if (!canOut) OutType = ReturnType.Var;
                }
                // The last child's slot holds an assignment to result, and result itself is
                // appended after the exit label. A jump to procExit therefore skips the
                // assignment, and the block yields the variable's default value.
                if (priorLE != null && priorLE.RunType != ReturnType.Null)
                {
                    if (forcedObjOut)
                    {
                        // Forced object mode boxes the last value, so callers such as ExecuteCode
                        // and ParseToFunc always get an object-typed or void block.
                        RunType = ReturnType.Var; // the block outputs its last value as an object
                        ParameterExpression result = Expression.Variable(typeof(object), "result");
                        lExpr[pLastIdx] = Expression.Assign(result, Expression.Convert(priorLE.Expr, typeof(object)));
                        lExpr.Add(result);
                        if (promise)
                        {
                            // wTest is declared only when some unconsumed Var value used it. This
                            // keeps the variable list to what the body actually references.
                            return Expression.Block(typeof(object), new[] { wTest, result }, lExpr);
                        }
                        return Expression.Block(typeof(object), new[] { result }, lExpr);
                    }
                    else
                    {
                        // Without forcing, the block takes the last child's RunType. For example,
                        // a last child of type Double yields a double-typed block with a double
                        // result variable.
                        RunType = priorLE.RunType;
                        Type resultT;
                        if (typeDictionary.TryGetValue(RunType, out resultT))
                        {
                            if (resultT != null)
                            {
                                ParameterExpression result = Expression.Variable(resultT, "result");
                                lExpr[pLastIdx] = Expression.Assign(result, priorLE.Expr);
                                lExpr.Add(result);
                                if (promise)
                                {
                                    return Expression.Block(resultT, new[] { wTest, result }, lExpr);
                                }
                                return Expression.Block(resultT, new[] { result }, lExpr);
                            }
                            else
                            {
                                ParameterExpression result = Expression.Variable(typeof(object), "result");
                                lExpr[pLastIdx] = Expression.Assign(result, Expression.Convert(priorLE.Expr, typeof(object)));
                                lExpr.Add(result);
                                if (promise)
                                {
                                    return Expression.Block(typeof(object), new[] { wTest, result }, lExpr);
                                }
                                return Expression.Block(typeof(object), new[] { result }, lExpr);
                            }
                        }
                        // A RunType with no entry in typeDictionary, such as UiControl or Sound,
                        // cannot type the result variable and stops compilation here.
                        throw new NotImplementedException("Return type not implemented in proc call.");
                    }
                }

                // No value-producing last child, so the block is void. Outputs are then only
                // visible through the workspace's pending output.
                if (promise)
                {
                    return Expression.Block(typeof(void), new[] { wTest }, lExpr);
                }
                return Expression.Block(typeof(void), lExpr);
            }
            else
            {
                // No children at all yields a block containing only an empty expression, typed
                // void.
                return Expression.Block(new Expression[] { Expression.Empty() });
            }
        }

        /// <summary>
        /// Builds the children into a lambda that takes the workspace and always returns true.
        /// Unlike ParseToBlock, every Var child that cannot act as a promise is checked
        /// immediately, including the last, because no child's value is returned. It tracks outputs
        /// with its own wasOutput flag and sets CanOutputBlock only when a destroy statement
        /// appears.
        /// </summary>
        protected Expression<Func<Workspace, bool>> ParseToLambda(ParameterExpression wExpr)
        {
            bool wasOutput = false;
            bool canOut = true;
            bool promise = false;
            bool procPromise = false;
            RunType = ReturnType.Null;
            OutType = ReturnType.Null;
            BlockExpression proc;
            ParameterExpression wTest = Expression.Variable(typeof(object));
            LabelTarget exit = Expression.Label("procExit");
            List<Expression> lExpr = new List<Expression>();
            if (subexprList.Count > 0)
            {
                LogoExpression priorLE = null;
                foreach (var le in subexprList)
                {
                    if (le.RunType != ReturnType.Newline)
                    {
                        // Each Var child that is not a promise is stored in wTest and must be null
                        // at run time, or ThrowIfNotNull raises UnexpectedValue1 naming that
                        // child.
                        if (le.RunType == ReturnType.Var && !le.CanPromise)
                        {
                            lExpr.Add(Expression.Assign(wTest, le.Expr));
                            lExpr.Add(ThrowIfNotNull(wTest, wExpr, le));
                            promise = true;
                        }
                        else
                        {
                            lExpr.Add(le.Expr);
                        }
                        priorLE = le;
                        procPromise = false;
                        if (le.CanOutputBlock)
                        {
                            // Output, stop and destroy jump straight to procExit, and other
                            // non-function children jump when the workspace reports a pending
                            // output, as in ParseToBlock.
                            if (le is OutputStatement || le is StopStatement || le is DestroyStatement)
                            {
                                lExpr.Add(Expression.Goto(exit));
                                // Only a destroy statement marks this node as able to output a
                                // block. Output and stop affect only the jump and OutType.
                                if (le is DestroyStatement) { CanOutputBlock = true; }
                                procPromise = true;
                            }
                            else if (!(le is Function))
                            {
                                lExpr.Add(Expression.IfThen(Expression.Property(wExpr, typeof(Workspace)
                                    .GetProperty("PendingOutput").GetGetMethod()), Expression.Goto(exit)));
                            }
                            // The first output-capable child sets OutType, and a later mismatch
                            // clears canOut so OutType widens to Var.
                            if (!wasOutput)
                            {
                                OutType = le.OutType;
                                wasOutput = true;
                            }
                            else if (le.OutType != OutType)
                            {
                                canOut = false; // Wiele możliwych typów wartości generowanych przez instrukcje 'output'
                            }
                        }
                        if (!(le is Function))
                        {
                            RepCounting |= le.RepCounting;
                        }
                    }
                }
                if (wasOutput)
                {
                    // A final output, stop or destroy has its trailing jump replaced by the exit
                    // label. Otherwise the label is appended after the last child.
                    if (procPromise) { lExpr[lExpr.Count - 1] = Expression.Label(exit); }
                    else { lExpr.Add(Expression.Label(exit)); }
                    // The last child's OutType is compared too, and any mismatch, including a Null
                    // one, widens OutType to Var.
                    if (priorLE.OutType != OutType)
                    {
                        canOut = false; // Wiele możliwych typów wartości generowanych przez instrukcje 'output'
                    }
                    if (!canOut) OutType = ReturnType.Var;
                }
                else { OutType = ReturnType.Null; }
                // The constant true comes after the exit label, so both normal completion and any
                // jump to procExit return true. This also makes the block bool-typed.
                lExpr.Add(Expression.Constant(true));
            }
            else
            {
                // With no children the lambda still has a body: an empty expression followed by
                // true.
                lExpr.Add(Expression.Empty());
                lExpr.Add(Expression.Constant(true));
            }

            // wTest is declared only when some child was routed through it.
            if (promise)
            {
                proc = Expression.Block(typeof(bool), new[] { wTest }, lExpr);
            }
            else
            {
                proc = Expression.Block(typeof(bool), lExpr);
            }
            // The lambda must take the same wExpr instance the children were built with. A
            // different ParameterExpression with the same name would leave their workspace
            // references unbound when compiled.
            var parms = new ParameterExpression[] { wExpr };
            return Expression.Lambda<Func<Workspace, bool>>(proc, parms);
        }

        /// <summary> Compiles a linear list of code tokens into an output block with optional type output statement labeled as 'procExit'. </summary>
        public static BlockExpression ParseToBlock(TokenQueue code, Parser parent, ParameterExpression wExpr, bool allowRunType = true, bool breakStackIdx = false)
        {
            // Parses a token queue into a fresh node under the given parent and returns its block
            // with the value boxed to object. The result must be exactly an empty string, so any
            // message, including a blank one, becomes a LogoCompilerException carrying the queue's
            // source code.
            LogoExpression lExpr = new LogoExpression(code, parent);
            lExpr.BreakStackIdx = breakStackIdx;
            string result = lExpr.ParseScan(code, wExpr, allowRunType);
            if (result == string.Empty)
            {
                // forcedObjOut is always true here, so callers get either a void block or an
                // object-typed one.
                return lExpr.ParseToBlock(wExpr, true);
            }
            else
            {
                throw new LogoCompilerException(result, code.Code);
            }
        }

        /// <summary> Parses individual elements of 'code' and compiles a tree strucutre of objects inheriting LogoExpression. The object 'lExpr' returns a void expression that does not refer to an id. </summary>
        public static Expression<Func<Workspace, object>> ParseToFunc(TokenQueue code, Parser parent, out LogoExpression lExpr)
        {
            // Wraps a token queue in a Func that takes the workspace and returns object. The
            // parsed node is handed out through lExpr for callers that need its properties or
            // error text. RunType starts as Var because the function's value is an object of
            // unknown type.
            lExpr = new LogoExpression(code, parent);
            lExpr.RunType = ReturnType.Var;
            // The range is read from the queue's front and back before ParseScan drains it, so the
            // markers cover the whole source of the function.
            lExpr.FirstToken = code.Front;
            lExpr.Begin = code.Front;
            lExpr.LastToken = code.Back;
            lExpr.End = code.Back;
            ParameterExpression wExpr = Expression.Parameter(typeof(Workspace), "workspace");
            string result = lExpr.ParseScan(code, wExpr, true);
            // Success needs both a correct node and a blank result. Unlike the token-queue
            // ParseToBlock, a whitespace-only message counts as success here.
            if (lExpr.IsCorrect && string.IsNullOrWhiteSpace(result))
            {
                var parms = new ParameterExpression[] { wExpr };
                var proc = lExpr.ParseToBlock(wExpr, true);
                // A void block gets a null constant appended so the lambda keeps its
                // Func<Workspace, object> signature. A code fragment with no value then returns
                // null.
                if (proc.Type == typeof(void)) { proc = Expression.Block(typeof(object), proc, Expression.Constant(null)); }
                return Expression.Lambda<Func<Workspace, object>>(proc, parms);
            }
            else
            {
                throw new LogoCompilerException(result, code.Code);
            }
        }

        /// <summary> Scans 'code', parses individual elements and compiles a tree structure of objects inheriting LogoExpression </summary>
        public static BlockExpression ParseToBlock(string code, Parser parent, ParameterExpression wExpr, bool allowRunType = true)
        {
            // Runs the full front end on source text: Scanner, then Filter, then ParseToBlock on
            // the filtered tokens. When the scanner or filter fails, the first token marked
            // incorrect is reported with its full text and error. If none is marked, a generic
            // scanner failure is reported. Either way a LogoCompilerException is thrown.
            Scanner scanner = new Scanner();
            if (scanner.Run(code))
            {
                Filter filter = new Filter();
                if (filter.Run(scanner))
                {
                    return ParseToBlock(filter, parent, wExpr, allowRunType);
                }
                else
                {
                    foreach (Token t in filter)
                    {
                        if (!t.IsCorrect) { throw new LogoCompilerException(t.ToStringFull(), t.Error, code); }
                    }
                    throw new LogoCompilerException(ScannerMessages.ScannerCrush, code);
                }
            }
            else
            {
                foreach (Token t in scanner)
                {
                    if (!t.IsCorrect) { throw new LogoCompilerException(t.ToStringFull(), t.Error, code); }
                }
                throw new LogoCompilerException(ScannerMessages.ScannerCrush, code);
            }
        }

        /// <summary> Parses individual elements of 'code' and compiles a tree structure of objects inheriting LogoExpression. Returns 'false' if unsuccesful. </summary>
        public static bool ExecuteCode(Filter code, Turtle turtle, bool allowRunType, out object result)
        {
            BlockExpression proc = null;
            ParameterExpression wExpr = Expression.Parameter(typeof(Workspace), "workspace");
            var parms = new[] { wExpr };
            try
            {
                // Any parse or compile exception is wrapped in a LogoRunException with the
                // compile-error message. The inner exception's message goes to W.Error.
                proc = ParseToBlock(code, turtle, wExpr, allowRunType);
            }
            catch (Exception e)
            {
                turtle.W.Exception = new LogoRunException(ParserMessages.CompileError, e);
                turtle.W.Error = e.Message;
                result = null;
                return false;
            }
            Action<Workspace> actionG;
            Func<Workspace, object> funcG;
            try
            {
                turtle.W.SetOutput(null);
                // A void block is compiled as an Action and yields null. Otherwise the block is
                // object-typed, because ParseToBlock forces object output, so it matches a
                // Func<Workspace, object> lambda.
                if (proc.Type == typeof(void))
                {
                    actionG = Expression.Lambda<Action<Workspace>>(proc, parms).Compile();
                    actionG(turtle.W);
                    result = null;
                }
                else
                {
                    funcG = Expression.Lambda<Func<Workspace, object>>(proc, parms).Compile();
                    result = funcG(turtle.W);
                }
                return true;
            }
            catch (LogoRunException e)
            {
                turtle.W.Exception = e;
                turtle.W.Error = e.Message;
                result = null;
                return false;
            }
            catch (Exception e)
            {
                turtle.W.Exception = new LogoRunException(ParserMessages.RuntimeError, e);
                turtle.W.Error = e.Message;
                result = null;
                return false;
            }
        }

        /// <summary> Parses LOGO code string into an object. You need to build nested Workspaces for every turtle. </summary>
        public static bool ExecuteCode(string code, Parser parent, Workspace w, bool allowRunType, out object result)
        {
            BlockExpression proc = null;
            ParameterExpression wExpr = Expression.Parameter(typeof(Workspace), "workspace");
            var parms = new[] { wExpr };
            try
            {
                proc = ParseToBlock(code, parent, wExpr, allowRunType);
            }
            catch (Exception e)
            {
                w.Exception = new LogoRunException(ParserMessages.CompileError, e);
                w.Error = e.Message;
                result = null;
                return false;
            }
            Action<Workspace> actionG;
            Func<Workspace, object> funcG;
            try
            {
                w.SetOutput(null);
                if (proc.Type == typeof(void))
                {
                    actionG = Expression.Lambda<Action<Workspace>>(proc, parms).Compile();
                    actionG(w);
                    result = null;
                }
                else
                {
                    funcG = Expression.Lambda<Func<Workspace, object>>(proc, parms).Compile();
                    result = funcG(w);
                }
                return true;
            }
            catch (LogoRunException e)
            {
                w.Exception = e;
                w.Error = e.Message;
                result = null;
                return false;
            }
            catch (Exception e)
            {
                w.Exception = new LogoRunException(ParserMessages.RuntimeError, e);
                w.Error = e.Message;
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Parse-time argument checks share one pattern. No value gives ExpectedValue, a line break
        /// gives UnexpectedEnd, and a kind outside the accepted set gives a type-specific message.
        /// Setting Error marks the argument incorrect and returns false. Var always passes, because
        /// its type is only known at run time. Here String passes too, because ParseNumValue parses
        /// text at run time.
        /// </summary>
        public static bool IsNumValue(LogoExpression numArg)
        {
            if (numArg.RunType == ReturnType.Null) { numArg.Error = ParserMessages.ExpectedValue; return false; }
            if (numArg.RunType == ReturnType.Newline) { numArg.Error = ParserMessages.UnexpectedEnd; return false; }
            if (numArg.RunType != ReturnType.Double && numArg.RunType != ReturnType.String && numArg.RunType != ReturnType.Var)
            { numArg.Error = ParserMessages.ExpectedNumEquivalent; return false; }
            return true;
        }

        /// <summary>
        /// Bool, String and Var pass, because ParseBoolValue turns a string into a bool at run
        /// time.
        /// </summary>
        public static bool IsBoolValue(LogoExpression boolArg)
        {
            if (boolArg.RunType == ReturnType.Null) { boolArg.Error = ParserMessages.ExpectedValue; return false; }
            if (boolArg.RunType == ReturnType.Newline) { boolArg.Error = ParserMessages.UnexpectedEnd; return false; }
            if (boolArg.RunType != ReturnType.Bool && boolArg.RunType != ReturnType.String && boolArg.RunType != ReturnType.Var)
            { boolArg.Error = ParserMessages.ExpectedBoolEquivalent; return false; }
            return true;
        }

        /// <summary>
        /// Only List or Var pass. A string or array given where a list is required fails with
        /// ExpectedList.
        /// </summary>
        public static bool IsListValue(LogoExpression listArg)
        {
            if (listArg.RunType == ReturnType.Null) { listArg.Error = ParserMessages.ExpectedValue; return false; }
            if (listArg.RunType == ReturnType.Newline) { listArg.Error = ParserMessages.UnexpectedEnd; return false; }
            if (listArg.RunType != ReturnType.List && listArg.RunType != ReturnType.Var)
            { listArg.Error = ParserMessages.ExpectedList; return false; }
            return true;
        }

        /// <summary>
        /// Only PList or Var pass.
        /// </summary>
        public static bool IsPListValue(LogoExpression plistArg)
        {
            if (plistArg.RunType == ReturnType.Null) { plistArg.Error = ParserMessages.ExpectedValue; return false; }
            if (plistArg.RunType == ReturnType.Newline) { plistArg.Error = ParserMessages.UnexpectedEnd; return false; }
            if (plistArg.RunType != ReturnType.PList && plistArg.RunType != ReturnType.Var)
            { plistArg.Error = ParserMessages.ExpectedPList; return false; }
            return true;
        }

        /// <summary>
        /// Only Array or Var pass.
        /// </summary>
        public static bool IsArrayValue(LogoExpression arrayArg)
        {
            if (arrayArg.RunType == ReturnType.Null) { arrayArg.Error = ParserMessages.ExpectedValue; return false; }
            if (arrayArg.RunType == ReturnType.Newline) { arrayArg.Error = ParserMessages.UnexpectedEnd; return false; }
            if (arrayArg.RunType != ReturnType.Array && arrayArg.RunType != ReturnType.Var)
            { arrayArg.Error = ParserMessages.ExpectedArray; return false; }
            return true;
        }

        /// <summary>
        /// Any readable collection passes: List, Array, PList or Var.
        /// </summary>
        public static bool IsCollectionValue(LogoExpression collectionArg)
        {
            if (collectionArg.RunType == ReturnType.Null) { collectionArg.Error = ParserMessages.ExpectedValue; return false; }
            if (collectionArg.RunType == ReturnType.Newline) { collectionArg.Error = ParserMessages.UnexpectedEnd; return false; }
            if (collectionArg.RunType != ReturnType.List && collectionArg.RunType != ReturnType.Array && collectionArg.RunType != ReturnType.PList && collectionArg.RunType != ReturnType.Var)
            { collectionArg.Error = ParserMessages.ExpectedCollection; return false; }
            return true;
        }

        /// <summary>
        /// Lists are not accepted as writable, so only Array, PList or Var pass, matching the cases
        /// of ParseRWCollectionValue.
        /// </summary>
        public static bool IsRWCollectionValue(LogoExpression collectionArg)
        {
            if (collectionArg.RunType == ReturnType.Null) { collectionArg.Error = ParserMessages.ExpectedValue; return false; }
            if (collectionArg.RunType == ReturnType.Newline) { collectionArg.Error = ParserMessages.UnexpectedEnd; return false; }
            if (collectionArg.RunType != ReturnType.Array && collectionArg.RunType != ReturnType.PList && collectionArg.RunType != ReturnType.Var)
            { collectionArg.Error = ParserMessages.ExpectedCollection; return false; }
            return true;
        }

        /// <summary>
        /// Double passes besides String and Var, because ParseStringValue formats numbers with
        /// Configuration.NumFormat.
        /// </summary>
        public static bool IsStringValue(LogoExpression stringArg)
        {
            if (stringArg.RunType == ReturnType.Null) { stringArg.Error = ParserMessages.ExpectedValue; return false; }
            if (stringArg.RunType == ReturnType.Newline) { stringArg.Error = ParserMessages.UnexpectedEnd; return false; }
            if (stringArg.RunType != ReturnType.String && stringArg.RunType != ReturnType.Double && stringArg.RunType != ReturnType.Var)
            { stringArg.Error = ParserMessages.ExpectedString; return false; }
            return true;
        }

        /// <summary>
        /// Text, numbers, lists and Var pass. Arrays and plists do not.
        /// </summary>
        public static bool IsStringOrListValue(LogoExpression inpArg)
        {
            if (inpArg.RunType == ReturnType.Null) { inpArg.Error = ParserMessages.ExpectedValue; return false; }
            if (inpArg.RunType == ReturnType.Newline) { inpArg.Error = ParserMessages.UnexpectedEnd; return false; }
            if (inpArg.RunType != ReturnType.String && inpArg.RunType != ReturnType.Double && inpArg.RunType != ReturnType.List && inpArg.RunType != ReturnType.Var)
            { inpArg.Error = ParserMessages.ExpectedStringOrList; return false; }
            return true;
        }

        /// <summary>
        /// Accepts text, numbers, any collection or Var. Bool is accepted only when allowBool is
        /// true, so with the default false a Bool argument gets ExpectedStringOrCollection.
        /// </summary>
        public static bool IsStringOrCollectionValue(LogoExpression inpArg, bool allowBool = false)
        {
            if (inpArg.RunType == ReturnType.Null) { inpArg.Error = ParserMessages.ExpectedValue; return false; }
            if (inpArg.RunType == ReturnType.Newline) { inpArg.Error = ParserMessages.UnexpectedEnd; return false; }
            if (inpArg.RunType != ReturnType.String && inpArg.RunType != ReturnType.Double && inpArg.RunType != ReturnType.List && inpArg.RunType != ReturnType.Array && inpArg.RunType != ReturnType.PList && inpArg.RunType != ReturnType.Var && (!allowBool || inpArg.RunType != ReturnType.Bool))
            { inpArg.Error = ParserMessages.ExpectedStringOrCollection; return false; }
            return true;
        }

        /// <summary>
        /// Only Function or Var pass.
        /// </summary>
        public static bool IsFuncValue(LogoExpression fnArg)
        {
            if (fnArg.RunType == ReturnType.Null) { fnArg.Error = ParserMessages.ExpectedValue; return false; }
            if (fnArg.RunType == ReturnType.Newline) { fnArg.Error = ParserMessages.UnexpectedEnd; return false; }
            if (fnArg.RunType != ReturnType.Function && fnArg.RunType != ReturnType.Var)
            { fnArg.Error = ParserMessages.ExpectedFunction; return false; }
            return true;
        }

        /// <summary>
        /// Lists pass as well as functions, because a list can be reparsed as code by
        /// ParseListOrFuncValue or ParseAsAnonymous.
        /// </summary>
        public static bool IsListOrFuncValue(LogoExpression codeArg)
        {
            if (codeArg.RunType == ReturnType.Null) { codeArg.Error = ParserMessages.ExpectedValue; return false; }
            if (codeArg.RunType == ReturnType.Newline) { codeArg.Error = ParserMessages.UnexpectedEnd; return false; }
            if (codeArg.RunType != ReturnType.List && codeArg.RunType != ReturnType.Function && codeArg.RunType != ReturnType.Var)
            { codeArg.Error = ParserMessages.ExpectedListOrFn; return false; }
            return true;
        }

        /// <summary>
        /// Text, numbers, lists, functions and Var pass.
        /// </summary>
        public static bool IsStringOrListOrFuncValue(LogoExpression inpArg)
        {
            if (inpArg.RunType == ReturnType.Null) { inpArg.Error = ParserMessages.ExpectedValue; return false; }
            if (inpArg.RunType == ReturnType.Newline) { inpArg.Error = ParserMessages.UnexpectedEnd; return false; }
            if (inpArg.RunType != ReturnType.List && inpArg.RunType != ReturnType.Function && inpArg.RunType != ReturnType.String && inpArg.RunType != ReturnType.Double && inpArg.RunType != ReturnType.Var)
            { inpArg.Error = ParserMessages.ExpectedStringListFn; return false; }
            return true;
        }

        /// <summary>
        /// List, Array, Turtle, Object and Var pass, which are the kinds ParseObjectValue casts to
        /// ILogoObject. PList is not among them.
        /// </summary>
        public static bool IsObjectValue(LogoExpression objArg)
        {
            if (objArg.RunType == ReturnType.Null) { objArg.Error = ParserMessages.ExpectedValue; return false; }
            if (objArg.RunType == ReturnType.Newline) { objArg.Error = ParserMessages.UnexpectedEnd; return false; }
            if (objArg.RunType != ReturnType.Var && objArg.RunType != ReturnType.List && objArg.RunType != ReturnType.Array && objArg.RunType != ReturnType.Turtle && objArg.RunType != ReturnType.Object)
            { objArg.Error = ParserMessages.ExpectedObject; return false; }
            return true;
        }

        /// <summary>
        /// Only Turtle or Var pass.
        /// </summary>
        public static bool IsTurleValue(LogoExpression turtleArg)
        {
            if (turtleArg.RunType == ReturnType.Null) { turtleArg.Error = ParserMessages.ExpectedValue; return false; }
            if (turtleArg.RunType == ReturnType.Newline) { turtleArg.Error = ParserMessages.UnexpectedEnd; return false; }
            if (turtleArg.RunType != ReturnType.Turtle && turtleArg.RunType != ReturnType.Var)
            { turtleArg.Error = ParserMessages.ExpectedTurtle; return false; }
            return true;
        }

        /// <summary>
        /// Only Timer or Var pass.
        /// </summary>
        public static bool IsTimerValue(LogoExpression listArg)
        {
            if (listArg.RunType == ReturnType.Null) { listArg.Error = ParserMessages.ExpectedValue; return false; }
            if (listArg.RunType == ReturnType.Newline) { listArg.Error = ParserMessages.UnexpectedEnd; return false; }
            if (listArg.RunType != ReturnType.Timer && listArg.RunType != ReturnType.Var)
            { listArg.Error = ParserMessages.ExpectedTimer; return false; }
            return true;
        }

        /// <summary>
        /// Only Image or Var pass.
        /// </summary>
        public static bool IsImageValue(LogoExpression imgArg)
        {
            if (imgArg.RunType == ReturnType.Null) { imgArg.Error = ParserMessages.ExpectedValue; return false; }
            if (imgArg.RunType == ReturnType.Newline) { imgArg.Error = ParserMessages.UnexpectedEnd; return false; }
            if (imgArg.RunType != ReturnType.Image && imgArg.RunType != ReturnType.Var)
            { imgArg.Error = ParserMessages.ExpectedImage; return false; }
            return true;
        }

        /// <summary>
        /// The generic UiControl kind and every specific control kind pass, as does Var. Image does
        /// not.
        /// </summary>
        public static bool IsUiControlValue(LogoExpression uiArg)
        {
            if (uiArg.RunType == ReturnType.Null) { uiArg.Error = ParserMessages.ExpectedValue; return false; }
            if (uiArg.RunType == ReturnType.Newline) { uiArg.Error = ParserMessages.UnexpectedEnd; return false; }
            if (uiArg.RunType != ReturnType.UiControl && uiArg.RunType != ReturnType.Label && uiArg.RunType != ReturnType.Button && uiArg.RunType != ReturnType.Slider && uiArg.RunType != ReturnType.ChkBox && uiArg.RunType != ReturnType.TxtBox && uiArg.RunType != ReturnType.ListView && uiArg.RunType != ReturnType.Var)
            { uiArg.Error = ParserMessages.ExpectedUiControl; return false; }
            return true;
        }

        /// <summary>
        /// Only ChkBox or Var pass. The failure message is the generic UI-control one.
        /// </summary>
        public static bool IsChkBoxValue(LogoExpression uiArg)
        {
            if (uiArg.RunType == ReturnType.Null) { uiArg.Error = ParserMessages.ExpectedValue; return false; }
            if (uiArg.RunType == ReturnType.Newline) { uiArg.Error = ParserMessages.UnexpectedEnd; return false; }
            if (uiArg.RunType != ReturnType.ChkBox && uiArg.RunType != ReturnType.Var)
            { uiArg.Error = ParserMessages.ExpectedUiControl; return false; }
            return true;
        }

        /// <summary>
        /// Only Slider or Var pass.
        /// </summary>
        public static bool IsSliderValue(LogoExpression uiArg)
        {
            if (uiArg.RunType == ReturnType.Null) { uiArg.Error = ParserMessages.ExpectedValue; return false; }
            if (uiArg.RunType == ReturnType.Newline) { uiArg.Error = ParserMessages.UnexpectedEnd; return false; }
            if (uiArg.RunType != ReturnType.Slider && uiArg.RunType != ReturnType.Var)
            { uiArg.Error = ParserMessages.ExpectedSlider; return false; }
            return true;
        }

        /// <summary>
        /// Replaces a Promise with the value of its Result. Any other object, and null, is left
        /// unchanged.
        /// </summary>
        public static void ProcessPromise(ref object obj)
        {
            Promise prom = obj as Promise;
            if (prom != null)
            {
                obj = prom.Result();
            }
        }

        /// <summary>
        /// Run-time form of the same replacement. It declares a local Promise variable, casts the
        /// value with TypeAs, and reassigns objValue only when the cast succeeds. objValue must be
        /// an object-typed variable that already holds the value, and the emitted block is void.
        /// </summary>
        public static Expression ProcessPromise(ParameterExpression objValue)
        {
            ParameterExpression promTest = Expression.Variable(typeof(Promise), "p");
            var vars = new[] { promTest };
            var pass = new Expression[]
            {
                Expression.Assign(promTest, Expression.TypeAs(objValue, typeof(Promise))),
                Expression.IfThen(Expression.NotEqual(promTest, Expression.Constant(null, typeof(Promise))),
                    Expression.Assign(objValue, Expression.Call(promTest, Promise.m_Result)))
            };
            return Expression.Block(vars, pass);
        }

        /// <summary>
        /// False for NaN and for either infinity. For example, 1.0/0.0 gives positive infinity and
        /// so fails. m_IsValidNumber below lets generated code call this check.
        /// </summary>
        public static bool IsValidNumber(double d) { return !double.IsNaN(d) && !double.IsInfinity(d); }
        protected static readonly MethodInfo m_IsValidNumber = typeof(LogoExpression).GetMethod("IsValidNumber");

        /// <summary>
        /// Used when the static type already matches the target. A child that can output a block
        /// has its value stored first and then the pending-output check runs, so an output raised
        /// inside an argument throws UnexpectedOutput instead of passing a half-computed value on.
        /// Other children are returned unchanged.
        /// </summary>
        private static Expression ParseDirect(LogoExpression lExpr, ParameterExpression wExpr, Type t)
        {
            if (lExpr.CanOutputBlock)
            {
                ParameterExpression wVal = Expression.Variable(t, "val");
                var vars = new ParameterExpression[] { wVal };
                var pass = new Expression[] { Expression.Assign(wVal, lExpr.Expr), ThrowIfOutputReq(wExpr, lExpr), wVal };
                return Expression.Block(t, vars, pass);
            }
            return lExpr.Expr;
        }

        private static readonly MethodInfo m_ThrowNotType = typeof(LogoExpression).GetMethod("ThrowNotType");

        /// <summary>
        /// Prepends msg to any error already on the workspace, separated by a line break, so
        /// earlier detail is kept under the new headline. It then always throws a LogoRunException
        /// spanning the given tokens. The void return lets generated code use it as a branch of
        /// IfThen or IfThenElse.
        /// </summary>
        public static void ThrowNotType(Workspace w, Token errStart, Token errStop, string msg)
        {
            if (string.IsNullOrWhiteSpace(w.Error))
            {
                w.Error = msg;
            }
            else
            {
                w.Error = msg + Environment.NewLine + w.Error;
            }
            throw new LogoRunException(errStart, errStop, w.Error);
        }

        /// <summary>
        /// Run-time cast of a Var result to a reference type t. The value is boxed, any Promise is
        /// resolved, and TypeAs is applied. A null value or a value of another type both produce
        /// null, which throws msg through ThrowNotType. The pending-output check runs after the
        /// cast, and the block yields the typed value.
        /// </summary>
        private static Expression ParseFromVar(LogoExpression lExpr, ParameterExpression wExpr, Type t, string msg)
        {
            ParameterExpression wVal = Expression.Variable(t, "val");
            ParameterExpression wTest = Expression.Variable(typeof(object));
            List<Expression> lExpr_ = new List<Expression>();
            lExpr_.Add(Expression.Assign(wTest, Expression.Convert(lExpr.Expr, typeof(object))));
            lExpr_.Add(ProcessPromise(wTest));
            lExpr_.Add(Expression.Assign(wVal, Expression.TypeAs(wTest, t)));
            // Comparing with an untyped null constant is valid only because t is always a class or
            // interface in the callers here.
            lExpr_.Add(Expression.IfThen(Expression.Equal(wVal, Expression.Constant(null)),
                    Expression.Call(m_ThrowNotType, wExpr, Expression.Constant(lExpr.FirstToken, typeof(Token)), Expression.Constant(lExpr.LastToken, typeof(Token)), Expression.Constant(msg, typeof(string)))));
            if (lExpr.CanOutputBlock)
            {
                lExpr_.Add(ThrowIfOutputReq(wExpr, lExpr));
            }
            lExpr_.Add(wVal);
            return Expression.Block(t, new[] { wTest, wVal }, lExpr_);
        }

        /// <summary>
        /// Converts an arbitrary object expression to double at run time. After resolving any
        /// Promise, null throws through ThrowIfNull, a boxed double is unboxed, and a string is
        /// parsed with NumberStyles.Float and Configuration.NumFormat. Anything else, such as a
        /// boxed bool, or a string that does not parse, throws ExpectedNumEquivalent.
        /// </summary>
        public static Expression ParseNumFromObj(Expression objExpr, LogoExpression lExpr, ParameterExpression wExpr)
        {
            ParameterExpression anyV = Expression.Variable(typeof(object));
            ParameterExpression dblV = Expression.Variable(typeof(double));
            List<Expression> lExpr_ = new List<Expression>();
            Expression exprThrow_Num = Expression.Call(m_ThrowNotType, wExpr, Expression.Constant(lExpr.FirstToken, typeof(Token)), Expression.Constant(lExpr.LastToken, typeof(Token)), Expression.Constant(ParserMessages.ExpectedNumEquivalent, typeof(string)));

            lExpr_.Add(Expression.Assign(anyV, objExpr));
            lExpr_.Add(ProcessPromise(anyV));
            lExpr_.Add(ThrowIfNull(anyV, wExpr, lExpr));

            lExpr_.Add(Expression.IfThenElse(Expression.TypeIs(anyV, typeof(double)),
            Expression.Assign(dblV, Expression.Convert(anyV, typeof(double))),
            Expression.IfThenElse(Expression.TypeIs(anyV, typeof(string)), Expression.IfThen(Expression.IsFalse(Expression.Call(m_Double_TryParse, Expression.Convert(anyV, typeof(string)), Expression.Constant(NumberStyles.Float), Expression.Constant(Configuration.NumFormat), dblV)), exprThrow_Num), exprThrow_Num)));

            lExpr_.Add(dblV);
            return Expression.Block(typeof(double), new[] { dblV, anyV }, lExpr_);
        }

        /// <summary>
        /// Chooses the conversion from the static RunType. Double is used directly, Var is checked
        /// at run time, and String is parsed. Any other RunType returns null, so callers must first
        /// pass the argument through IsNumValue. In the Var case the pending-output check runs
        /// before the Promise is resolved.
        /// </summary>
        public static Expression ParseNumValue(LogoExpression lExpr, ParameterExpression wExpr)
        {
            ParameterExpression dblV = Expression.Variable(typeof(double));
            List<Expression> lExpr_ = new List<Expression>();
            Expression exprThrow_Num = Expression.Call(m_ThrowNotType, wExpr, Expression.Constant(lExpr.FirstToken, typeof(Token)), Expression.Constant(lExpr.LastToken, typeof(Token)), Expression.Constant(ParserMessages.ExpectedNumEquivalent, typeof(string)));

            switch (lExpr.RunType)
            {
                case ReturnType.Double:
                    return ParseDirect(lExpr, wExpr, typeof(double));
                case ReturnType.Var:
                    ParameterExpression wVal = Expression.Variable(typeof(object));
                    lExpr_.Add(Expression.Assign(wVal, lExpr.Expr));
                    if (lExpr.CanOutputBlock) { lExpr_.Add(ThrowIfOutputReq(wExpr, lExpr)); }
                    lExpr_.Add(ProcessPromise(wVal));
                    lExpr_.Add(ThrowIfNull(wVal, wExpr, lExpr));
                    lExpr_.Add(Expression.IfThenElse(Expression.TypeIs(wVal, typeof(double)),
                    Expression.Assign(dblV, Expression.Convert(wVal, typeof(double))),
                    Expression.IfThenElse(Expression.TypeIs(wVal, typeof(string)),
                    Expression.IfThen(Expression.IsFalse(
                        Expression.Call(m_Double_TryParse, Expression.Convert(wVal, typeof(string)), Expression.Constant(NumberStyles.Float), Expression.Constant(Configuration.NumFormat), dblV)), exprThrow_Num),
                    exprThrow_Num)));
                    lExpr_.Add(dblV);
                    return Expression.Block(typeof(double), new[] { dblV, wVal }, lExpr_);
                case ReturnType.String:
                    ParameterExpression wStr = Expression.Variable(typeof(string));
                    lExpr_.Add(Expression.Assign(wStr, lExpr.Expr));
                    if (lExpr.CanOutputBlock) { lExpr_.Add(ThrowIfOutputReq(wExpr, lExpr)); }
                    // A string result goes straight to TryParse, with no null check and no Promise
                    // resolution. A false return throws ExpectedNumEquivalent.
                    lExpr_.Add(Expression.IfThen(Expression.IsFalse(Expression.Call(m_Double_TryParse, wStr, Expression.Constant(NumberStyles.Float), Expression.Constant(Configuration.NumFormat), dblV)), exprThrow_Num));
                    lExpr_.Add(dblV);
                    return Expression.Block(typeof(double), new[] { dblV, wStr }, lExpr_);
            }
            return null;
        }

        /// <summary>
        /// Converts an object to int at run time. exprBadInt truncates the double to int and throws
        /// ExpectedInteger if the difference is not zero: 3.0 gives 3, while 3.5 truncates to 3,
        /// leaves 0.5 and throws. Strings try int.TryParse first. If that fails they are parsed as
        /// doubles and pass through the same whole-number check, so "4" gives 4 directly and "4.0"
        /// gives 4 by way of the double.
        /// </summary>
        public static Expression ParseIntFromObj(Expression objExpr, LogoExpression lExpr, ParameterExpression wExpr)
        {
            ParameterExpression anyV = Expression.Variable(typeof(object));
            ParameterExpression dblV = Expression.Variable(typeof(double));
            ParameterExpression retV = Expression.Variable(typeof(int));
            List<Expression> lExpr_ = new List<Expression>();
            Expression exprThrow_Num = Expression.Call(m_ThrowNotType, wExpr, Expression.Constant(lExpr.FirstToken, typeof(Token)), Expression.Constant(lExpr.LastToken, typeof(Token)), Expression.Constant(ParserMessages.ExpectedNumEquivalent, typeof(string)));
            Expression exprThrow_Int = Expression.Call(m_ThrowNotType, wExpr, Expression.Constant(lExpr.FirstToken, typeof(Token)), Expression.Constant(lExpr.LastToken, typeof(Token)), Expression.Constant(ParserMessages.ExpectedInteger, typeof(string)));
            Expression exprBadInt = Expression.Block(Expression.Assign(retV, Expression.Convert(dblV, typeof(int))),
                Expression.IfThen(Expression.NotEqual(Expression.Subtract(dblV, Expression.Convert(retV, typeof(double))), Expression.Constant(0.0)), exprThrow_Int));

            lExpr_.Add(Expression.Assign(anyV, objExpr));
            lExpr_.Add(ProcessPromise(anyV));
            lExpr_.Add(ThrowIfNull(anyV, wExpr, lExpr));

            // A boxed double goes through the whole-number check. A string that parses as neither
            // int nor double, and any other type, throws ExpectedNumEquivalent.
            lExpr_.Add(Expression.IfThenElse(Expression.TypeIs(anyV, typeof(double)),
            Expression.Block(
                Expression.Assign(dblV, Expression.Convert(anyV, typeof(double))),
                exprBadInt),
            Expression.IfThenElse(Expression.TypeIs(anyV, typeof(string)),
            Expression.IfThen(Expression.IsFalse(Expression.Call(m_Int_TryParse, Expression.Convert(anyV, typeof(string)), retV)),
                Expression.IfThenElse(Expression.Call(m_Double_TryParse, Expression.Convert(anyV, typeof(string)), Expression.Constant(NumberStyles.Float), Expression.Constant(Configuration.NumFormat), dblV), exprBadInt, exprThrow_Num)),
            exprThrow_Num)));
            lExpr_.Add(retV);
            return Expression.Block(typeof(int), new[] { retV, dblV, anyV }, lExpr_);
        }

        /// <summary>
        /// Per-RunType form of the int conversion. Double results go through exprBadInt, Var
        /// results are type-tested after the output check, Promise resolution and null check, and
        /// String results use the int-then-double parse. Any other RunType returns null, so
        /// IsNumValue must run first.
        /// </summary>
        public static Expression ParseIntValue(LogoExpression lExpr, ParameterExpression wExpr)
        {
            ParameterExpression retV = Expression.Variable(typeof(int));
            ParameterExpression dblV = Expression.Variable(typeof(double));
            List<Expression> lExpr_ = new List<Expression>();
            Expression exprThrow_Num = Expression.Call(m_ThrowNotType, wExpr, Expression.Constant(lExpr.FirstToken, typeof(Token)), Expression.Constant(lExpr.LastToken, typeof(Token)), Expression.Constant(ParserMessages.ExpectedNumEquivalent, typeof(string)));
            Expression exprThrow_Int = Expression.Call(m_ThrowNotType, wExpr, Expression.Constant(lExpr.FirstToken, typeof(Token)), Expression.Constant(lExpr.LastToken, typeof(Token)), Expression.Constant(ParserMessages.ExpectedInteger, typeof(string)));
            Expression exprBadInt = Expression.Block(Expression.Assign(retV, Expression.Convert(dblV, typeof(int))),
                Expression.IfThen(Expression.NotEqual(Expression.Subtract(dblV, Expression.Convert(retV, typeof(double))), Expression.Constant(0.0)), exprThrow_Int));

            switch (lExpr.RunType)
            {
                case ReturnType.Double:
                    lExpr_.Add(Expression.Assign(dblV, lExpr.Expr));
                    if (lExpr.CanOutputBlock) { lExpr_.Add(ThrowIfOutputReq(wExpr, lExpr)); }
                    lExpr_.Add(exprBadInt);
                    lExpr_.Add(retV);
                    return Expression.Block(typeof(int), new[] { dblV, retV }, lExpr_);
                case ReturnType.Var:
                    ParameterExpression wVal = Expression.Variable(typeof(object));
                    lExpr_.Add(Expression.Assign(wVal, lExpr.Expr));
                    if (lExpr.CanOutputBlock) { lExpr_.Add(ThrowIfOutputReq(wExpr, lExpr)); }
                    lExpr_.Add(ProcessPromise(wVal));
                    lExpr_.Add(ThrowIfNull(wVal, wExpr, lExpr));
                    lExpr_.Add(Expression.IfThenElse(Expression.TypeIs(wVal, typeof(double)),
                    Expression.Block(
                        Expression.Assign(dblV, Expression.Convert(wVal, typeof(double))),
                        exprBadInt),
                    Expression.IfThenElse(Expression.TypeIs(wVal, typeof(string)),
                    Expression.IfThen(Expression.IsFalse(Expression.Call(m_Int_TryParse, Expression.Convert(wVal, typeof(string)), retV)),
                        Expression.IfThenElse(Expression.Call(m_Double_TryParse, Expression.Convert(wVal, typeof(string)), Expression.Constant(NumberStyles.Float), Expression.Constant(Configuration.NumFormat), dblV), exprBadInt, exprThrow_Num)),
                    exprThrow_Num)));
                    lExpr_.Add(retV);
                    return Expression.Block(typeof(int), new[] { wVal, dblV, retV }, lExpr_);
                case ReturnType.String:
                    ParameterExpression wStr = Expression.Variable(typeof(string));
                    lExpr_.Add(Expression.Assign(wStr, lExpr.Expr));
                    if (lExpr.CanOutputBlock) { lExpr_.Add(ThrowIfOutputReq(wExpr, lExpr)); }
                    lExpr_.Add(Expression.IfThen(Expression.IsFalse(Expression.Call(m_Int_TryParse, wStr, retV)),
                        Expression.IfThenElse(Expression.Call(m_Double_TryParse, wStr, Expression.Constant(NumberStyles.Float), Expression.Constant(Configuration.NumFormat), dblV), exprBadInt, exprThrow_Num)));
                    lExpr_.Add(retV);
                    return Expression.Block(typeof(int), new[] { wStr, dblV, retV }, lExpr_);
            }
            return null;
        }

        /// <summary>
        /// Converts to bool by RunType. A Bool is used directly. A Var value is unboxed if it is a
        /// bool. Otherwise, if it is a string, it is lowercased with ToLower and compared with
        /// Keywords.TRUE and Keywords.FALSE, and any other value throws ExpectedBoolEquivalent. A
        /// String result is lowercased and compared the same way. Other RunTypes return null.
        /// </summary>
        public static Expression ParseBoolValue(LogoExpression lExpr, ParameterExpression wExpr)
        {
            ParameterExpression boolV = Expression.Variable(typeof(bool));
            ParameterExpression strV = Expression.Variable(typeof(string));
            List<Expression> lExpr_ = new List<Expression>();
            Expression exprThrow_Bool = Expression.Call(m_ThrowNotType, wExpr, Expression.Constant(lExpr.FirstToken, typeof(Token)), Expression.Constant(lExpr.LastToken, typeof(Token)), Expression.Constant(ParserMessages.ExpectedBoolEquivalent, typeof(string)));

            switch (lExpr.RunType)
            {
                case ReturnType.Bool:
                    return ParseDirect(lExpr, wExpr, typeof(bool));
                case ReturnType.Var:
                    ParameterExpression wVal = Expression.Variable(typeof(object));
                    lExpr_.Add(Expression.Assign(wVal, lExpr.Expr));
                    if (lExpr.CanOutputBlock) { lExpr_.Add(ThrowIfOutputReq(wExpr, lExpr)); }
                    lExpr_.Add(ProcessPromise(wVal));
                    lExpr_.Add(ThrowIfNull(wVal, wExpr, lExpr));
                    lExpr_.Add(Expression.IfThenElse(Expression.TypeIs(wVal, typeof(bool)),
                    Expression.Assign(boolV, Expression.Convert(wVal, typeof(bool))),
                    Expression.Block(Expression.Assign(strV, Expression.TypeAs(wVal, typeof(string))),
                    Expression.IfThenElse(Expression.NotEqual(strV, Expression.Constant(null)),
                    Expression.Block(Expression.Assign(strV, Expression.Call(strV, m_String_ToLower)),
                    Expression.IfThenElse(Expression.Equal(strV, Expression.Constant(Keywords.TRUE)), Expression.Assign(boolV, Expression.Constant(true)),
                    Expression.IfThenElse(Expression.Equal(strV, Expression.Constant(Keywords.FALSE)), Expression.Assign(boolV, Expression.Constant(false)), exprThrow_Bool))),
                    exprThrow_Bool))));
                    lExpr_.Add(boolV);
                    return Expression.Block(typeof(bool), new[] { boolV, wVal, strV }, lExpr_);
                case ReturnType.String:
                    lExpr_.Add(Expression.Assign(strV, lExpr.Expr));
                    if (lExpr.CanOutputBlock) { lExpr_.Add(ThrowIfOutputReq(wExpr, lExpr)); }
                    lExpr_.Add(Expression.Assign(strV, Expression.Call(strV, m_String_ToLower)));
                    lExpr_.Add(Expression.IfThenElse(Expression.Equal(strV, Expression.Constant(Keywords.TRUE)), Expression.Assign(boolV, Expression.Constant(true)),
                        Expression.IfThenElse(Expression.Equal(strV, Expression.Constant(Keywords.FALSE)), Expression.Assign(boolV, Expression.Constant(false)), exprThrow_Bool)));
                    lExpr_.Add(boolV);
                    return Expression.Block(typeof(bool), new[] { boolV, strV }, lExpr_);
            }
            return null;
        }

        /// <summary>
        /// Converts to string. A String is used directly, and a Double is formatted with
        /// Configuration.NumFormat, after the output check when the child can output. Every other
        /// RunType, including Var, is boxed, and any Promise is resolved and null rejected. The
        /// value is then used if it is a string or formatted if it is a double. Anything else, such
        /// as a list, goes through object.ToString when anyType is true and throws ExpectedString
        /// otherwise.
        /// </summary>
        public static Expression ParseStringValue(LogoExpression lExpr, ParameterExpression wExpr, bool anyType = false)
        {
            ParameterExpression strV = Expression.Variable(typeof(string), "str");
            switch (lExpr.RunType)
            {
                case ReturnType.String:
                    return ParseDirect(lExpr, wExpr, typeof(string));
                case ReturnType.Double:
                    if (!lExpr.CanOutputBlock)
                        return Expression.Call(lExpr.Expr, m_Double_ToString, Expression.Constant(Configuration.NumFormat));
                    ParameterExpression dblV = Expression.Variable(typeof(double));
                    var vars = new[] { dblV };
                    var pass = new[]
                    {
                        Expression.Assign(dblV, lExpr.Expr),
                        ThrowIfOutputReq(wExpr, lExpr),
                        Expression.Call(dblV, m_Double_ToString, Expression.Constant(Configuration.NumFormat))
                    };
                    return Expression.Block(typeof(string), vars, pass);
                default:
                    ParameterExpression anyV = Expression.Variable(typeof(object));
                    Expression conv = null;
                    if (anyType)
                    {
                        conv = Expression.Assign(strV, Expression.Call(anyV, m_Object_ToString));
                    }
                    else
                    {
                        conv = Expression.Call(m_ThrowNotType, wExpr, Expression.Constant(lExpr.FirstToken, typeof(Token)), Expression.Constant(lExpr.LastToken, typeof(Token)), Expression.Constant(ParserMessages.ExpectedString, typeof(string)));
                    }
                    List<Expression> lExpr_ = new List<Expression>();
                    lExpr_.Add(Expression.Assign(anyV, Expression.Convert(lExpr.Expr, typeof(object))));
                    if (lExpr.CanOutputBlock) { lExpr_.Add(ThrowIfOutputReq(wExpr, lExpr)); }
                    lExpr_.Add(ProcessPromise(anyV));
                    lExpr_.Add(ThrowIfNull(anyV, wExpr, lExpr));
                    lExpr_.Add(Expression.Assign(strV, Expression.TypeAs(anyV, typeof(string))));
                    lExpr_.Add(Expression.IfThen(Expression.Equal(strV, Expression.Constant(null)),
                        Expression.IfThenElse(Expression.TypeIs(anyV, typeof(double)), Expression.Assign(strV,
                            Expression.Call(Expression.Convert(anyV, typeof(double)), m_Double_ToString, Expression.Constant(Configuration.NumFormat))), conv)));
                    lExpr_.Add(strV);
                    return Expression.Block(typeof(string), new[] { strV, anyV }, lExpr_);
            }
        }

        /// <summary>
        /// List results pass through directly, and Var results are cast to LogoList at run time,
        /// failing with ExpectedList. Other RunTypes return null.
        /// </summary>
        public static Expression ParseListValue(LogoExpression lExpr, ParameterExpression wExpr)
        {
            switch (lExpr.RunType)
            {
                case ReturnType.List:
                    return ParseDirect(lExpr, wExpr, typeof(LogoList));
                case ReturnType.Var:
                    return ParseFromVar(lExpr, wExpr, typeof(LogoList), ParserMessages.ExpectedList);
            }
            return null;
        }

        /// <summary>
        /// Array results pass through directly, and Var results are cast to LogoArray at run time.
        /// </summary>
        public static Expression ParseArrayValue(LogoExpression lExpr, ParameterExpression wExpr)
        {
            switch (lExpr.RunType)
            {
                case ReturnType.Array:
                    return ParseDirect(lExpr, wExpr, typeof(LogoArray));
                case ReturnType.Var:
                    return ParseFromVar(lExpr, wExpr, typeof(LogoArray), ParserMessages.ExpectedArray);
            }
            return null;
        }

        /// <summary>
        /// PList results pass through directly, and Var results are cast to LogoDictionary at run
        /// time.
        /// </summary>
        public static Expression ParsePListValue(LogoExpression lExpr, ParameterExpression wExpr)
        {
            switch (lExpr.RunType)
            {
                case ReturnType.PList:
                    return ParseDirect(lExpr, wExpr, typeof(LogoDictionary));
                case ReturnType.Var:
                    return ParseFromVar(lExpr, wExpr, typeof(LogoDictionary), ParserMessages.ExpectedPList);
            }
            return null;
        }

        /// <summary>
        /// Arrays and plists are both typed as the writable collection interface. A Var is cast to
        /// it at run time, so a list held in a variable fails with ExpectedRWCollection.
        /// </summary>
        public static Expression ParseRWCollectionValue(LogoExpression lExpr, ParameterExpression wExpr)
        {
            switch (lExpr.RunType)
            {
                case ReturnType.PList:
                case ReturnType.Array:
                    return ParseDirect(lExpr, wExpr, typeof(ILogoRWCollection));
                case ReturnType.Var:
                    return ParseFromVar(lExpr, wExpr, typeof(ILogoRWCollection), ParserMessages.ExpectedRWCollection);
            }
            return null;
        }

        /// <summary>
        /// Any list, plist or array is typed as the read-only collection interface, and a Var is
        /// cast to it at run time.
        /// </summary>
        public static Expression ParseCollectionValue(LogoExpression lExpr, ParameterExpression wExpr)
        {
            switch (lExpr.RunType)
            {
                case ReturnType.List:
                case ReturnType.PList:
                case ReturnType.Array:
                    return ParseDirect(lExpr, wExpr, typeof(ILogoRCollection));
                case ReturnType.Var:
                    return ParseFromVar(lExpr, wExpr, typeof(ILogoRCollection), ParserMessages.ExpectedCollection);
            }
            return null;
        }

        /// <summary>
        /// Function results pass through directly, and Var results are cast to Function at run
        /// time.
        /// </summary>
        public static Expression ParseFuncValue(LogoExpression lExpr, ParameterExpression wExpr)
        {
            switch (lExpr.RunType)
            {
                case ReturnType.Function:
                    return ParseDirect(lExpr, wExpr, typeof(Function));
                case ReturnType.Var:
                    return ParseFromVar(lExpr, wExpr, typeof(Function), ParserMessages.ExpectedFunction);
            }
            return null;
        }

        /// <summary>
        /// Prepares an argument that may be either a list or a function. A constant list is first
        /// reparsed as a function. A non-empty message from that reparse makes the method return
        /// null, so callers must handle null as failure. A Var result is accepted at run time only
        /// if it is a LogoList or a Function, and anything else sets ExpectedListOrFn and throws.
        /// </summary>
        public static Expression ParseAsAnonymous(LogoExpression lExpr, ParameterExpression wExpr, int nArgs = 0)
        {
            switch (lExpr.RunType)
            {
                case ReturnType.List:
                    ConstListStatement cl = lExpr as ConstListStatement;
                    if (cl != null)
                    {
                        string msg = cl.ReparseAsFunction(wExpr);
                        if (msg != string.Empty)
                        {
                            return null;
                        }
                    }
                    return ParseDirect(lExpr, wExpr, typeof(LogoList));
                case ReturnType.Function:
                    return ParseDirect(lExpr, wExpr, typeof(Function));
                case ReturnType.Var:
                    ParameterExpression wVal = Expression.Variable(typeof(object), "obj");
                    var exprThrowErr =
                        Expression.Block(Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(ParserMessages.ExpectedListOrFn)),
                        Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(lExpr.FirstToken, typeof(Token)), Expression.Constant(lExpr.LastToken, typeof(Token)), Expression.Call(wExpr, Workspace.m_getError))));
                    List<Expression> lExpr_ = new List<Expression>();
                    // The Promise is resolved before the pending-output check, and the null check
                    // comes last, so a Promise whose result is null fails with ExpectedValue1.
                    lExpr_.Add(Expression.Assign(wVal, Expression.Convert(lExpr.Expr, typeof(object))));
                    lExpr_.Add(ProcessPromise(wVal));
                    if (lExpr.CanOutputBlock) { lExpr_.Add(ThrowIfOutputReq(wExpr, lExpr)); }
                    lExpr_.Add(ThrowIfNull(wVal, wExpr, lExpr));
                    lExpr_.Add(Expression.IfThen(Expression.Not(Expression.OrElse(Expression.TypeIs(wVal, typeof(LogoList)), Expression.TypeIs(wVal, typeof(Function)))), exprThrowErr));
                    lExpr_.Add(wVal);
                    return Expression.Block(typeof(object), new[] { wVal }, lExpr_);
            }
            return null;
        }

        /// <summary>
        /// Like ParseAsAnonymous, but with precompile set a constant list is reparsed as code and
        /// precompiled ahead of time. A non-empty reparse message returns null. Without precompile
        /// the list passes through unchanged to be dealt with at run time.
        /// </summary>
        public static Expression ParseListOrFuncValue(LogoExpression lExpr, ParameterExpression wExpr, bool precompile = false)
        {
            switch (lExpr.RunType)
            {
                case ReturnType.List:
                    if (precompile && lExpr is ConstListStatement)
                    {
                        ConstListStatement cl = lExpr as ConstListStatement;
                        string msg = cl.ReparseAsCode(wExpr);
                        if (msg == string.Empty)
                        { cl.Precompile(wExpr, true); }
                        else
                        {
                            return null;
                        }
                    }
                    return ParseDirect(lExpr, wExpr, typeof(LogoList));
                case ReturnType.Function:
                    return ParseDirect(lExpr, wExpr, typeof(Function));
                case ReturnType.Var:
                    ParameterExpression wVal = Expression.Variable(typeof(object), "obj");
                    var exprThrowErr =
                        Expression.Block(Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(ParserMessages.ExpectedListOrFn)),
                        Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(lExpr.FirstToken, typeof(Token)), Expression.Constant(lExpr.LastToken, typeof(Token)), Expression.Call(wExpr, Workspace.m_getError))));
                    List<Expression> lExpr_ = new List<Expression>();
                    lExpr_.Add(Expression.Assign(wVal, Expression.Convert(lExpr.Expr, typeof(object))));
                    lExpr_.Add(ProcessPromise(wVal));
                    if (lExpr.CanOutputBlock) { lExpr_.Add(ThrowIfOutputReq(wExpr, lExpr)); }
                    lExpr_.Add(ThrowIfNull(wVal, wExpr, lExpr));
                    lExpr_.Add(Expression.IfThen(Expression.Not(Expression.OrElse(Expression.TypeIs(wVal, typeof(LogoList)), Expression.TypeIs(wVal, typeof(Function)))), exprThrowErr));
                    lExpr_.Add(wVal);
                    return Expression.Block(typeof(object), new[] { wVal }, lExpr_);
            }
            return null;
        }

        /// <summary>
        /// Lists, arrays, objects and turtles are all typed as ILogoObject. A Var is cast to it at
        /// run time with ExpectedObject on failure.
        /// </summary>
        public static Expression ParseObjectValue(LogoExpression lExpr, ParameterExpression wExpr)
        {
            switch (lExpr.RunType)
            {
                case ReturnType.List:
                case ReturnType.Array:
                case ReturnType.Object:
                case ReturnType.Turtle:
                    return ParseDirect(lExpr, wExpr, typeof(ILogoObject));
                case ReturnType.Var:
                    return ParseFromVar(lExpr, wExpr, typeof(ILogoObject), ParserMessages.ExpectedObject);
            }
            return null;
        }

        /// <summary>
        /// Turtle results pass through directly, and Var results are cast to TurtleControl at run
        /// time.
        /// </summary>
        public static Expression ParseTurtleValue(LogoExpression lExpr, ParameterExpression wExpr)
        {
            switch (lExpr.RunType)
            {
                case ReturnType.Turtle:
                    return ParseDirect(lExpr, wExpr, typeof(TurtleControl));
                case ReturnType.Var:
                    return ParseFromVar(lExpr, wExpr, typeof(TurtleControl), ParserMessages.ExpectedTurtle);
            }
            return null;
        }

        /// <summary>
        /// Timer results pass through directly, and Var results are cast to TimerControl at run
        /// time.
        /// </summary>
        public static Expression ParseTimerValue(LogoExpression lExpr, ParameterExpression wExpr)
        {
            switch (lExpr.RunType)
            {
                case ReturnType.Timer:
                    return ParseDirect(lExpr, wExpr, typeof(TimerControl));
                case ReturnType.Var:
                    return ParseFromVar(lExpr, wExpr, typeof(TimerControl), ParserMessages.ExpectedTimer);
            }
            return null;
        }

        /// <summary>
        /// Image results pass through directly, and Var results are cast to LogoImage at run time.
        /// </summary>
        public static Expression ParseImageValue(LogoExpression lExpr, ParameterExpression wExpr)
        {
            switch (lExpr.RunType)
            {
                case ReturnType.Image:
                    return ParseDirect(lExpr, wExpr, typeof(LogoImage));
                case ReturnType.Var:
                    return ParseFromVar(lExpr, wExpr, typeof(LogoImage), ParserMessages.ExpectedImage);
            }
            return null;
        }

        /// <summary>
        /// Every UI control kind is typed as the common ILogoUiControl interface. A Var is cast to
        /// it at run time.
        /// </summary>
        public static Expression ParseUiControlValue(LogoExpression lExpr, ParameterExpression wExpr)
        {
            switch (lExpr.RunType)
            {
                case ReturnType.UiControl:
                case ReturnType.Label:
                case ReturnType.Button:
                case ReturnType.Slider:
                case ReturnType.ChkBox:
                case ReturnType.TxtBox:
                case ReturnType.ListView:
                    return ParseDirect(lExpr, wExpr, typeof(ILogoUiControl));
                case ReturnType.Var:
                    return ParseFromVar(lExpr, wExpr, typeof(ILogoUiControl), ParserMessages.ExpectedUiControl);
            }
            return null;
        }

        /// <summary>
        /// Checkbox results pass through directly, and Var results are cast to the checkbox
        /// interface, failing with ExpectedChkBox.
        /// </summary>
        public static Expression ParseChkBoxValue(LogoExpression lExpr, ParameterExpression wExpr)
        {
            switch (lExpr.RunType)
            {
                case ReturnType.ChkBox:
                    return ParseDirect(lExpr, wExpr, typeof(ILogoUiChkBox));
                case ReturnType.Var:
                    return ParseFromVar(lExpr, wExpr, typeof(ILogoUiChkBox), ParserMessages.ExpectedChkBox);
            }
            return null;
        }

        /// <summary>
        /// Slider results pass through directly, and Var results are cast to the slider interface,
        /// failing with ExpectedSlider.
        /// </summary>
        public static Expression ParseSliderValue(LogoExpression lExpr, ParameterExpression wExpr)
        {
            switch (lExpr.RunType)
            {
                case ReturnType.Slider:
                    return ParseDirect(lExpr, wExpr, typeof(ILogoUiSlider));
                case ReturnType.Var:
                    return ParseFromVar(lExpr, wExpr, typeof(ILogoUiSlider), ParserMessages.ExpectedSlider);
            }
            return null;
        }

        /// <summary>
        /// Parse-time conversions of ConstValue, used when an argument is constant. A string is
        /// returned as it is and a double is formatted with Configuration.NumFormat. Anything else,
        /// including null, sets ExpectedString on the expression and returns false with an empty
        /// result.
        /// </summary>
        protected static bool ParseStringConst(LogoExpression lExpr, out string result)
        {
            string strResult = lExpr.ConstValue as string;
            if (strResult != null)
            {
                result = strResult;
                return true;
            }
            if (lExpr.ConstValue is double)
            {
                result = ((double)lExpr.ConstValue).ToString(Configuration.NumFormat);
                return true;
            }
            lExpr.Error = ParserMessages.ExpectedString;
            result = string.Empty;
            return false;
        }

        /// <summary>
        /// A double is taken directly and a string is parsed with the run-time number settings.
        /// Other values, or a string that does not parse, set ExpectedNumEquivalent and return
        /// false with a result of 0.0.
        /// </summary>
        protected static bool ParseNumConst(LogoExpression lExpr, out double result)
        {
            if (lExpr.ConstValue is double) { result = (double)lExpr.ConstValue; return true; }

            result = 0.0;
            bool test = false;
            string strResult = lExpr.ConstValue as string;
            if (strResult != null)
            {
                test = double.TryParse(strResult, NumberStyles.Float, Configuration.NumFormat, out result);
            }
            if (!test) { lExpr.Error = ParserMessages.ExpectedNumEquivalent; }
            return test;
        }

        /// <summary>
        /// Accepts a whole number as a double or as a string parsed as a double. For example, "7"
        /// gives 7, while 7.25 sets ExpectedInteger and returns false. result always gets the
        /// truncated value, even on failure.
        /// </summary>
        protected static bool ParseIntConst(LogoExpression lExpr, out int result)
        {
            bool test = false;
            double dblVal = 0.0;
            if (lExpr.ConstValue is double)
            {
                dblVal = (double)lExpr.ConstValue;
                test = true;
            }
            else
            {
                string strResult = lExpr.ConstValue as string;
                if (strResult != null)
                {
                    test = double.TryParse(strResult, NumberStyles.Float, Configuration.NumFormat, out dblVal);
                }
                if (!test) { lExpr.Error = ParserMessages.ExpectedNumEquivalent; }
            }
            // The error is set only when a number was found, so a non-numeric value keeps the
            // ExpectedNumEquivalent error set above.
            if (test && (dblVal - (int)dblVal) != 0) { lExpr.Error = ParserMessages.ExpectedInteger; test = false; }
            result = (int)dblVal;
            return test;
        }

        /// <summary>
        /// A bool is taken directly. A string must equal Keywords.TRUE or Keywords.FALSE exactly,
        /// with no lowercasing, unlike the run-time ParseBoolValue. Anything else sets
        /// ExpectedBoolEquivalent.
        /// </summary>
        protected static bool ParseBoolConst(LogoExpression lExpr, out bool result)
        {
            if (lExpr.ConstValue is bool) { result = (bool)lExpr.ConstValue; return true; }
            result = false;
            bool test = false;
            string strResult = lExpr.ConstValue as string;
            if (strResult != null)
            {
                if (strResult == Keywords.TRUE) { result = true; test = true; }
                if (strResult == Keywords.FALSE) { result = false; test = true; }
            }
            if (!test) { lExpr.Error = ParserMessages.ExpectedBoolEquivalent; }
            return test;
        }

        /// <summary>
        /// Emits a check that, when the workspace reports a pending output, sets UnexpectedOutput
        /// and throws a LogoRunException spanning le's tokens with the workspace's current error
        /// text.
        /// </summary>
        protected static Expression ThrowIfOutputReq(Expression wExpr, LogoExpression le)
        {
            MethodCallExpression wTest = Expression.Call(wExpr, Workspace.m_PendingOutput);
            MethodCallExpression wError = Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(ParserMessages.UnexpectedOutput));
            return Expression.IfThen(wTest, Expression.Block(wError, Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(le.FirstToken, typeof(Token)), Expression.Constant(le.LastToken, typeof(Token)), Expression.Call(wExpr,
                    Workspace.m_getError)))));
        }

        /// <summary>
        /// Emits a null check. The ExpectedValue1 message is written only when the workspace error
        /// is empty, so an earlier, more specific message is kept. The message is formatted once at
        /// build time from le.ToString(), so it shows the expression's text as it was when the code
        /// was generated.
        /// </summary>
        protected static Expression ThrowIfNull(Expression valueExpr, Expression wExpr, LogoExpression le)
        {
            var wTest = Expression.Equal(valueExpr, Expression.Constant(null));
            var wSetMsg = Expression.IfThen(Expression.Equal(Expression.Call(wExpr, Workspace.m_getError), Expression.Constant(string.Empty)),
                Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(string.Format(ParserMessages.ExpectedValue1, le.ToString()))));
            return Expression.IfThen(wTest, Expression.Block(wSetMsg, Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(le.FirstToken, typeof(Token)), Expression.Constant(le.LastToken, typeof(Token)), Expression.Call(wExpr, Workspace.m_getError)))));
        }

        /// <summary>
        /// Emits the opposite check for values that must be discarded. Unlike ThrowIfNull, it
        /// always overwrites the workspace error with UnexpectedValue1 formatted with le's text.
        /// </summary>
        protected static Expression ThrowIfNotNull(Expression valueExpr, Expression wExpr, LogoExpression le)
        {
            var wTest = Expression.NotEqual(valueExpr, Expression.Constant(null));
            var wError = Expression.Call(wExpr, Workspace.m_setError, Expression.Constant(string.Format(ParserMessages.UnexpectedValue1, le.ToString())));
            return Expression.IfThen(wTest, Expression.Block(wError, Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(le.FirstToken, typeof(Token)), Expression.Constant(le.LastToken, typeof(Token)), Expression.Call(wExpr, Workspace.m_getError)))));
        }

        /// <summary>
        /// Returns an unconditional set-error-and-throw block, so callers must place it inside a
        /// branch. The undefined-function message is formatted at run time with the boxed name
        /// value.
        /// </summary>
        protected static Expression ThrowProcNotFound(Expression nameExpr, Expression wExpr, LogoExpression le)
        {
            MethodCallExpression wError = Expression.Call(wExpr, Workspace.m_setError, Expression.Call(m_String_Format_str_o, Expression.Constant(FunctionMessages.Undefined1, typeof(string)), Expression.Convert(nameExpr, typeof(object))));
            return Expression.Block(wError, Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(le.FirstToken, typeof(Token)), Expression.Constant(le.LastToken, typeof(Token)), Expression.Call(wExpr,
                    Workspace.m_getError))));
        }

        /// <summary>
        /// Same unconditional pattern as ThrowProcNotFound, using the turtle-not-found message with
        /// the run-time name.
        /// </summary>
        protected static Expression ThrowTurtleNotFound(Expression nameExpr, Expression wExpr, LogoExpression le)
        {
            MethodCallExpression wError = Expression.Call(wExpr, Workspace.m_setError, Expression.Call(m_String_Format_str_o, Expression.Constant(TurtleCtrlNames.TurtleNotFound, typeof(string)), Expression.Convert(nameExpr, typeof(object))));
            return Expression.Block(wError, Expression.Throw(Expression.New(LogoRunException.c_Token_Token_str, Expression.Constant(le.FirstToken, typeof(Token)), Expression.Constant(le.LastToken, typeof(Token)), Expression.Call(wExpr,
                    Workspace.m_getError))));
        }

        /// <summary>
        /// Base accessor returns whatever expression was stored in the field, which may be null
        /// until parsing assigns it. Derived classes can override it to build their tree
        /// differently.
        /// </summary>
        public virtual Expression Expr
        {
            get
            {
                return expression;
            }
        }
    }
}
