// Fehlermeldungen aus dem Compiler
using System;

namespace Logos
{
    public sealed class LogoCompilerException : Exception {
        // die Position wird aufgegliedert in Codestring und Fehlermeldung

        public string Code { get; private set; }
        public string Error { get; private set; }

        /// <summary>
        /// Message gets the position prefix, e.g. "pos: msg", while Error keeps only msg.
        /// </summary>
        public LogoCompilerException(string pos, string msg, string c) : base(pos + ": " + msg) {
            this.Error= msg;
            this.Code = c;
        }

        public LogoCompilerException(string msg, string c) : base(msg) {
            this.Error = msg;
            this.Code = c;
        }
        /// <summary>
        /// Code is empty here.
        /// </summary>
        public LogoCompilerException(string msg) : this(msg, string.Empty) { }
    } // ENDE LogoCompilerMessage
} // ENDE NAMESPACE
