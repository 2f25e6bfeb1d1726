using GLO = Logos;
using WIN = WinLogoGui;

namespace TestGuiSimple {
    partial class MainWnd {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if(disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainWnd));
            this.codeToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.codeInputBox = new WIN.TurtleCodeInput();
            this.outputTabs = new System.Windows.Forms.TabControl();
            this.txtPage = new System.Windows.Forms.TabPage();
            this.txtOutForm = new WIN.TurtleTxtOutForm();
            this.errPage = new System.Windows.Forms.TabPage();
            this.errOutForm = new WIN.TurtleTxtOutForm();
            this.grfxOutForm = new WIN.TurtleGrfx2DOutForm();
            this.outputTabs.SuspendLayout();
            this.txtPage.SuspendLayout();
            this.errPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grfxOutForm)).BeginInit();
            this.SuspendLayout();
            // 
            // codeInputBox
            // 
            this.codeInputBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.codeInputBox.BackColor = System.Drawing.SystemColors.Window;
            this.codeInputBox.DetectUrls = false;
            this.codeInputBox.Font = new System.Drawing.Font("Courier New", 9F);
            this.codeInputBox.Location = new System.Drawing.Point(12, 12);
            this.codeInputBox.Name = "codeInputBox";
            this.codeInputBox.Size = new System.Drawing.Size(430, 608);
            this.codeInputBox.TabIndex = 0;
            this.codeInputBox.Text = "";
            this.codeToolTip.SetToolTip(this.codeInputBox, "Move mouse over the errors to read messages.");
            this.codeInputBox.WordWrap = false;
            // 
            // outputTabs
            // 
            this.outputTabs.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.outputTabs.Appearance = System.Windows.Forms.TabAppearance.FlatButtons;
            this.outputTabs.Controls.Add(this.txtPage);
            this.outputTabs.Controls.Add(this.errPage);
            this.outputTabs.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.outputTabs.ItemSize = new System.Drawing.Size(44, 21);
            this.outputTabs.Location = new System.Drawing.Point(446, 406);
            this.outputTabs.Name = "outputTabs";
            this.outputTabs.SelectedIndex = 0;
            this.outputTabs.Size = new System.Drawing.Size(498, 217);
            this.outputTabs.TabIndex = 5;
            // 
            // txtPage
            // 
            this.txtPage.Controls.Add(this.txtOutForm);
            this.txtPage.Location = new System.Drawing.Point(4, 25);
            this.txtPage.Name = "txtPage";
            this.txtPage.Padding = new System.Windows.Forms.Padding(3);
            this.txtPage.Size = new System.Drawing.Size(490, 188);
            this.txtPage.TabIndex = 0;
            this.txtPage.Text = "Output";
            this.txtPage.UseVisualStyleBackColor = true;
            // 
            // txtOutForm
            // 
            this.txtOutForm.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtOutForm.AutoActivate = false;
            this.txtOutForm.Font = new System.Drawing.Font("Courier New", 9F);
            this.txtOutForm.Location = new System.Drawing.Point(0, 0);
            this.txtOutForm.Multiline = true;
            this.txtOutForm.Name = "txtOutForm";
            this.txtOutForm.ReadOnly = true;
            this.txtOutForm.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtOutForm.Size = new System.Drawing.Size(490, 188);
            this.txtOutForm.TabIndex = 1;
            // 
            // errPage
            // 
            this.errPage.Controls.Add(this.errOutForm);
            this.errPage.Location = new System.Drawing.Point(4, 25);
            this.errPage.Name = "errPage";
            this.errPage.Padding = new System.Windows.Forms.Padding(3);
            this.errPage.Size = new System.Drawing.Size(490, 188);
            this.errPage.TabIndex = 1;
            this.errPage.Text = "Errors";
            this.errPage.UseVisualStyleBackColor = true;
            // 
            // errOutForm
            // 
            this.errOutForm.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.errOutForm.AutoActivate = true;
            this.errOutForm.Font = new System.Drawing.Font("Courier New", 9F);
            this.errOutForm.Location = new System.Drawing.Point(0, 0);
            this.errOutForm.Multiline = true;
            this.errOutForm.Name = "errOutForm";
            this.errOutForm.ReadOnly = true;
            this.errOutForm.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.errOutForm.Size = new System.Drawing.Size(490, 188);
            this.errOutForm.TabIndex = 3;
            // 
            // grfxOutForm
            // 
            this.grfxOutForm.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.grfxOutForm.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.grfxOutForm.Image = ((System.Drawing.Image)(resources.GetObject("grfxOutForm.Image")));
            this.grfxOutForm.Location = new System.Drawing.Point(448, 12);
            this.grfxOutForm.Name = "grfxOutForm";
            this.grfxOutForm.Size = new System.Drawing.Size(493, 388);
            this.grfxOutForm.TabIndex = 4;
            this.grfxOutForm.TabStop = false;
            this.grfxOutForm.ViewCenterFrac = ((System.Drawing.PointF)(resources.GetObject("grfxOutForm.ViewCenterFrac")));
            // 
            // MainWnd
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(954, 632);
            this.Controls.Add(this.outputTabs);
            this.Controls.Add(this.grfxOutForm);
            this.Controls.Add(this.codeInputBox);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(700, 500);
            this.Name = "MainWnd";
            this.Text = "POOL Command Line";
            this.outputTabs.ResumeLayout(false);
            this.txtPage.ResumeLayout(false);
            this.txtPage.PerformLayout();
            this.errPage.ResumeLayout(false);
            this.errPage.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grfxOutForm)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.ToolTip codeToolTip;
        private WIN.TurtleCodeInput codeInputBox;

        private WIN.TurtleTxtOutForm txtOutForm;
        private WIN.TurtleTxtOutForm errOutForm;
        private WIN.TurtleGrfx2DOutForm grfxOutForm;
        private System.Windows.Forms.TabControl outputTabs;
        private System.Windows.Forms.TabPage txtPage;
        private System.Windows.Forms.TabPage errPage;
    }
}
