namespace EFTServer
{
    partial class DisplayForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.pnlContainer = new System.Windows.Forms.Panel();
            this.pnlText = new System.Windows.Forms.Panel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.lblMessages = new System.Windows.Forms.Label();
            this.pbImage = new System.Windows.Forms.PictureBox();
            this.btnCustomRight = new CustomButton();
            this.btnCustomLeft = new CustomButton();
            this.btnCustomMiddle = new CustomButton();
            this.pnlButtons = new System.Windows.Forms.Panel();
            this.pnlContainer.SuspendLayout();
            this.pnlText.SuspendLayout();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbImage)).BeginInit();
            this.pnlButtons.SuspendLayout();
            this.SuspendLayout();
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // pnlContainer
            // 
            this.pnlContainer.Controls.Add(this.pnlText);
            this.pnlContainer.Controls.Add(this.pnlButtons);
            this.pnlContainer.Location = new System.Drawing.Point(12, 12);
            this.pnlContainer.Name = "pnlContainer";
            this.pnlContainer.Size = new System.Drawing.Size(260, 209);
            this.pnlContainer.TabIndex = 7;
            // 
            // pnlText
            // 
            this.pnlText.BackColor = System.Drawing.Color.White;
            this.pnlText.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlText.Controls.Add(this.panel1);
            this.pnlText.Controls.Add(this.pbImage);
            this.pnlText.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlText.Location = new System.Drawing.Point(0, 0);
            this.pnlText.Name = "pnlText";
            this.pnlText.Size = new System.Drawing.Size(260, 175);
            this.pnlText.TabIndex = 6;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.lblMessages);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(258, 84);
            this.panel1.TabIndex = 6;
            // 
            // lblMessages
            // 
            this.lblMessages.AutoSize = true;
            this.lblMessages.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F);
            this.lblMessages.Location = new System.Drawing.Point(19, 35);
            this.lblMessages.MaximumSize = new System.Drawing.Size(260, 0);
            this.lblMessages.Name = "lblMessages";
            this.lblMessages.Size = new System.Drawing.Size(221, 96);
            this.lblMessages.TabIndex = 6;
            this.lblMessages.Text = "LINE 1\r\nLINE 2\r\nLINE 3\r\nVery long line that breaks";
            this.lblMessages.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // pbImage
            // 
            this.pbImage.BackColor = System.Drawing.Color.White;
            this.pbImage.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pbImage.Location = new System.Drawing.Point(0, 84);
            this.pbImage.Name = "pbImage";
            this.pbImage.Size = new System.Drawing.Size(258, 89);
            this.pbImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbImage.TabIndex = 4;
            this.pbImage.TabStop = false;
            this.pbImage.Visible = false;
            // 
            // btnCustomRight
            // 
            this.btnCustomRight.Location = new System.Drawing.Point(173, 2);
            this.btnCustomRight.Max = 0;
            this.btnCustomRight.Name = "btnCustomRight";
            this.btnCustomRight.Size = new System.Drawing.Size(86, 31);
            this.btnCustomRight.TabIndex = 3;
            this.btnCustomRight.Value = 0;
            this.btnCustomRight.ButtonClick += new System.EventHandler(this.ButtonClick);
            // 
            // btnCustomLeft
            // 
            this.btnCustomLeft.Location = new System.Drawing.Point(0, 2);
            this.btnCustomLeft.Max = 0;
            this.btnCustomLeft.Name = "btnCustomLeft";
            this.btnCustomLeft.Size = new System.Drawing.Size(86, 31);
            this.btnCustomLeft.TabIndex = 5;
            this.btnCustomLeft.Value = 0;
            this.btnCustomLeft.ButtonClick += new System.EventHandler(this.ButtonClick);
            this.btnCustomLeft.Load += new System.EventHandler(this.btnCustomLeft_Load);
            // 
            // btnCustomMiddle
            // 
            this.btnCustomMiddle.Location = new System.Drawing.Point(92, 2);
            this.btnCustomMiddle.Max = 0;
            this.btnCustomMiddle.Name = "btnCustomMiddle";
            this.btnCustomMiddle.Size = new System.Drawing.Size(75, 31);
            this.btnCustomMiddle.TabIndex = 2;
            this.btnCustomMiddle.Value = 0;
            this.btnCustomMiddle.ButtonClick += new System.EventHandler(this.ButtonClick);
            // 
            // pnlButtons
            // 
            this.pnlButtons.Controls.Add(this.btnCustomMiddle);
            this.pnlButtons.Controls.Add(this.btnCustomLeft);
            this.pnlButtons.Controls.Add(this.btnCustomRight);
            this.pnlButtons.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlButtons.Location = new System.Drawing.Point(0, 175);
            this.pnlButtons.Name = "pnlButtons";
            this.pnlButtons.Size = new System.Drawing.Size(260, 34);
            this.pnlButtons.TabIndex = 6;
            // 
            // DisplayForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 234);
            this.ControlBox = false;
            this.Controls.Add(this.pnlContainer);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DisplayForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.DisplayForm_FormClosing);
            this.Load += new System.EventHandler(this.DisplayForm_Load);
            this.pnlContainer.ResumeLayout(false);
            this.pnlText.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbImage)).EndInit();
            this.pnlButtons.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Panel pnlContainer;
        private System.Windows.Forms.PictureBox pbImage;
        private System.Windows.Forms.Panel pnlText;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label lblMessages;
        private System.Windows.Forms.Panel pnlButtons;
        internal CustomButton btnCustomMiddle;
        internal CustomButton btnCustomLeft;
        internal CustomButton btnCustomRight;
    }
}
