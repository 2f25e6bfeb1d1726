using System;
using System.Collections.Generic;
using System.Linq;
using Logos.Functions;

namespace Logos
{
    /// <summary>
    /// Base class for storing the whole object information.
    /// Abstract or too general, but gives the possibility of inheritance of different objects.
    /// The Workspace class gives direct access to all the data needed.
    /// Has access to all the primitives in Logos
    /// </summary>
    public class LogoObject : Function, ILogoObject, IDisposable
    {
        #region logical attributes and constructors

        /// <summary>
        /// Not the same as function stack in workspace - this is the parent in composite logical structure - e.g. nested functions
        /// </summary>
        public LogoObject ParentInstance { get; private set; }

        public Workspace W { get; protected set; }

        /// <summary>
        /// With a null parent, ParentInstance stays null and nothing is registered; otherwise the
        /// nearest LogoObject up the chain becomes the parent instance.
        /// </summary>
        public LogoObject(TokenQueue scan, Function parent)
            : base(scan, parent)
        {
            // find the nearest instance/turtle/local parent through the chain of parents
            if (parent != null)
            {
                Function ps = parent;
                this.ParentInstance = ps as LogoObject;
                // The walk stops at the first LogoObject, or when a Parent is not a Function,
                // which ends the chain with a null ParentInstance.
                while (this.ParentInstance == null && ps != null)
                {
                    ps = ps.Parent as Function;
                    this.ParentInstance = ps as LogoObject;
                }
                // Each registration is undone only in Dispose, so an object that is never disposed
                // stays in its parent's child list.
                if (this.ParentInstance != null) this.ParentInstance.RegisterChild(this);
            }
        }

        /// <summary>
        /// This removes only the link to the parent instance; overrides that own more, like Turtle,
        /// must still call this base version.
        /// </summary>
        public virtual void Dispose()
        {
            // unregister from parent block if it is defined...
            if (this.ParentInstance != null) this.ParentInstance.RemoveChild(this);
        }

        #endregion

        #region execution


        /// <summary>
        /// Updates the virtual table when a new entry for function with hash was added and derived objects exist.
        /// </summary>
        /// <param name="f">Function to update virtual table</param>
        public VTEntry UpdateVTable(Function f)
        {
            // only do this if the local instance has been updated
            if (this.W.VirtualFunctions.UpdateLocal(f))
            {
                (f.Parent as Function)?.UpdateDerivedVTables(f);
                // only return the entry if it is a call of THIS function which overrides the base class.
                return W.VirtualFunctions[f.Hash];
            }
            // Null means the workspace entry was not updated locally, and derived tables were left
            // unchanged.
            return null;
        }

        public void RemoveFromVTable(Function f)
        {
            // The workspace table is updated before the derived tables of the owning function, the
            // same order as in UpdateVTable.
            W.VirtualFunctions.Remove(f, false);
            (f.Parent as Function)?.RemoveFromDerivedVTables(f);
        }

        /// <summary>
        /// Error state is cleared first so that a message from an earlier run is never reported for
        /// this one; arguments are bound as locals before the code runs.
        /// </summary>
        public bool Execute(LogoList code, object[] arguments, out object result, string[] names = null)
        {
            this.W.Exception = null;
            this.W.Error = string.Empty;
            result = null;
            // set variables initially if not done yet
            if (arguments != null && arguments.Length > 0)
            {
                int origin = 0;
                // use the default names for parameters
                if (names == null)
                {
                    names = defArgNames;
                    // With default names, argument i binds to names[i + origin]; with origin 1,
                    // the first argument goes to names[1].
                    origin = Configuration.DefOriginValue;
                }
                // Too few names fails before any variable is set, so no partial binding is left
                // behind.
                if (names.Length < arguments.Length)
                {
                    result = null;
                    this.W.Error = FunctionMessages.FuncExecutionFailed;
                    return false;
                }
                for (int i = 0; i < arguments.Length; i++) this.W.SetLocalVariable(names[i + origin], arguments[i]);
            }
            // Passing true asks for the result; the overloads below pass false and discard it.
            return code.ExecuteCode(this.W, true, out result);
        }

        /// <summary>
        /// Binds arguments exactly as the overload above, but reports only success and drops any
        /// result.
        /// </summary>
        public bool Execute(LogoList code, object[] arguments, string[] names = null)
        {
            this.W.Exception = null;
            this.W.Error = string.Empty;
            // set variables initially if not done yet
            if (arguments != null && arguments.Length > 0)
            {
                int origin = 0;
                // use the default names for parameters
                if (names == null)
                {
                    names = defArgNames;
                    origin = Configuration.DefOriginValue;
                }
                if (names.Length < arguments.Length)
                {
                    this.W.Error = FunctionMessages.FuncExecutionFailed;
                    return false;
                }
                for (int i = 0; i < arguments.Length; i++) this.W.SetLocalVariable(names[i + origin], arguments[i]);
            }
            object foo;
            return code.ExecuteCode(this.W, false, out foo);
        }

        /// <summary>
        /// Same argument binding, but the code runs through ExecuteAnonymous instead of
        /// ExecuteCode.
        /// </summary>
        public bool ExecuteAnonymous(LogoList code, object[] arguments, string[] names = null)
        {
            this.W.Exception = null;
            this.W.Error = string.Empty;
            // set variables initially if not done yet
            if (arguments != null && arguments.Length > 0)
            {
                int origin = 0;
                // use the default names for parameters
                if (names == null)
                {
                    names = defArgNames;
                    origin = Configuration.DefOriginValue;
                }
                if (names.Length < arguments.Length)
                {
                    this.W.Error = FunctionMessages.FuncExecutionFailed;
                    return false;
                }
                for (int i = 0; i < arguments.Length; i++) this.W.SetLocalVariable(names[i + origin], arguments[i]);
            }
            object foo;
            return code.ExecuteAnonymous(this.W, false, out foo);
        }

        /// <summary>
        /// reflection info on this class' method - Execute(Function f, object[] obj)
        /// </summary>
        public static readonly System.Reflection.MethodInfo m_Execute_Fn_obj = typeof(LogoObject).GetMethod("Execute", new Type[] { typeof(Function), typeof(object[]) });

        /// <summary>
        /// Function execution with P# syntax
        /// Gives a reference to workspace and executes the function f
        /// </summary>
        /// <param name="f"></param>
        /// <param name="arguments"></param>
        /// <returns></returns>
        public bool Execute(Function f, object[] arguments)
        {
            // nextArg is the index of the next unconsumed argument; definitions are walked in
            // declared order, so required ones are filled first.
            int nextArg = 0;
            int maxargs = f.ArgMaxCount;
            int numOfArgs = arguments.Length;
            /* This part processes variable and optional arguments in correct order (as they are defined) 
             * Initially defined, required arguments are not processed via branching below. */
            for (int i = 0; i < f.Args.Count; i++)
            {
                ArgumentDef ad = f.Args[i]; // just an alias

                // variable arguments are single or optional arguments following required ones
                // assign the rest of the defined arguments by using data from provided array.
                if (ad.Class == ArgumentType.Required || (ad.Class == ArgumentType.Optional && nextArg < numOfArgs))
                {
                    // A required argument beyond ArgMaxCount or beyond the supplied count fails
                    // with ArgExpected.
                    if (nextArg < maxargs && nextArg < numOfArgs)
                    {
                        W.PutLocalVariable(ad.Name, ad.Hash, arguments[nextArg]);
                        nextArg++;
                    }
                    // there is a variable without assigned value, since variables are only listed as the last arguments.
                    else
                    {
                        this.W.Error = FunctionMessages.ArgExpected;
                        return false;
                    }
                }
                // is there an optional argument without value? substitute it by executing the provided code.
                else if (ad.Class == ArgumentType.Optional && nextArg >= numOfArgs)
                {
                    // The default value comes from running the definition's own code; non-Logo
                    // exceptions are wrapped so that W.Exception is always a LogoRunException.
                    try { this.W.PutLocalVariable(ad.Name, ad.Hash, ad.Execute(this.W)); }
                    catch (LogoRunException ex) { this.W.Exception = ex; this.W.Error = ex.Message; return false; }
                    catch (Exception ex) { this.W.Exception = new LogoRunException(ParserMessages.RuntimeError, ex); this.W.Error = ex.Message; return false; }
                }
                // rest will be re-written as available until they end.
                else if (ad.Class == ArgumentType.Rest)
                {
                    LogoList args = new LogoList();
                    for (; nextArg < numOfArgs; nextArg++) args.AddLast(arguments[nextArg]);
                    this.W.PutLocalVariable(ad.Name, ad.Hash, args);
                    // Rest takes every remaining argument, possibly none as an empty list, and
                    // ends the walk, so definitions after it are never bound.
                    break;
                }
                // something went wrong
                else
                {
                    // Reached only for a definition class not handled above.
                    this.W.Error = ParserMessages.RuntimeError;
                    return false;
                }
            }
            // Finally check if all the required elements have been processed.
            if (nextArg == numOfArgs)
            {
                // The function body runs only when every supplied argument was consumed; its
                // exceptions become W.Exception and W.Error instead of propagating.
                try { return f.Execute(this.W); }
                catch (LogoRunException ex) { this.W.Exception = ex; this.W.Error = ex.Message; return false; }
                catch (Exception ex) { this.W.Exception = new LogoRunException(ParserMessages.RuntimeError, ex); this.W.Error = ex.Message; return false; }
            }
            else
            {
                // Leftover arguments fail here; three arguments for two Required definitions and
                // no Rest leave nextArg at 2, not 3.
                this.W.Error = FunctionMessages.ArgError;
                return false;
            }
        }

        /// <summary>
        /// Function execution with extra arguments
        /// </summary>
        /// <param name="todo"></param>
        /// <param name="arguments"></param>
        /// <returns></returns>
        public object Execute(FunctionTask todo, object[] arguments)
        {
            // Unlike the other overloads, a call marked OnlyOnRemoteObject throws instead of
            // returning false.
            if (!todo.CallMode.HasFlag(MemberCallMode.OnlyOnRemoteObject)) return todo.F(this.W, arguments);
            else throw new LogoRunException(ParserMessages.OperationNotSupported, null);
        }

        /// <summary>
        /// Action execution with extra arguments
        /// </summary>
        /// <param name="todo"></param>
        /// <param name="arguments"></param>
        public void Execute(ActionTask todo, object[] arguments)
        {
            // Same flag rule as the FunctionTask overload, with no result.
            if (!todo.CallMode.HasFlag(MemberCallMode.OnlyOnRemoteObject)) todo.A(this.W, arguments);
            else throw new LogoRunException(ParserMessages.OperationNotSupported, null);
        }

        #endregion
    }

}
