using System;
using System.Windows.Forms;
using System.Drawing;
using Logos;

namespace WinLogoGui {
    public class TurtleTxtOutForm : TextBox, ITurtleTxtOut {
        #region ITurtleTxtOut Members
        public bool AutoActivate { get; set; }

        /*
         * If AutoActivate, each call to Write or WriteLine brings the tab holding this box to the front.
         */
        public void WriteLine(object sender, TextOutputEventArgs e) {
            // BeginInvoke posts to the UI thread without waiting, so callers on other threads
            // never block on drawing. It throws if the box's handle has not been created yet.
            BeginInvoke(AddTextAction, new object[] { e.Message + Environment.NewLine });
        }

        public void Write(object sender, TextOutputEventArgs e) {
            BeginInvoke(AddTextAction, new object[] { e.Message });
        }
        
        public void ClearAll() {
            // This is queued behind any pending writes, so output sent before this call is cleared
            // too.
            BeginInvoke(ClearAction);
        }
        #endregion

        // Identify the parent of the TextBox, so can do the tab switching when
        // required (when AutoActivate is set).
        TabPage page;
        TabControl ctrl;

        // Defining delegates like this is admittedly clunky, but we need the calls
        // to be asynchronous, for which BeginInvoke is the easy way.
        Action<string> AddTextAction;
        Action ClearAction;

        private System.ComponentModel.IContainer components;

        public TurtleTxtOutForm() {
            InitializeComponent();

            AutoActivate = false;
            Font = new Font("Courier New", 9);

            Multiline = true;
            ReadOnly = true;

            // When text is added, we'll switch to this tab
            AddTextAction = (string s)  => {
                    AppendText(s);
                    if (AutoActivate) {
                        // The parent is looked up here because it is not yet known when the
                        // constructor runs. Until the box sits in a TabPage inside a TabControl,
                        // ctrl stays null and the lookup repeats. Once found, later reparenting is
                        // ignored.
                        if (ctrl == null) {
                            // first time, set ctrl and page that govern tab switching
                            page = Parent as TabPage;
                            if (page != null)
                                ctrl = page.Parent as TabControl;
                        }
                        // switching the tab will make the component visible on the screen
                        if (ctrl != null) {
                            ctrl.SelectedTab = page;
                        }
                    }
                };

            ClearAction = () => {
                    Text = string.Empty;
                };
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            components = new System.ComponentModel.Container();
        }
    }
}
