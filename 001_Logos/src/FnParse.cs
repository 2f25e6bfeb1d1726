/*
 * Registers a one-argument Logo function that outputs a list of the whitespace-separated pieces of
 * its input. The constructor sets the name, the list output type and the argument limits, and
 * wires CS_Proc as the run routine. CS_Proc reads argument 0, resolves any promise, turns the
 * value into text, splits it and sets the output list.
 */
using System;
using Logos.Expressions;
//

namespace Logos
{
    public sealed class FnParse : PredefFunction
    {
        // --------------------------------------------
        public FnParse()
            : base()
        {
            Name = TurtleCmdNames.PARSE;
            OutType = LogoExpression.ReturnType.List;
            //
            string arg0Name = "word";
            //
            arguments.Add(new ArgumentDef(arg0Name));
            //
            ArgMinCount = 1;
            // Min, default and max are all 1, so exactly one argument is accepted.
            ArgDefCount = 1;
            ArgMaxCount = 1;
            RunFunc = CS_Proc;
        }
        

        // --------------------------------------------
        // Procedure - CS implementation
        //
        public bool CS_Proc(Workspace w)
        {
            object word = w.GetLocalVarVal(0);
            //
            LogoExpression.ProcessPromise(ref word);
            if (word == null) { w.Error = ParserMessages.ExpectedValue; return false; } // a failed ASK: its Promise has no value

            string strWord = word as string;

            if (strWord == null)
            {
                // Doubles are formatted with Configuration.NumFormat, and other non-strings go
                // through ToString.
                if (word is double)
                    strWord = ((double) word).ToString(Configuration.NumFormat);
                else
                    strWord = word.ToString();
            }

            // RemoveEmptyEntries collapses runs of whitespace: "a  b" gives [a, b], and
            // all-whitespace input gives an empty list.
            string[] split = strWord.Split(Symbols.Whitespaces, StringSplitOptions.RemoveEmptyEntries);
            LogoList res = new LogoList();

            foreach (string s in split)
                res.AddLast(s);

            // Returning true reports success, while the null path above returns false with w.Error
            // set.
            w.SetOutput(res);

            return true;
        }
    }
}
