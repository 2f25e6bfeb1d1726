/*
 * Implements PRINT. The first argument is required, and any further arguments are gathered into a
 * rest list. CS_Proc resolves the promise on each value and formats numbers with the configured
 * number format. It joins everything with single spaces and passes the finished line to the
 * workspace's text output in one call.
 */
using Logos.Expressions;
//

namespace Logos
{
    public sealed class FnPrint : PredefFunction
    {
        // --------------------------------------------
        public FnPrint()
            : base()
        {
            Name = TurtleCmdNames.PRINT;
            //
            string arg0Name = "arg1";
            string arg1Name = "rest";
            //
            arguments.Add(new ArgumentDef(arg0Name));
            // The rest argument collects every extra argument into a LogoList in local slot 1,
            // which is why ArgMaxCount is int.MaxValue.
            arguments.Add(new ArgumentDef(arg1Name, ArgumentType.Rest));
            //
            ArgMinCount = 1;
            ArgDefCount = 1;
            ArgMaxCount = int.MaxValue;
            RunFunc = CS_Proc;
        }
        

        // --------------------------------------------
        // Procedure - CS implementation
        //
        public bool CS_Proc(Workspace w)
        {
            object outstr = w.GetLocalVarVal(0);
            //
            LogoExpression.ProcessPromise(ref outstr);
            if (outstr == null) { w.Error = ParserMessages.ExpectedValue; return false; } // a failed ASK: its Promise has no value

            string printedValue;

            if (outstr is double)
                printedValue = ((double) outstr).ToString(Configuration.NumFormat);
            else
                printedValue = outstr.ToString();

            // Extra values are appended in order with one space before each, so three arguments a,
            // b and c print as "a b c".
            LogoList rest = w.GetLocalVarVal(1) as LogoList;
            //
            if ((rest != null) && (rest.Count > 0))
            {
                foreach (object o in rest)
                {
                    outstr = o;
                    LogoExpression.ProcessPromise(ref outstr);
                    // A null item after promise resolution aborts the whole command before
                    // anything is output, even if earlier items were valid.
                    if (outstr == null) { w.Error = ParserMessages.ExpectedValue; return false; }

                    if (outstr is double)
                        printedValue += ' ' + ((double) outstr).ToString(Configuration.NumFormat);
                    else
                        printedValue += ' ' + outstr.ToString();
                }
            }

            // Text reaches the output only once the whole line has been built.
            w.OnTextOutput(printedValue);

            return true;
        }
    }
}
