namespace Logos.Expressions
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class TurtleCmdNames
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal TurtleCmdNames()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Logos.Expressions.TurtleCmdNames", typeof(TurtleCmdNames).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        public static string ALIGNH { get { return ResourceManager.GetString("ALIGNH", resourceCulture); } }
        public static string ARC { get { return ResourceManager.GetString("ARC", resourceCulture); } }
        public static string ARCL { get { return ResourceManager.GetString("ARCL", resourceCulture); } }
        public static string ARCR { get { return ResourceManager.GetString("ARCR", resourceCulture); } }
        public static string BACK { get { return ResourceManager.GetString("BACK", resourceCulture); } }
        public static string BGPOINT { get { return ResourceManager.GetString("BGPOINT", resourceCulture); } }
        public static string BGPOINTAT { get { return ResourceManager.GetString("BGPOINTAT", resourceCulture); } }
        public static string BK { get { return ResourceManager.GetString("BK", resourceCulture); } }
        public static string CLEAN { get { return ResourceManager.GetString("CLEAN", resourceCulture); } }
        public static string CLEARSCREEN { get { return ResourceManager.GetString("CLEARSCREEN", resourceCulture); } }
        public static string COLOR { get { return ResourceManager.GetString("COLOR", resourceCulture); } }
        public static string CS { get { return ResourceManager.GetString("CS", resourceCulture); } }
        public static string DISTANCE { get { return ResourceManager.GetString("DISTANCE", resourceCulture); } }
        public static string FD { get { return ResourceManager.GetString("FD", resourceCulture); } }
        public static string FILEP { get { return ResourceManager.GetString("FILEP", resourceCulture); } }
        public static string FILEP1 { get { return ResourceManager.GetString("FILEP1", resourceCulture); } }
        public static string FORWARD { get { return ResourceManager.GetString("FORWARD", resourceCulture); } }
        public static string HEADDIR { get { return ResourceManager.GetString("HEADDIR", resourceCulture); } }
        public static string HEADING { get { return ResourceManager.GetString("HEADING", resourceCulture); } }
        public static string HIDETURTLE { get { return ResourceManager.GetString("HIDETURTLE", resourceCulture); } }
        public static string HOME { get { return ResourceManager.GetString("HOME", resourceCulture); } }
        public static string HT { get { return ResourceManager.GetString("HT", resourceCulture); } }
        public static string IMAGE { get { return ResourceManager.GetString("IMAGE", resourceCulture); } }
        public static string LEFT { get { return ResourceManager.GetString("LEFT", resourceCulture); } }
        public static string LINE { get { return ResourceManager.GetString("LINE", resourceCulture); } }
        public static string LT { get { return ResourceManager.GetString("LT", resourceCulture); } }
        public static string MOUSEPOS { get { return ResourceManager.GetString("MOUSEPOS", resourceCulture); } }
        public static string MOVE { get { return ResourceManager.GetString("MOVE", resourceCulture); } }
        public static string MOVEDIR { get { return ResourceManager.GetString("MOVEDIR", resourceCulture); } }
        public static string PALETTE { get { return ResourceManager.GetString("PALETTE", resourceCulture); } }
        public static string PARSE { get { return ResourceManager.GetString("PARSE", resourceCulture); } }
        public static string PC { get { return ResourceManager.GetString("PC", resourceCulture); } }
        public static string PD { get { return ResourceManager.GetString("PD", resourceCulture); } }
        public static string PENCOLOR { get { return ResourceManager.GetString("PENCOLOR", resourceCulture); } }
        public static string PENDOWN { get { return ResourceManager.GetString("PENDOWN", resourceCulture); } }
        public static string PENDOWNP { get { return ResourceManager.GetString("PENDOWNP", resourceCulture); } }
        public static string PENDOWNP1 { get { return ResourceManager.GetString("PENDOWNP1", resourceCulture); } }
        public static string PENSIZE { get { return ResourceManager.GetString("PENSIZE", resourceCulture); } }
        public static string PENUP { get { return ResourceManager.GetString("PENUP", resourceCulture); } }
        public static string POINT { get { return ResourceManager.GetString("POINT", resourceCulture); } }
        public static string POINTAT { get { return ResourceManager.GetString("POINTAT", resourceCulture); } }
        public static string POINTXY { get { return ResourceManager.GetString("POINTXY", resourceCulture); } }
        public static string POS { get { return ResourceManager.GetString("POS", resourceCulture); } }
        public static string PRINT { get { return ResourceManager.GetString("PRINT", resourceCulture); } }
        public static string PS { get { return ResourceManager.GetString("PS", resourceCulture); } }
        public static string PU { get { return ResourceManager.GetString("PU", resourceCulture); } }
        public static string PUTPOINT { get { return ResourceManager.GetString("PUTPOINT", resourceCulture); } }
        public static string PUTPOINTAT { get { return ResourceManager.GetString("PUTPOINTAT", resourceCulture); } }
        public static string PUTPOINTXY { get { return ResourceManager.GetString("PUTPOINTXY", resourceCulture); } }
        public static string RADIUS { get { return ResourceManager.GetString("RADIUS", resourceCulture); } }
        public static string READARRAY { get { return ResourceManager.GetString("READARRAY", resourceCulture); } }
        public static string READFILE { get { return ResourceManager.GetString("READFILE", resourceCulture); } }
        public static string READIMAGE { get { return ResourceManager.GetString("READIMAGE", resourceCulture); } }
        public static string READLIST { get { return ResourceManager.GetString("READLIST", resourceCulture); } }
        public static string REFLECT { get { return ResourceManager.GetString("REFLECT", resourceCulture); } }
        public static string REFRESH { get { return ResourceManager.GetString("REFRESH", resourceCulture); } }
        public static string RENDER { get { return ResourceManager.GetString("RENDER", resourceCulture); } }
        public static string RIGHT { get { return ResourceManager.GetString("RIGHT", resourceCulture); } }
        public static string RT { get { return ResourceManager.GetString("RT", resourceCulture); } }
        public static string SAVESCR { get { return ResourceManager.GetString("SAVESCR", resourceCulture); } }
        public static string SETBACKGROUND { get { return ResourceManager.GetString("SETBACKGROUND", resourceCulture); } }
        public static string SETBG { get { return ResourceManager.GetString("SETBG", resourceCulture); } }
        public static string SETBGPOINT { get { return ResourceManager.GetString("SETBGPOINT", resourceCulture); } }
        public static string SETBGPOINTAT { get { return ResourceManager.GetString("SETBGPOINTAT", resourceCulture); } }
        public static string SETCOLOR { get { return ResourceManager.GetString("SETCOLOR", resourceCulture); } }
        public static string SETH { get { return ResourceManager.GetString("SETH", resourceCulture); } }
        public static string SETHEADDIR { get { return ResourceManager.GetString("SETHEADDIR", resourceCulture); } }
        public static string SETHEADING { get { return ResourceManager.GetString("SETHEADING", resourceCulture); } }
        public static string SETMOVEDIR { get { return ResourceManager.GetString("SETMOVEDIR", resourceCulture); } }
        public static string SETPALETTE { get { return ResourceManager.GetString("SETPALETTE", resourceCulture); } }
        public static string SETPC { get { return ResourceManager.GetString("SETPC", resourceCulture); } }
        public static string SETPENCOLOR { get { return ResourceManager.GetString("SETPENCOLOR", resourceCulture); } }
        public static string SETPENSIZE { get { return ResourceManager.GetString("SETPENSIZE", resourceCulture); } }
        public static string SETPOINT { get { return ResourceManager.GetString("SETPOINT", resourceCulture); } }
        public static string SETPOINTAT { get { return ResourceManager.GetString("SETPOINTAT", resourceCulture); } }
        public static string SETPOINTXY { get { return ResourceManager.GetString("SETPOINTXY", resourceCulture); } }
        public static string SETPOS { get { return ResourceManager.GetString("SETPOS", resourceCulture); } }
        public static string SETPS { get { return ResourceManager.GetString("SETPS", resourceCulture); } }
        public static string SETR { get { return ResourceManager.GetString("SETR", resourceCulture); } }
        public static string SETRADIUS { get { return ResourceManager.GetString("SETRADIUS", resourceCulture); } }
        public static string SETTC { get { return ResourceManager.GetString("SETTC", resourceCulture); } }
        public static string SETTI { get { return ResourceManager.GetString("SETTI", resourceCulture); } }
        public static string SETTURTLECOLOR { get { return ResourceManager.GetString("SETTURTLECOLOR", resourceCulture); } }
        public static string SETTURTLEIMG { get { return ResourceManager.GetString("SETTURTLEIMG", resourceCulture); } }
        public static string SETX { get { return ResourceManager.GetString("SETX", resourceCulture); } }
        public static string SETXY { get { return ResourceManager.GetString("SETXY", resourceCulture); } }
        public static string SETY { get { return ResourceManager.GetString("SETY", resourceCulture); } }
        public static string SHOWNP { get { return ResourceManager.GetString("SHOWNP", resourceCulture); } }
        public static string SHOWNP1 { get { return ResourceManager.GetString("SHOWNP1", resourceCulture); } }
        public static string SHOWTURTLE { get { return ResourceManager.GetString("SHOWTURTLE", resourceCulture); } }
        public static string ST { get { return ResourceManager.GetString("ST", resourceCulture); } }
        public static string STAMP { get { return ResourceManager.GetString("STAMP", resourceCulture); } }
        public static string STAMPAT { get { return ResourceManager.GetString("STAMPAT", resourceCulture); } }
        public static string STAMPBG { get { return ResourceManager.GetString("STAMPBG", resourceCulture); } }
        public static string STAMPBGAT { get { return ResourceManager.GetString("STAMPBGAT", resourceCulture); } }
        public static string STAMPXY { get { return ResourceManager.GetString("STAMPXY", resourceCulture); } }
        public static string TC { get { return ResourceManager.GetString("TC", resourceCulture); } }
        public static string TI { get { return ResourceManager.GetString("TI", resourceCulture); } }
        public static string TOWARDS { get { return ResourceManager.GetString("TOWARDS", resourceCulture); } }
        public static string TURTLECOLOR { get { return ResourceManager.GetString("TURTLECOLOR", resourceCulture); } }
        public static string TURTLEIMG { get { return ResourceManager.GetString("TURTLEIMG", resourceCulture); } }
        public static string WRITEDATA { get { return ResourceManager.GetString("WRITEDATA", resourceCulture); } }
        public static string WRITEIMAGE { get { return ResourceManager.GetString("WRITEIMAGE", resourceCulture); } }
        public static string XCOR { get { return ResourceManager.GetString("XCOR", resourceCulture); } }
        public static string YCOR { get { return ResourceManager.GetString("YCOR", resourceCulture); } }
        public static string ZCOR { get { return ResourceManager.GetString("ZCOR", resourceCulture); } }
    }
}
