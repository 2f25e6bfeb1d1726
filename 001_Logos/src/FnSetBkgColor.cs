/*
 * Implements the command that sets the turtle background colour. The constructor declares a
 * required colour and an optional alpha whose default comes from a Scanner run over "100". CS_Proc
 * resolves both arguments, derives a numeric alpha and asks the workspace's colour table to build
 * the colour. Any exception from that step becomes a workspace error.
 */
using System;
using System.Globalization;
using Logos.Expressions;
//

namespace Logos
{
    public sealed class FnSetBkgColor : PredefFunction
    {
        // --------------------------------------------
        public FnSetBkgColor()
            : base()
        {
            Name = TurtleCmdNames.SETBACKGROUND;
            OutType = LogoExpression.ReturnType.Null;

            // Create default value for alpha
            //
            Scanner sc = new Scanner();
            sc.Run("100");

            // Arguments
            //
            string arg0Name = "color";
            string arg1Name = "alpha";
            //
            arguments.Add(new ArgumentDef(arg0Name));
            arguments.Add(new ArgumentDef(arg1Name, ArgumentType.Optional, sc));
            //
            ArgMinCount = 1;
            ArgDefCount = 1;
            ArgMaxCount = 2;
            RunFunc = CS_Proc;
        }


        // --------------------------------------------
        // Procedure - CS implementation
        //
        public bool CS_Proc(Workspace w)
        {
            object colState = w.GetLocalVarVal(0);
            object alpState = w.GetLocalVarVal(1);
            //
            LogoExpression.ProcessPromise(ref colState);
            LogoExpression.ProcessPromise(ref alpState);

            // Alpha starts at 100, so a value that is neither a number nor a string keeps that
            // default instead of failing. A string such as "50" must parse with the configured
            // number format, or the command fails.
            double alp = 100;

            if (alpState is double)
                alp = (double) alpState;
            else if (alpState is string)
            {
                if ( ! double.TryParse(alpState as string, NumberStyles.Float, Configuration.NumFormat, out alp) )
                {
                    w.Error = ParserMessages.ExpectedNumEquivalent;
                    return false;
                }
            }
                
            
            // Whatever FromResult throws is caught here; its message becomes w.Error and the
            // command returns false without changing the background.
            try
            {
                w.TurtleBkgColor = w.TurtleColors.FromResult(colState, alp);
            }
            catch(Exception e)
            {
                w.Error = e.Message;
                return false;
            }

            return true;
        }
    }
}
