/*
 * Implements two commands that colour a single point, chosen by the constructor's blend flag. With
 * blend the command is registered as PUTPOINTAT, otherwise as SETPOINTAT, and the flag is passed
 * on to Workspace.SetPoint. CS_Proc resolves colour and alpha first, then the position, which must
 * be a collection of two or three coordinates. A count of two selects the two-coordinate SetPoint
 * overload and three selects the three-coordinate one. Any other count, a non-collection position,
 * an unparsable alpha string or an exception sets w.Error and returns false.
 */
using System;
using System.Globalization;
using Logos.Expressions;
//

namespace Logos
{
    public sealed class FnSetPointAt : PredefFunction
    {
        /// <summary>
        /// Fixed at construction; the two command names share this class and differ only in this
        /// flag.
        /// </summary>
        public bool Blend { get; private set; }

        // --------------------------------------------
        public FnSetPointAt(bool blend = false)
            : base()
        {
            Blend = blend;

            if (blend)
                Name = TurtleCmdNames.PUTPOINTAT;
            else
                Name = TurtleCmdNames.SETPOINTAT;

            OutType = LogoExpression.ReturnType.Null;

            // Create default value for alpha
            //
            Scanner sc = new Scanner();
            sc.Run("100");

            string arg0Name = "pos";
            string arg1Name = "color";
            string arg2Name = "alpha";
            //
            arguments.Add(new ArgumentDef(arg0Name));
            arguments.Add(new ArgumentDef(arg1Name));
            arguments.Add(new ArgumentDef(arg2Name, ArgumentType.Optional, sc));
            //
            ArgMinCount = 2;
            ArgDefCount = 2;
            ArgMaxCount = 3;
            RunFunc = CS_Proc;
        }
        
        
        // --------------------------------------------
        // Procedure - CS implementation
        //
        public bool CS_Proc(Workspace w)
        {
            object colState = w.GetLocalVarVal(1);
            object alpState = w.GetLocalVarVal(2);
            //
            LogoExpression.ProcessPromise(ref colState);
            LogoExpression.ProcessPromise(ref alpState);

            // Alpha defaults to 100, and a value that is neither a number nor a string keeps it. A
            // string must parse with the configured number format.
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
                
            object newpos = w.GetLocalVarVal(0);
            LogoExpression.ProcessPromise(ref newpos);
 
            ILogoRCollection crdst = newpos as ILogoRCollection;
            if (crdst == null)
            {
                // The message adds the argument name and the raw value from slot 0 in parentheses,
                // for example "(pos = ...)".
                w.Error = ParserMessages.ExpectedCollection + Environment.NewLine + '(' + arguments[0].Name +
                          " = " + w.GetLocalVarVal(0).ToString() + ')';
                return false;
            }

            // Coordinate reads happen inside the try, so any exception from ItemAsDouble or
            // SetPoint is reported through w.Error.
            if (crdst.Count == 2)
            {
                try
                {
                    w.SetPoint(colState, alp, crdst.ItemAsDouble(0), crdst.ItemAsDouble(1), Blend);
                    return true;
                }
                catch(Exception e)
                {
                    w.Error = e.Message;
                    return false;
                }
            }

            if (crdst.Count == 3)
            {
                try
                {
                    w.SetPoint(colState, alp, crdst.ItemAsDouble(0), crdst.ItemAsDouble(1), crdst.ItemAsDouble(2), Blend);
                    return true;
                }
                catch(Exception e)
                {
                    w.Error = e.Message;
                    return false;
                }
            }

            // Reached for any count other than 2 or 3, such as a four-item list; the message names
            // the accepted range "2-3".
            w.Error = arguments[0].Name + ": " + String.Format(ParserMessages.CollectionLengthError, "2-3");
            return false;
        }
    }
}
