using System;
using System.Linq;

namespace Logos
{
    /// <summary>
    /// LOGOS language destination class given by distinct workspace and all the attributes. It is the actual
    /// stored representation of the object.
    /// </summary>
    public sealed class Turtle : LogoObject
    {
        #region associations

        /// <summary>
        /// Turtle external methods collection: translation from conventional Logo turtle to drawing library.
        /// Controls local store of drawings.
        /// </summary>
        public TurtleControl Ctrl { get; private set; }

        #endregion

        #region object factory

        /// <summary>
        /// Only the name and hash change, through SetNameHash; the workspace and body stay as they
        /// are.
        /// </summary>
        public void RenameTo(String name, Int32 hash)
        {
            this.SetNameHash(name, hash);
        }
        #endregion

        #region execution


        /// <summary>
        /// Commands object requires turtle control
        /// </summary>
        /// <param name="scan"></param>
        /// <param name="tCtrl"></param>
        /// <param name="txt"></param>
        /// <param name="grfx"></param>
        /// <param name="err"></param>
        /// <param name="parent"></param>
        public Turtle(TokenQueue scan, TurtleControl tCtrl = null, ITurtleTxtOut txt = null, ITurtleGrfxInOut grfx = null, ITurtleTxtOut err = null, Function parent = null)
            : base(scan, parent)
        {
            this.Ctrl = tCtrl;
            // The turtle owns this workspace, with itself as owner; Dispose disposes it after
            // unregistering.
            this.W = new Workspace(this, txt, grfx, err);
            // A turtle takes no arguments, so all three counts are zero.
            this.ArgMinCount = 0;   // implicit sense
            this.ArgDefCount = 0;   // no variable extra args
            this.ArgMaxCount = 0;

            // amend the parser's proper stack
            this.stateStack.Pop();
            // The top parser state is swapped for FnBody before StreamBody, so the token queue is
            // streamed as a function body.
            this.stateStack.Push(Parser.State.FnBody);
            this.StreamBody();
        }

        /// <summary>
        /// When closing/loading - shut down the workspace with all the stacks.
        /// </summary>
        public override void Dispose()
        {
            // The parent link is removed before the workspace is torn down.
            base.Dispose();
            this.W.Dispose();
        }

        /// <summary>
        /// Wrapper method for executing obtained code. Initializes the workspace thus cleaning it before each execution start.
        /// </summary>
        /// <returns></returns>
        public bool Execute()
        {
            this.W.Exception = null;
            this.W.Error = String.Empty;
            // Error is cleared first, so the empty check below keeps a message set during the run;
            // a LogoRunException leaves Error untouched.
            try { return Execute(this.W); }
            catch (LogoRunException ex) { this.W.Exception = ex; return false; }
            catch (Exception ex)
            {
                if (this.W.Error == string.Empty) this.W.Error = ex.Message;
                return false;
            }

        }

        /// <summary>
        /// Can run the previously streamed commands and functions in the body.
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public bool Execute(Filter code)
        {
            // The compile result is stored as W.Error; a default CancellationToken is never
            // cancelled, so compilation always runs to the end.
            this.W.Error = CompileBody(code, new System.Threading.CancellationToken());
            return this.IsCorrect ? this.Execute() : false;
        }

        #endregion
    }

}
