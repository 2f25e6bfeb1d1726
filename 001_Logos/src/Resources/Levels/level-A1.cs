/*
 * Implements built-in Logo functions that move data between the interpreter and disk: a file's
 * text as one string, text lines parsed into a list or an array, a collection written as text
 * lines, and images read and written. It also implements a function that stamps an image onto the
 * drawing, immutable event argument classes, and a lazily loaded table of turtle-related message
 * strings. Each function class's constructor sets its name, output type, argument definitions and
 * argument counts, then assigns CS_Proc as RunFunc. CS_Proc reads its arguments from the
 * workspace's local variables by position and resolves promises before checking types. On failure
 * it puts a message in w.Error and returns false. File names may be strings or numbers, and are
 * resolved against the workspace's current directory before use.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Logos;
using Logos.Expressions;

namespace Logos {
    /// <summary>
    /// Logo function that takes one file name and outputs the file's entire contents as a single
    /// string.
    /// </summary>
    public sealed class FnReadFile : PredefFunction {
        public FnReadFile() {
            Name = TurtleCmdNames.READFILE;
            OutType = LogoExpression.ReturnType.String;
            var sFName = "fname";
            arguments.Add(new ArgumentDef(sFName, ArgumentType.Required, null));
            ArgMinCount = 1;
            ArgDefCount = 1;
            ArgMaxCount = 1;
            // The interpreter calls CS_Proc with a workspace in which local variable 0 holds the
            // fname argument.
            RunFunc = CS_Proc;
        }
        public bool CS_Proc(Workspace w) {
            var vArg1 = w.GetLocalVarVal(0);
            // ProcessPromise replaces a deferred value with its result in place, so the type
            // checks below see the real argument.
            LogoExpression.ProcessPromise(ref vArg1);
            var sArg1 = vArg1 as string;
            if (sArg1 == null) {
                // A numeric file name is turned into text with Configuration.NumFormat, so a
                // number such as 12 gives the name "12" and can still name a file.
                if (vArg1 is double) {
                    sArg1 = ((double) vArg1).ToString(Configuration.NumFormat);
                } else {
                    w.Error = ParserMessages.ExpectedString;
                    return false;
                }
            }
            // A name that is empty or only whitespace is rejected before any path is built.
            if (string.IsNullOrWhiteSpace(sArg1)) {
                w.Error = CommonMessages.EmptyString;
                return false;
            }
            // A relative name is combined with the workspace's current directory, and the
            // not-found message reports this resolved path.
            sArg1 = Workspace.AddCurrentDir(sArg1);
            // Checking existence first gives a specific not-found message. Other failures, such as
            // the file being unreadable, are caught below and reported through the exception
            // message.
            if (File.Exists(sArg1)) {
                try {
                    // The using block closes the reader even when reading throws, and the whole
                    // text is read in one call.
                    using (var reader = File.OpenText(sArg1)) {
                        w.SetOutput(reader.ReadToEnd());
                    }
                    return true;
                } catch (Exception e) {
                    w.Error = e.Message;
                    return false;
                }
            } else {
                w.Error = string.Format(CommonMessages.FileNotFound, sArg1);
                return false;
            }
        }
    }
}
namespace Logos {
    /// <summary>
    /// Logo function that reads a file line by line and outputs a list, with each non-blank line
    /// parsed as a Logo list of its words.
    /// </summary>
    public sealed class FnReadList : PredefFunction {
        public FnReadList() {
            Name = TurtleCmdNames.READLIST;
            OutType = LogoExpression.ReturnType.List;
            var sFName = "fname";
            arguments.Add(new ArgumentDef(sFName, ArgumentType.Required, null));
            ArgMinCount = 1;
            ArgDefCount = 1;
            ArgMaxCount = 1;
            RunFunc = CS_Proc;
        }
        public bool CS_Proc(Workspace w) {
            var vArg1 = w.GetLocalVarVal(0);
            LogoExpression.ProcessPromise(ref vArg1);
            var sArg1 = vArg1 as string;
            if (sArg1 == null) {
                if (vArg1 is double) {
                    sArg1 = ((double)vArg1).ToString(Configuration.NumFormat);
                } else {
                    w.Error = ParserMessages.ExpectedString;
                    return false;
                }
            }
            if (string.IsNullOrWhiteSpace(sArg1)) {
                w.Error = CommonMessages.EmptyString;
                return false;
            }
            sArg1 = Workspace.AddCurrentDir(sArg1);
            if (File.Exists(sArg1)) {
                try {
                    // tracker ends up as the largest item count found on any line. It decides
                    // below whether single-item lines are flattened.
                    int tracker = 0;
                    var repList = new LogoList();
                    // One scanner is reused for every line, and Reset clears its state before each
                    // new line is scanned.
                    var tokenizer = new Scanner();
                    using (var reader = File.OpenText(sArg1)) {
                        while (!reader.EndOfStream) {
                            // Leading and trailing characters in Symbols.Whitespaces are trimmed,
                            // and a line left blank is skipped without adding an element.
                            var line = reader.ReadLine().Trim(Symbols.Whitespaces);
                            if (! string.IsNullOrWhiteSpace(line)) {
                                tokenizer.Reset();
                                // Wrapping the line in square brackets makes it a list literal, so
                                // the line "1 2 3" is scanned as "[1 2 3]". One line that fails to
                                // scan aborts the whole read with a list format error and produces
                                // no output.
                                if (tokenizer.Run('[' + line + ']', -1, -1)) {
                                    // The first queued token is dropped before ParseList reads the
                                    // remaining tokens into a list.
                                    tokenizer.Dequeue();
                                    var l = LogoList.ParseList(tokenizer);
                                    if (l.Count > tracker) {
                                        tracker = l.Count;
                                    }
                                    repList.AddLast(l);
                                } else {
                                    w.Error = ParserMessages.ListFormatError;
                                    return false;
                                }
                            }
                        }
                    }
                    // A file with exactly one non-blank line outputs that line's items directly:
                    // "1 2 3" gives [1 2 3] rather than [[1 2 3]].
                    if (repList.Count == 1) {
                        var las = new LogoList();
                        foreach (var v in (IEnumerable)repList.First.Value) {
                            las.AddLast(v);
                        }
                        repList = las;
                    } else if (tracker == 1) {
                        var nList = new LogoList();
                        // Every element of repList was added as a LogoList above, so the cast in
                        // the loop header holds for each element.
                        foreach (LogoList el in repList) {
                            var mysItem = (LogoList)el;
                            nList.AddLast(mysItem.First.Value);
                        }
                        repList = nList;
                    }
                    w.SetOutput(repList);
                    return true;
                } catch (Exception e) {
                    w.Error = e.Message;
                    return false;
                }
            } else {
                w.Error = string.Format(CommonMessages.FileNotFound, sArg1);
                return false;
            }

        }
    }
}
namespace Logos {
    /// <summary>
    /// Logo function that reads a file line by line into an array, with each non-blank line parsed
    /// as a Logo array. The shaping rules match the list reader.
    /// </summary>
    public sealed class FnReadArray : PredefFunction {
        public FnReadArray() {
            Name = TurtleCmdNames.READARRAY;
            OutType = LogoExpression.ReturnType.Array;
            var sFName = "fname";
            arguments.Add(new ArgumentDef(sFName, ArgumentType.Required, null));
            ArgMinCount = 1;
            ArgDefCount = 1;
            ArgMaxCount = 1;
            RunFunc = CS_Proc;
        }
        public bool CS_Proc(Workspace w) {
            var vArg1 = w.GetLocalVarVal(0);
            LogoExpression.ProcessPromise(ref vArg1);
            var sArg1 = vArg1 as string;
            if (sArg1 == null) {
                if (vArg1 is double) {
                    sArg1 = ((double)vArg1).ToString(Configuration.NumFormat);
                } else {
                    w.Error = ParserMessages.ExpectedString;
                    return false;
                }
            }
            if (string.IsNullOrWhiteSpace(sArg1)) {
                w.Error = CommonMessages.EmptyString;
                return false;
            }
            sArg1 = Workspace.AddCurrentDir(sArg1);
            if (File.Exists(sArg1)) {
                try {
                    int tracker = 0;
                    var tokenizer = new Scanner();
                    // 64 is only the starting capacity, and the list grows for longer files.
                    var repList = new List<LogoArray>(64);
                    using (var reader = File.OpenText(sArg1)) {
                        while (!reader.EndOfStream) {
                            // Unlike the list reader, the line is not trimmed; lines that are
                            // empty or only whitespace are still skipped by the check below.
                            var line = reader.ReadLine();
                            if (!string.IsNullOrWhiteSpace(line)) {
                                tokenizer.Reset();
                                // Wrapping the line in braces makes it an array literal, so "1 2"
                                // is scanned as "{1 2}". A line that fails to scan aborts the read
                                // with an array format error.
                                if (tokenizer.Run('{' + line + '}', -1, -1)) {
                                    tokenizer.Dequeue();
                                    var l = LogoArray.ParseArray(tokenizer);
                                    if (l.Count > tracker) {
                                        tracker = l.Count;
                                    }
                                    repList.Add(l);
                                } else {
                                    w.Error = ParserMessages.ArrayFormatError;
                                    return false;
                                }
                            }
                        }
                    }
                    LogoArray arr;
                    // A single non-blank line outputs that line's array itself, not an array that
                    // contains it.
                    if (repList.Count == 1) {
                        arr = repList[0];
                    } else if (tracker == 1) {
                        arr = new LogoArray(repList.Count, false);
                        for (int idx = 0; idx < repList.Count; idx++) {
                            arr[idx] = repList[idx][0];
                        }
                    } else {
                        arr = new LogoArray(repList.Count, false);
                        for (int idx = 0; idx < repList.Count; idx++) {
                            arr[idx] = repList[idx];
                        }
                    }
                    w.SetOutput(arr);
                    return true;
                } catch (Exception e) {
                    w.Error = e.Message;
                    return false;
                }
            } else {
                w.Error = string.Format(CommonMessages.FileNotFound, sArg1);
                return false;
            }
        }
    }
}
namespace Logos {
    /// <summary>
    /// Logo command that writes a collection to a text file, one line per element or key-value
    /// pair, replacing any existing file. The data comes first and the file name second.
    /// </summary>
    public sealed class FnWriteData : PredefFunction {
        public FnWriteData() {
            Name = TurtleCmdNames.WRITEDATA;
            OutType = LogoExpression.ReturnType.Null;
            var sData = "data";
            arguments.Add(new ArgumentDef(sData, ArgumentType.Required, null));
            var sFName = "fname";
            arguments.Add(new ArgumentDef(sFName, ArgumentType.Required, null));
            ArgMinCount = 2;
            ArgDefCount = 2;
            ArgMaxCount = 2;
            RunFunc = CS_Proc;
        }
        public bool CS_Proc(Workspace w) {
            var vArg1 = w.GetLocalVarVal(0);
            LogoExpression.ProcessPromise(ref vArg1);
            // The data must be an ILogoRCollection. Any other value fails here, before the file
            // name is examined.
            var lArg1 = vArg1 as ILogoRCollection;
            if (lArg1 == null) {
                w.Error = ParserMessages.ExpectedCollection;
                return false;
            }
            var vArg2 = w.GetLocalVarVal(1);
            LogoExpression.ProcessPromise(ref vArg2);
            var sArg2 = vArg2 as string;
            if (sArg2 == null) {
                if (vArg2 is double) {
                    sArg2 = ((double)vArg2).ToString(Configuration.NumFormat);
                } else {
                    w.Error = ParserMessages.ExpectedString;
                    return false;
                }
            }
            if (string.IsNullOrWhiteSpace(sArg2)) {
                w.Error = CommonMessages.EmptyString;
                return false;
            }
            // No existence check is made, because the target file is created.
            sArg2 = Workspace.AddCurrentDir(sArg2);
            try {
                // File.CreateText creates the file or truncates an existing one. Disposing the
                // writer flushes and closes it before true is returned.
                using (var writer = File.CreateText(sArg2)) {
                    // Dictionaries are tested first and written as pairs. Every other collection
                    // is written element by element in the else branch.
                    var rDict = lArg1 as LogoDictionary;
                    if (rDict != null) {
                        var ep = rDict.GetPairEnumerator();
                        while (ep.MoveNext()) {
                            var kvp = ep.Current;
                            string mystr;
                            // Doubles are formatted with Configuration.NumFormat so numbers are
                            // written in the same format the rest of the interpreter uses. Other
                            // values use their own ToString.
                            if (kvp.Value is double)
                            {
                                mystr = ((double) kvp.Value).ToString(Configuration.NumFormat);
                            } else {
                                mystr = kvp.Value.ToString();
                            }
                            // Each pair becomes one line with the key, a single space, then the
                            // value: key x with value 2.5 is written as "x 2.5".
                            writer.WriteLine(kvp.Key + ' ' + mystr);
                        }
                    } else {
                        foreach (object ob in lArg1) {
                            string mystr;
                            var rList = ob as ILogoRCollection;
                            if (rList != null) {
                                mystr = rList.ToString();
                                // For a nested collection, the first and last characters of its
                                // text are dropped, so "[1 2]" is written as "1 2". That is the
                                // form FnReadList wraps in brackets again when reading the file
                                // back.
                                mystr = mystr.Substring(1, mystr.Length - 2);
                            } else if (ob is double) {
                                mystr = ((double) ob).ToString(Configuration.NumFormat);
                            } else {
                                mystr = ob.ToString();
                            }
                            // An empty collection leaves a created but empty file.
                            writer.WriteLine(mystr);
                        }
                    }
                }
                // No output is set, which matches this function's Null output type.
                return true;
            } catch (Exception e) {
                w.Error = e.Message;
                return false;
            }
        }
    }
}
namespace Logos {
    /// <summary>
    /// Logo function that loads an image file through BitmapIO.Factory and outputs it as an image
    /// value.
    /// </summary>
    public sealed class FnReadImage : PredefFunction {
        public FnReadImage() {
            Name = TurtleCmdNames.READIMAGE;
            OutType = LogoExpression.ReturnType.Image;
            var sFName = "fname";
            arguments.Add(new ArgumentDef(sFName, ArgumentType.Required, null));
            ArgMinCount = 1;
            ArgDefCount = 1;
            ArgMaxCount = 1;
            RunFunc = CS_Proc;
        }
        public bool CS_Proc(Workspace w) {
            var vArg1 = w.GetLocalVarVal(0);
            LogoExpression.ProcessPromise(ref vArg1);
            var sArg1 = vArg1 as string;
            if (sArg1 == null) {
                if (vArg1 is double) {
                    sArg1 = ((double)vArg1).ToString(Configuration.NumFormat);
                } else {
                    w.Error = ParserMessages.ExpectedString;
                    return false;
                }
            }
            if (string.IsNullOrWhiteSpace(sArg1)) {
                w.Error = CommonMessages.EmptyString;
                return false;
            }
            sArg1 = Workspace.AddCurrentDir(sArg1);
            // Only a missing file gets the not-found message. A decoding or access failure inside
            // ReadFile is reported by its exception message.
            if (File.Exists(sArg1)) {
                try {
                    w.SetOutput(BitmapIO.Factory.ReadFile(sArg1));
                    return true;
                } catch (Exception e) {
                    w.Error = e.Message;
                    return false;
                }
            } else {
                w.Error = string.Format(CommonMessages.FileNotFound, sArg1);
                return false;
            }
        }
    }
}
namespace Logos {
    /// <summary>
    /// Logo command that saves an image to a file. It takes the image first and the file name
    /// second, and sets no output.
    /// </summary>
    public sealed class FnWriteImage : PredefFunction {
        public FnWriteImage() {
            Name = TurtleCmdNames.WRITEIMAGE;
            OutType = LogoExpression.ReturnType.Null;
            var sImg = "img";
            arguments.Add(new ArgumentDef(sImg, ArgumentType.Required, null));
            var sFName = "fname";
            arguments.Add(new ArgumentDef(sFName, ArgumentType.Required, null));
            ArgMinCount = 2;
            ArgDefCount = 2;
            ArgMaxCount = 2;
            RunFunc = CS_Proc;
        }
        public bool CS_Proc(Workspace w) {
            var vArg1 = w.GetLocalVarVal(0);
            LogoExpression.ProcessPromise(ref vArg1);
            var img1 = vArg1 as LogoImage;
            // The image is validated before the file name, so a bad image is reported even when
            // the name is also invalid.
            if (img1 == null) {
                w.Error = ParserMessages.ExpectedImage;
                return false;
            }
            var vArg2 = w.GetLocalVarVal(1);
            LogoExpression.ProcessPromise(ref vArg2);
            var sArg2 = vArg2 as string;
            if (sArg2 == null) {
                if (vArg2 is double) {
                    sArg2 = ((double)vArg2).ToString(Configuration.NumFormat);
                } else {
                    w.Error = ParserMessages.ExpectedString;
                    return false;
                }
            }
            if (string.IsNullOrWhiteSpace(sArg2)) {
                w.Error = CommonMessages.EmptyString;
                return false;
            }
            sArg2 = Workspace.AddCurrentDir(sArg2);
            try {
                // The boolean returned by SaveFile becomes this command's result. Exceptions from
                // saving are turned into w.Error below.
                return BitmapIO.Factory.SaveFile(sArg2, img1);
            } catch (Exception e) {
                w.Error = e.Message;
                return false;
            }
            
        }
    }
}
namespace Logos {
    /// <summary>
    /// Logo command that stamps an image onto the drawing at a position given as a collection of
    /// two or three numbers. An optional third argument sets the percentage, which defaults to 100.
    /// </summary>
    public sealed class FnStampAt : PredefFunction {
        public FnStampAt() {
            Name = TurtleCmdNames.STAMPAT;
            OutType = LogoExpression.ReturnType.Null;
            // The default for alpha is held as a scanner that has already been run on the text
            // "100". It is stored as the argument's default in its definition.
            var dAlpha = new Scanner();
            dAlpha.Run("100", -1, -1);
            var sPos = "pos";
            arguments.Add(new ArgumentDef(sPos, ArgumentType.Required, null));
            var sImg = "img";
            arguments.Add(new ArgumentDef(sImg, ArgumentType.Required, null));
            var sAlpha = "alpha";
            arguments.Add(new ArgumentDef(sAlpha, ArgumentType.Optional, dAlpha));
            // Two arguments are required and a third is allowed, so alpha may be omitted.
            ArgMinCount = 2;
            ArgDefCount = 2;
            ArgMaxCount = 3;
            RunFunc = CS_Proc;
        }
        /// <summary>
        /// Arguments are checked in the order image, alpha, position, so with several bad arguments
        /// the image error is reported first.
        /// </summary>
        public bool CS_Proc(Workspace w) {
            var vArg2 = w.GetLocalVarVal(1);
            LogoExpression.ProcessPromise(ref vArg2);
            var img = vArg2 as LogoImage;
            if (img == null) {
                w.Error = ParserMessages.ExpectedImage;
                return false;
            }
            var vArg3 = w.GetLocalVarVal(2);
            LogoExpression.ProcessPromise(ref vArg3);
            // perc stays at 100 when the third value is neither a double nor a string.
            double perc = 100;
            if (vArg3 is double) {
                perc = (double) vArg3;
            } else if (vArg3 is string) {
                // A string is parsed as a float with Configuration.NumFormat, so "50" gives 50.
                // This code applies no range limit to the value.
                if (!double.TryParse((string) vArg3, NumberStyles.Float, Configuration.NumFormat, out perc)) {
                    w.Error = ParserMessages.ExpectedNumEquivalent;
                    return false;
                }
            }
            double[] dArg1 = null;
            var vArg1 = w.GetLocalVarVal(0);
            LogoExpression.ProcessPromise(ref vArg1);
            var coll = vArg1 as ILogoRCollection;
            if (coll != null) {
                try {
                    // The collection is converted to an array of doubles, and any exception raised
                    // while converting is reported as the error message.
                    dArg1 = coll.ToVector();
                } catch (Exception e) {
                    w.Error = e.Message;
                    return false;
                }
                // Two numbers are passed as the position for the two-coordinate StampImage call.
                // Three numbers go to the overload that takes a third coordinate value.
                if (dArg1.Length == 2) {
                    w.StampImage(img, perc, dArg1[0], dArg1[1]);
                    return true;
                }
                if (dArg1.Length == 3) {
                    w.StampImage(img, perc, dArg1[0], dArg1[1], dArg1[2]);
                    return true;
                }
                // Any other length fails, with the argument's name and the allowed range "2-3" in
                // the message.
                w.Error = arguments[0].Name + ": " + string.Format(ParserMessages.CollectionLengthError, "2-3");
                return false;
            }
            // A value that is not a collection gives an error that also shows the argument name
            // and the offending value's text.
            w.Error = ParserMessages.ExpectedCollection + Environment.NewLine + "(" + arguments[0].Name + " = " + w.GetLocalVarVal(0) + ")";
            return false;
        }
    }
}
namespace Logos {
    /// <summary>
    /// Event data for the end of a run. It carries the run exception, if any, and the object that
    /// started the run, which is null when none is given.
    /// </summary>
    public sealed class ExecutionDoneEventArgs : EventArgs {
        public LogoRunException Exception {
            get; private set;
        }
        public bool Successful {
            // Successful is computed from Exception on every read, so a run counts as successful
            // exactly when no exception was stored.
            get { return Exception == null; }
        }
        public object LaunchedFrom {
            get; private set;
        }
        public ExecutionDoneEventArgs(LogoRunException runExc, object uiSender = null) {
            Exception = runExc;
            LaunchedFrom = uiSender;
        }
    }
}
namespace Logos {
    /// <summary>
    /// Event data for a turtle being added or removed. It carries the turtle control, an integer
    /// count and whether this was an addition or a removal.
    /// </summary>
    public sealed class TurtleAddRemoveEventArgs : EventArgs {
        public enum EventMode {
            Add, Remove
        }
        public EventMode Mode {
            get; private set;
        }
        public TurtleControl TCtrl {
            get; private set;
        }
        public int TurtleCount {
            get; private set;
        }
        public TurtleAddRemoveEventArgs(TurtleControl tCtrl, int c, EventMode m) {
            TCtrl = tCtrl;
            TurtleCount = c;
            Mode = m;
        }
    }
}
namespace Logos {
    /// <summary>
    /// Event data for a change of turtle. It carries the previous turtle control and a Reset flag
    /// that is false unless the caller passes true.
    /// </summary>
    public sealed class TurtleChangedEventArgs : EventArgs {
        public TurtleControl Previous {
            get; private set;
        }
        public bool Reset {
            get; private set;
        }
        public TurtleChangedEventArgs(TurtleControl tPrev, bool reset = false) {
            Previous = tPrev;
            Reset = reset;
        }
    }
}
namespace Logos {
    /// <summary>
    /// Event data holding a single name string supplied when the event is raised.
    /// </summary>
    public sealed class NameChangedEventArgs : EventArgs {
        public string Name {
            get; private set;
        }
        public NameChangedEventArgs(string name) {
            Name = name;
        }
    }
}
namespace Logos {
    using System;

    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    // This class was auto-generated by the StronglyTypedResourceBuilder
    // class via a tool like ResGen or Visual Studio.
    // To add or remove a member, edit your .ResX file then rerun ResGen
    // with the /str option, or rebuild your VS project.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class TurtleCtrlNames {
        
        /// <summary>
        /// Cached resource manager, created on the first read of ResourceManager and reused
        /// afterwards.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// When left null, ResourceManager.GetString uses the current thread's UI culture for each
        /// lookup.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal TurtleCtrlNames() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                // Creation has no lock, so simultaneous first calls may each build a manager, and
                // the last assignment is the one kept.
                if (object.ReferenceEquals(resourceMan, null)) {
                    // Strings are looked up in the resource set named "Logos.TurtleCtrlNames",
                    // which is embedded in this class's own assembly.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Logos.TurtleCtrlNames", typeof(TurtleCtrlNames).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                // Setting Culture changes the language for every later lookup made through this
                // class.
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The current turtle can not be deleted..
        /// </summary>
        internal static string CurrentTurtleNotDeleted {
            get {
                // Each property does a fresh lookup by key on every read, and GetString returns
                // null if the key is missing from the resources.
                return ResourceManager.GetString("CurrentTurtleNotDeleted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A namespace can not be usred as the parent turtle..
        /// </summary>
        internal static string ExpectedParent {
            get {
                return ResourceManager.GetString("ExpectedParent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The name of the first turtle can not be changed..
        /// </summary>
        internal static string FirstTurtleName {
            get {
                return ResourceManager.GetString("FirstTurtleName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Turtle creation error..
        /// </summary>
        internal static string InternalError {
            get {
                return ResourceManager.GetString("InternalError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The first turtle must be a root package or namespace..
        /// </summary>
        internal static string NoParentOfFirst {
            get {
                return ResourceManager.GetString("NoParentOfFirst", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The turtle &apos;{0}&apos; already exists..
        /// </summary>
        internal static string TurtleAlreadyExists {
            get {
                // The looked-up text contains a {0} placeholder for a turtle name, so it must be
                // passed through string.Format before display.
                return ResourceManager.GetString("TurtleAlreadyExists", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A turtle cannot ask itself..
        /// </summary>
        internal static string TurtleAskMyself {
            get {
                return ResourceManager.GetString("TurtleAskMyself", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The execution was cancelled by the user..
        /// </summary>
        internal static string TurtleCancelled {
            get {
                return ResourceManager.GetString("TurtleCancelled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Some turtle creation error occurred..
        /// </summary>
        internal static string TurtleCreationError {
            get {
                return ResourceManager.GetString("TurtleCreationError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Neither the turtle nor its namespace would be changed..
        /// </summary>
        internal static string TurtleNameNotChanged {
            get {
                return ResourceManager.GetString("TurtleNameNotChanged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The turtle &apos;{0}&apos; would not be changed..
        /// </summary>
        internal static string TurtleNotChanged {
            get {
                // This text also has a {0} placeholder for the turtle name and must be formatted
                // before use.
                return ResourceManager.GetString("TurtleNotChanged", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The turtle &apos;{0}&apos; does not exist..
        /// </summary>
        internal static string TurtleNotFound {
            get {
                // This text has a {0} placeholder for the turtle name that was not found.
                return ResourceManager.GetString("TurtleNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Execution stopped..
        /// </summary>
        internal static string TurtleStopped {
            get {
                return ResourceManager.GetString("TurtleStopped", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A turtle can not wait for itself to run commands..
        /// </summary>
        internal static string TurtleWaitMyself {
            get {
                return ResourceManager.GetString("TurtleWaitMyself", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Definition stopped..
        /// </summary>
        internal static string WordStopped {
            get {
                // Looked up like the other messages, using the key WordStopped and the current
                // resourceCulture.
                return ResourceManager.GetString("WordStopped", resourceCulture);
            }
        }
    }
}
