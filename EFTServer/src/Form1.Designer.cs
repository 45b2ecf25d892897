namespace EFTServer
{
	partial class Form1
    {
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		#region Windows Form Designer generated code

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
			this.menuStripMain = new System.Windows.Forms.MenuStrip();
			this.FileMenu = new System.Windows.Forms.ToolStripMenuItem();
			this.SettingsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.ExitMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.TerminalMenu = new System.Windows.Forms.ToolStripMenuItem();
			this.PaymentMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.RefundMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.ReprintMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.PrintSummaryReportMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.PrintSummaryReportWithParametersMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.TerminalInfoMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.JournalMenu = new System.Windows.Forms.ToolStripMenuItem();
			this.ViewMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.HelpMenu = new System.Windows.Forms.ToolStripMenuItem();
			this.AboutMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
			this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.exitToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
			this.statusStrip1 = new System.Windows.Forms.StatusStrip();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.toolStripTerminalControls = new System.Windows.Forms.ToolStrip();
			this.toolStripButtonPay = new System.Windows.Forms.ToolStripButton();
			this.toolStripButtonReprint = new System.Windows.Forms.ToolStripButton();
			this.toolStripButtonSummaryReport = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.toolStripButtonViewJournal = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this.toolStripButtonConfiguration = new System.Windows.Forms.ToolStripButton();
			this.imageList = new System.Windows.Forms.ImageList(this.components);
			this.buttonClearReceipt = new System.Windows.Forms.Button();
			this.buttonClearJournal = new System.Windows.Forms.Button();
			this.toolTipButtonClearReceipt = new System.Windows.Forms.ToolTip(this.components);
			this.listViewJournal = new EFTServer.JournalControl();
			this.columnHeaderIcon = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
			this.columnHeaderTime = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
			this.columnHeaderData = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
			this.listBoxReceipt = new EFTServer.PrinterControl();
			this.toolTipButtonClearJournal = new System.Windows.Forms.ToolTip(this.components);
			this.tmrHideAtStartup = new System.Windows.Forms.Timer(this.components);
			this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
			this.updateToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.menuStripMain.SuspendLayout();
			this.contextMenuStrip1.SuspendLayout();
			this.toolStripTerminalControls.SuspendLayout();
			this.SuspendLayout();
			// 
			// menuStripMain
			// 
			this.menuStripMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.FileMenu,
            this.TerminalMenu,
            this.JournalMenu,
            this.HelpMenu});
			resources.ApplyResources(this.menuStripMain, "menuStripMain");
			this.menuStripMain.Name = "menuStripMain";
			// 
			// FileMenu
			// 
			this.FileMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.SettingsMenuItem,
            this.ExitMenuItem});
			this.FileMenu.Name = "FileMenu";
			resources.ApplyResources(this.FileMenu, "FileMenu");
			// 
			// SettingsMenuItem
			// 
			this.SettingsMenuItem.Name = "SettingsMenuItem";
			resources.ApplyResources(this.SettingsMenuItem, "SettingsMenuItem");
			this.SettingsMenuItem.Click += new System.EventHandler(this.SettingsToolStripMenuItem1_Click);
			// 
			// ExitMenuItem
			// 
			this.ExitMenuItem.Name = "ExitMenuItem";
			resources.ApplyResources(this.ExitMenuItem, "ExitMenuItem");
			this.ExitMenuItem.Click += new System.EventHandler(this.ExitToolStripMenuItem_Click);
			// 
			// TerminalMenu
			// 
			this.TerminalMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.PaymentMenuItem,
            this.RefundMenuItem,
            this.ReprintMenuItem,
            this.PrintSummaryReportMenuItem,
            this.PrintSummaryReportWithParametersMenuItem,
            this.TerminalInfoMenuItem});
			this.TerminalMenu.Name = "TerminalMenu";
			resources.ApplyResources(this.TerminalMenu, "TerminalMenu");
			// 
			// PaymentMenuItem
			// 
			this.PaymentMenuItem.Name = "PaymentMenuItem";
			resources.ApplyResources(this.PaymentMenuItem, "PaymentMenuItem");
			this.PaymentMenuItem.Click += new System.EventHandler(this.ToolStripButtonPay_Click);
			// 
			// RefundMenuItem
			// 
			this.RefundMenuItem.Name = "RefundMenuItem";
			resources.ApplyResources(this.RefundMenuItem, "RefundMenuItem");
			this.RefundMenuItem.Click += new System.EventHandler(this.RefundToolStripMenuItem_Click);
			// 
			// ReprintMenuItem
			// 
			this.ReprintMenuItem.Name = "ReprintMenuItem";
			resources.ApplyResources(this.ReprintMenuItem, "ReprintMenuItem");
			this.ReprintMenuItem.Click += new System.EventHandler(this.ToolStripButtonReprint_Click);
			// 
			// PrintSummaryReportMenuItem
			// 
			this.PrintSummaryReportMenuItem.Name = "PrintSummaryReportMenuItem";
			resources.ApplyResources(this.PrintSummaryReportMenuItem, "PrintSummaryReportMenuItem");
			this.PrintSummaryReportMenuItem.Click += new System.EventHandler(this.PrintSummaryReportToolStripMenuItem_Click);
			// 
			// PrintSummaryReportWithParametersMenuItem
			// 
			this.PrintSummaryReportWithParametersMenuItem.Name = "PrintSummaryReportWithParametersMenuItem";
			resources.ApplyResources(this.PrintSummaryReportWithParametersMenuItem, "PrintSummaryReportWithParametersMenuItem");
			this.PrintSummaryReportWithParametersMenuItem.Click += new System.EventHandler(this.ReconciliatieMetParametersAfdrukkenToolStripMenuItem_Click);
			// 
			// TerminalInfoMenuItem
			// 
			this.TerminalInfoMenuItem.Name = "TerminalInfoMenuItem";
			resources.ApplyResources(this.TerminalInfoMenuItem, "TerminalInfoMenuItem");
			this.TerminalInfoMenuItem.Click += new System.EventHandler(this.deviceInfoToolStripMenuItem_Click);
			// 
			// JournalMenu
			// 
			this.JournalMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ViewMenuItem});
			this.JournalMenu.Name = "JournalMenu";
			resources.ApplyResources(this.JournalMenu, "JournalMenu");
			// 
			// ViewMenuItem
			// 
			this.ViewMenuItem.Name = "ViewMenuItem";
			resources.ApplyResources(this.ViewMenuItem, "ViewMenuItem");
			this.ViewMenuItem.Click += new System.EventHandler(this.ToolStripButtonViewJournal_Click);
			// 
			// HelpMenu
			// 
			this.HelpMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.updateToolStripMenuItem,
            this.toolStripMenuItem1,
            this.AboutMenuItem});
			this.HelpMenu.Name = "HelpMenu";
			resources.ApplyResources(this.HelpMenu, "HelpMenu");
			// 
			// AboutMenuItem
			// 
			this.AboutMenuItem.Name = "AboutMenuItem";
			resources.ApplyResources(this.AboutMenuItem, "AboutMenuItem");
			this.AboutMenuItem.Click += new System.EventHandler(this.AboutToolStripMenuItem_Click);
			// 
			// notifyIcon1
			// 
			this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
			resources.ApplyResources(this.notifyIcon1, "notifyIcon1");
			this.notifyIcon1.Click += new System.EventHandler(this.NotifyIcon1_Click);
			// 
			// contextMenuStrip1
			// 
			this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.exitToolStripMenuItem1});
			this.contextMenuStrip1.Name = "contextMenuStrip1";
			resources.ApplyResources(this.contextMenuStrip1, "contextMenuStrip1");
			// 
			// exitToolStripMenuItem1
			// 
			this.exitToolStripMenuItem1.Name = "exitToolStripMenuItem1";
			resources.ApplyResources(this.exitToolStripMenuItem1, "exitToolStripMenuItem1");
			this.exitToolStripMenuItem1.Click += new System.EventHandler(this.ExitToolStripMenuItem1_Click);
			// 
			// statusStrip1
			// 
			resources.ApplyResources(this.statusStrip1, "statusStrip1");
			this.statusStrip1.Name = "statusStrip1";
			// 
			// label1
			// 
			resources.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			// 
			// label2
			// 
			resources.ApplyResources(this.label2, "label2");
			this.label2.Name = "label2";
			// 
			// toolStripTerminalControls
			// 
			this.toolStripTerminalControls.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripButtonPay,
            this.toolStripButtonReprint,
            this.toolStripButtonSummaryReport,
            this.toolStripSeparator1,
            this.toolStripButtonViewJournal,
            this.toolStripSeparator2,
            this.toolStripButtonConfiguration});
			resources.ApplyResources(this.toolStripTerminalControls, "toolStripTerminalControls");
			this.toolStripTerminalControls.Name = "toolStripTerminalControls";
			// 
			// toolStripButtonPay
			// 
			this.toolStripButtonPay.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			resources.ApplyResources(this.toolStripButtonPay, "toolStripButtonPay");
			this.toolStripButtonPay.Name = "toolStripButtonPay";
			this.toolStripButtonPay.Click += new System.EventHandler(this.ToolStripButtonPay_Click);
			// 
			// toolStripButtonReprint
			// 
			this.toolStripButtonReprint.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			resources.ApplyResources(this.toolStripButtonReprint, "toolStripButtonReprint");
			this.toolStripButtonReprint.Name = "toolStripButtonReprint";
			this.toolStripButtonReprint.Click += new System.EventHandler(this.ToolStripButtonReprint_Click);
			// 
			// toolStripButtonSummaryReport
			// 
			this.toolStripButtonSummaryReport.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			resources.ApplyResources(this.toolStripButtonSummaryReport, "toolStripButtonSummaryReport");
			this.toolStripButtonSummaryReport.Name = "toolStripButtonSummaryReport";
			this.toolStripButtonSummaryReport.Click += new System.EventHandler(this.ToolStripButtonSummaryReport_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
			// 
			// toolStripButtonViewJournal
			// 
			this.toolStripButtonViewJournal.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			resources.ApplyResources(this.toolStripButtonViewJournal, "toolStripButtonViewJournal");
			this.toolStripButtonViewJournal.Name = "toolStripButtonViewJournal";
			this.toolStripButtonViewJournal.Click += new System.EventHandler(this.ToolStripButtonViewJournal_Click);
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			resources.ApplyResources(this.toolStripSeparator2, "toolStripSeparator2");
			// 
			// toolStripButtonConfiguration
			// 
			this.toolStripButtonConfiguration.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			resources.ApplyResources(this.toolStripButtonConfiguration, "toolStripButtonConfiguration");
			this.toolStripButtonConfiguration.Name = "toolStripButtonConfiguration";
			this.toolStripButtonConfiguration.Click += new System.EventHandler(this.SettingsToolStripMenuItem1_Click);
			// 
			// imageList
			// 
			this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
			this.imageList.TransparentColor = System.Drawing.Color.Transparent;
			this.imageList.Images.SetKeyName(0, "IconError.ico");
			this.imageList.Images.SetKeyName(1, "icon_ok.gif");
			this.imageList.Images.SetKeyName(2, "IconDisplay.ico");
			this.imageList.Images.SetKeyName(3, "IconPrinter.ico");
			this.imageList.Images.SetKeyName(4, "IconBeginTransaction.ico");
			this.imageList.Images.SetKeyName(5, "");
			this.imageList.Images.SetKeyName(6, "");
			this.imageList.Images.SetKeyName(7, "");
			// 
			// buttonClearReceipt
			// 
			resources.ApplyResources(this.buttonClearReceipt, "buttonClearReceipt");
			this.buttonClearReceipt.Name = "buttonClearReceipt";
			this.buttonClearReceipt.UseVisualStyleBackColor = true;
			this.buttonClearReceipt.Click += new System.EventHandler(this.ButtonClearReceipt_Click);
			// 
			// buttonClearJournal
			// 
			resources.ApplyResources(this.buttonClearJournal, "buttonClearJournal");
			this.buttonClearJournal.Name = "buttonClearJournal";
			this.buttonClearJournal.UseVisualStyleBackColor = true;
			this.buttonClearJournal.Click += new System.EventHandler(this.ButtonClearJournal_Click);
			// 
			// listViewJournal
			// 
			resources.ApplyResources(this.listViewJournal, "listViewJournal");
			this.listViewJournal.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeaderIcon,
            this.columnHeaderTime,
            this.columnHeaderData});
			this.listViewJournal.FullRowSelect = true;
			this.listViewJournal.GridLines = true;
			this.listViewJournal.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.listViewJournal.HideSelection = false;
			this.listViewJournal.Name = "listViewJournal";
			this.listViewJournal.SmallImageList = this.imageList;
			this.listViewJournal.UseCompatibleStateImageBehavior = false;
			this.listViewJournal.View = System.Windows.Forms.View.Details;
			// 
			// columnHeaderIcon
			// 
			resources.ApplyResources(this.columnHeaderIcon, "columnHeaderIcon");
			// 
			// columnHeaderTime
			// 
			resources.ApplyResources(this.columnHeaderTime, "columnHeaderTime");
			// 
			// columnHeaderData
			// 
			resources.ApplyResources(this.columnHeaderData, "columnHeaderData");
			// 
			// listBoxReceipt
			// 
			resources.ApplyResources(this.listBoxReceipt, "listBoxReceipt");
			this.listBoxReceipt.FormattingEnabled = true;
			this.listBoxReceipt.Name = "listBoxReceipt";
			// 
			// tmrHideAtStartup
			// 
			this.tmrHideAtStartup.Enabled = true;
			this.tmrHideAtStartup.Interval = 250;
			this.tmrHideAtStartup.Tick += new System.EventHandler(this.Timer1_Tick);
			// 
			// toolStripMenuItem1
			// 
			this.toolStripMenuItem1.Name = "toolStripMenuItem1";
			resources.ApplyResources(this.toolStripMenuItem1, "toolStripMenuItem1");
			// 
			// updateToolStripMenuItem
			// 
			this.updateToolStripMenuItem.Name = "updateToolStripMenuItem";
			resources.ApplyResources(this.updateToolStripMenuItem, "updateToolStripMenuItem");
			this.updateToolStripMenuItem.Click += new System.EventHandler(this.updateToolStripMenuItem_Click);
			// 
			// Form1
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.toolStripTerminalControls);
			this.Controls.Add(this.listViewJournal);
			this.Controls.Add(this.buttonClearJournal);
			this.Controls.Add(this.buttonClearReceipt);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.listBoxReceipt);
			this.Controls.Add(this.statusStrip1);
			this.Controls.Add(this.menuStripMain);
			this.MainMenuStrip = this.menuStripMain;
			this.Name = "Form1";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
			this.Load += new System.EventHandler(this.Form1_Load);
			this.menuStripMain.ResumeLayout(false);
			this.menuStripMain.PerformLayout();
			this.contextMenuStrip1.ResumeLayout(false);
			this.toolStripTerminalControls.ResumeLayout(false);
			this.toolStripTerminalControls.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		private System.Windows.Forms.MenuStrip menuStripMain;
		private System.Windows.Forms.ToolStripMenuItem FileMenu;
		private System.Windows.Forms.ToolStripMenuItem SettingsMenuItem;
		private System.Windows.Forms.ToolStripMenuItem ExitMenuItem;
		private System.Windows.Forms.NotifyIcon notifyIcon1;
		private System.Windows.Forms.StatusStrip statusStrip1;
		private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
		private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem HelpMenu;
		private System.Windows.Forms.ToolStripMenuItem AboutMenuItem;
		private PrinterControl listBoxReceipt;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ToolStrip toolStripTerminalControls;
		private System.Windows.Forms.ToolStripButton toolStripButtonPay;
		private System.Windows.Forms.ColumnHeader columnHeaderIcon;
		private System.Windows.Forms.ColumnHeader columnHeaderTime;
		private System.Windows.Forms.ColumnHeader columnHeaderData;
		private System.Windows.Forms.ImageList imageList;
		private JournalControl listViewJournal;
		private System.Windows.Forms.ToolStripButton toolStripButtonReprint;
		private System.Windows.Forms.ToolStripMenuItem TerminalMenu;
		private System.Windows.Forms.ToolStripMenuItem PaymentMenuItem;
		private System.Windows.Forms.ToolStripMenuItem ReprintMenuItem;
		private System.Windows.Forms.ToolStripMenuItem JournalMenu;
		private System.Windows.Forms.ToolStripMenuItem ViewMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripButton toolStripButtonViewJournal;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
		private System.Windows.Forms.ToolStripButton toolStripButtonConfiguration;
		private System.Windows.Forms.Button buttonClearReceipt;
		private System.Windows.Forms.Button buttonClearJournal;
		private System.Windows.Forms.ToolTip toolTipButtonClearReceipt;
		private System.Windows.Forms.ToolTip toolTipButtonClearJournal;
		private System.Windows.Forms.ToolStripButton toolStripButtonSummaryReport;
		private System.Windows.Forms.ToolStripMenuItem PrintSummaryReportMenuItem;
		private System.Windows.Forms.Timer tmrHideAtStartup;
		private System.Windows.Forms.ToolStripMenuItem PrintSummaryReportWithParametersMenuItem;
		private System.Windows.Forms.ToolStripMenuItem RefundMenuItem;
		private System.Windows.Forms.ToolStripMenuItem TerminalInfoMenuItem;
		private System.Windows.Forms.ToolStripMenuItem updateToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
	}
}
