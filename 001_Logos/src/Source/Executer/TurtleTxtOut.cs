using System;

namespace Logos
{
	/// <summary>
	/// a class to implement <see cref="ITurtleTxtOut"/> interface, to receive <c>Workspace</c> class events <see cref="Workspace.TxtOutput"/>, <see cref="Workspace.ClearAll"/>
	/// </summary>
    public sealed class TurtleConsoleOut : ITurtleTxtOut
    {
    	///<summary>whether to set the focus to the owner txt. no use here</summary>
        public bool AutoActivate {get; set;}
    	///<summary><c>Workspace.TxtOutput</c> event sink</summary>
        public void WriteLine(object sender, TextOutputEventArgs e)
        {Console.WriteLine(e.Message);}
    	///<summary><c>Workspace.TxtOutput</c> event sink</summary>
        public void Write(object sender, TextOutputEventArgs e)
        {Console.Write(e.Message);}
    	///<summary><c>Workspace.ClearAll</c> event sink</summary>
        public void ClearAll(){}
    }
}
