/*
 * Wires the editor, text, error and graphics output controls built in InitializeComponent to one
 * turtle engine when the form loads, after storing the screen scale relative to 96 DPI in the
 * "sys_inf" system variable and in configuration. If the first command-line argument names an
 * existing file, its lines are appended to the editor and its folder becomes the turtle's code
 * directory and, for rooted paths, the saved current directory. On close, rendering stops before
 * the turtles are disposed, and configuration is saved only when that disposal succeeds.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;

using GLO = Logos;
using WIN = WinLogoGui;

namespace TestGuiSimple {
    public partial class MainWnd : Form {

        public MainWnd() {
            InitializeComponent();
        }

        //
        // Events ------------------------------------------------------
        //

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            double dipX, dipY;
            using(Graphics g = CreateGraphics()) {
                // The DPI divided by 96 is the scale factor; for example, 144 DPI gives 1.5.
                dipX = g.DpiX / 96d;
                dipY = g.DpiY / 96d;
            }
            //test: write the DIP sizes to a readable sys_var
            dynamic sys_inf_var = GLO.Workspace.GetSystemVarValue("sys_inf");
            sys_inf_var.InternalSet("dip_x", dipX);
            sys_inf_var.InternalSet("dip_y", dipY);
            GLO.Configuration.SetValue(this, "GrfxScaleX", dipX, null, null);
            GLO.Configuration.SetValue(this, "GrfxScaleY", dipY, null, null);

            GLO.TurtleControl turtle = new GLO.TurtleControl(
                this.txtOutForm, this.grfxOutForm, this.errOutForm, null, null, null);

            // The editor gets the form's tooltip for showing error messages on hover, and the
            // turtle that runs its code.
            this.codeInputBox.SetMsgToolTip(this.codeToolTip);
            this.codeInputBox.SetTurtle(turtle);

            string[] args = System.Environment.GetCommandLineArgs();
            // args[0] is the program itself, so only a second element can name a code file.
            if(args.Length > 1) {
                string testFileName = args[1];
                if((!string.IsNullOrWhiteSpace(testFileName))
                    && (System.IO.File.Exists(testFileName))) {

                    //case: Command line contains a valid path to a file
                    try {
                        // CodeDir is set before reading, so it stays set even if reading fails and
                        // the message box is shown.
                        turtle.CodeDir = Path.GetDirectoryName(testFileName);
                        using(StreamReader reader = File.OpenText(testFileName)) {
                            while(!reader.EndOfStream) {
                                codeInputBox.AppendText(reader.ReadLine() + Environment.NewLine);
                            }
                        }
                    }
                    catch(Exception ex) {
                        MessageBox.Show(ex.Message, WIN.Messages.FileOpenErr
                            , MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    //set the configured directory:
                    if(Path.IsPathRooted(testFileName)) {
                        // A relative path is not stored as the current directory.
                        GLO.Configuration.SetCustomValue(this, "CurrentDir", false
                            , Path.GetDirectoryName(testFileName), null, null);
                    }
                }
            }

        }

        protected override void OnClosed(EventArgs e) {
            grfxOutForm.StopRenderLoop();
            try {
                var cancel = new CancellationTokenSource();
                // When DisposeAll returns false, configuration is not saved and the token is
                // cancelled; any exception is shown and closing still continues.
                if(GLO.TurtleControl.DisposeAll(200, cancel.Token)) {
                    GLO.Configuration.SaveAndClose();
                }
                else {
                    cancel.Cancel();
                }
            }
            catch(System.Exception ex) {
                MessageBox.Show(ex.Message);
            }
            base.OnClosed(e);
        }
    }
}
