// Die Fehlermeldungen der Logolaufzeit, aus denen man Tokens extrahieren kann!?
using System;
using System.Reflection;

namespace Logos
{
    public sealed class LogoRunException : Exception {

        // token vom Typ Token, falls !null, dann einzelner Token oder 
        // falls firstT und lastT !null, die Tokengröße des Quellcodebereichs
        public Token FirstToken { get; private set; }
        public Token LastToken  { get; private set; }

        #region Constructors

        public LogoRunException(Token firstT, Token lastT, string msg) : base(msg) {
            // Stores new Token instances built from the arguments, not the passed references; a
            // null argument stays null.
            if (firstT != null) this.FirstToken = new Token(firstT); else this.FirstToken = null;
            if (lastT  != null) this.LastToken  = new Token(lastT ); else this.LastToken  = null;
        }

        public LogoRunException(Token firstT, Token lastT, string msg, System.Exception inner) : base(msg, inner) {
            if (firstT != null) this.FirstToken = new Token(firstT); else this.FirstToken = null;
            if (lastT  != null) this.LastToken  = new Token(lastT ); else this.LastToken  = null;
        }

        // hat die Aufgabe bestehende LogoRunExceptions einzufangen,
        // dabei verbirgt die erhaltene LogoRunException LogoRunExceptions der niedrigeren Ebenen!
        public LogoRunException(string msg, System.Exception inner = null) : base(msg, inner) {
            // Takes the tokens of a wrapped LogoRunException, so the source range of the innermost
            // error survives each level of wrapping. Any other inner leaves both tokens null.
            var tmp = inner as LogoRunException;
            if (tmp != null) {
                this.FirstToken = tmp.FirstToken; 
                this.LastToken  = tmp.LastToken;
            } else {
                this.FirstToken = null;
                this.LastToken  = null;
            }
        }

        public string FullMessage
        {
            get {
                var exInner = InnerException as LogoRunException;
                // Follows the chain of LogoRunExceptions recursively. The first inner exception of
                // another type adds only its own Message and ends the chain.
                if (exInner != null) return this.Message + Environment.NewLine + exInner.FullMessage;
                if (InnerException != null) return this.Message + Environment.NewLine + InnerException.Message;
                return this.Message;
            }
        }

        #endregion

        // RuntimeMessage-Überladung
        public static readonly ConstructorInfo c_Token_Token_str 
            = typeof(LogoRunException).GetConstructor(new Type[] { typeof(Token), typeof(Token), typeof(string) }); // lexeme und msg

        /// <summary>
        /// Both fields are looked up once by parameter types, and GetConstructor yields null if
        /// those types stop matching a constructor above.
        /// </summary>
        public static readonly ConstructorInfo c_Token_Token_str_Exc 
            = typeof(LogoRunException).GetConstructor(new Type[] { typeof(Token), typeof(Token), typeof(string), typeof(Exception) }); // lexeme und msg

    } // ENDE RuntimeMessage

    // ein Systemwert wurde beim Setzen begrenzt, Value ist der begrenzte Wert
    public sealed class ValueLimitedException : Exception {

        public string Name  { get; private set; }
        public object Value { get; private set; }

        /// <summary>
        /// The message is just the name; Value carries the limited value.
        /// </summary>
        public ValueLimitedException(string name, object value) : base(name) {
            this.Name  = name;
            this.Value = value;
        }
    }
} // ENDE Namespace
