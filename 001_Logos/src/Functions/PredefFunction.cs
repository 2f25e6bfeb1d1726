/*
 * Base for built-in functions implemented in C#. It marks the Function as compiled, non-virtual
 * and system, with no expression body. It also keeps documentation lines that ToString prefixes to
 * the base text.
 */
using System;
using System.Collections.Generic;
//
using Logos.Functions;

namespace Logos
{
	public class PredefFunction : Function
    {
        /// <summary>
        /// Starts with the documentation header; derived classes can append further lines.
        /// </summary>
        protected readonly List<string> doc = new List<string>();

        // --------------------------------------------
        public PredefFunction()
            : base(0, null)
        {
            doc.Add(FunctionMessages.FuncDocumentationHeader);

            expression = null;
            IsCompiled = true;
            IsVirtual  = false;
            IsSystem   = true;
        }

        // --------------------------------------------
        public override string ToString()
        {
            // Each line becomes "; " plus the line and a newline, so a header H gives "; H"
            // followed by base.ToString().
            string res = string.Empty;

            foreach (string s in doc)
                res += "; " + s + Environment.NewLine;

            return res + base.ToString();
        }
    }
}
