/*
 * Implements the Logo predicate that reports whether a file exists. The constructor registers one
 * required argument and binds CS_Proc as the runner. CS_Proc reads that argument from local slot
 * 0, resolves any promise, turns a number into text and sets a boolean output.
 */
using System;
using System.IO;
using Logos.Expressions;

namespace Logos
{
    public sealed class FnFileExists : PredefFunction
    {
        // --------------------------------------------
        public FnFileExists()
            : base()
        {
            Name = TurtleCmdNames.FILEP;
            OutType = LogoExpression.ReturnType.Bool;
            //
            string arg0Name = "fname";
            //
            arguments.Add(new ArgumentDef(arg0Name));
            //
            ArgMinCount = 1;
            ArgDefCount = 1;
            ArgMaxCount = 1;
            RunFunc = CS_Proc;
        }
        

        // --------------------------------------------
        // Procedure - CS implementation
        //
        public bool CS_Proc(Workspace w)
        {
            object fnameState = w.GetLocalVarVal(0);
            //
            LogoExpression.ProcessPromise(ref fnameState);

            string fileName = fnameState as string;

            if (fileName == null)
            {
                // A number is accepted as a file name by formatting it with the configured number
                // format; any other non-string value fails with an expected-string error.
                if (fnameState is double)
                    fileName = ((double) fnameState).ToString(Configuration.NumFormat);
                else
                {
                    w.Error = ParserMessages.ExpectedString;
                    return false;
                }
            }

            // A blank or whitespace-only name outputs false without asking the file system.
            if (String.IsNullOrWhiteSpace(fileName))
            {
                w.SetOutput(false);
                return true;
            }

            fileName = Workspace.AddCurrentDir(fileName);
            
            w.SetOutput(File.Exists(fileName));

            return true;
        }
    }
}
