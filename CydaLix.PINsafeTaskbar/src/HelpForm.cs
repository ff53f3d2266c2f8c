/*
 * A read-only dialog that lists the command line options. The text is one fixed string set in
 * InitializeComponent, in a monospaced font so its columns line up.
 */
using System;
using System.Windows.Forms;

namespace CydaLix.PINsafeTaskbar
{
	/// <summary>
	/// Shows the command line options.
	/// </summary>
	public class HelpForm : Form
	{
		/// <summary>
		/// Creates the form.
		/// </summary>
		public HelpForm()
		{
			InitializeComponent();
		}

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

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.txtOptions = new System.Windows.Forms.TextBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// txtOptions
			// 
			this.txtOptions.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 8.25F);
			this.txtOptions.Location = new System.Drawing.Point(8, 8);
			this.txtOptions.Multiline = true;
			this.txtOptions.Name = "txtOptions";
			this.txtOptions.ReadOnly = true;
			this.txtOptions.Size = new System.Drawing.Size(600, 250);
			this.txtOptions.TabIndex = 0;
			this.txtOptions.TabStop = false;
			this.txtOptions.Text = "PINsafeTaskbar [option]\r\n\r\n" +
				"(none)           Start the taskbar.\r\n" +
				"-c               Clear the settings stored in the registry.\r\n" +
				"-e [file]        Export the stored settings to a file.\r\n" +
				"-i [file]        Import the settings from a file and store them.\r\n" +
				"-l               List the servers and show the security string of one.\r\n" +
				"-s [noreg] [user] [server]\r\n" +
				"                 Show the security string of a user on a server.\r\n" +
				"                 user=NAME and server=NAME may stand in any place;\r\n" +
				"                 noreg leaves the registry out.\r\n" +
				"-n               Start the taskbar without reading the registry.\r\n\r\n" +
				"An option may start with - or /. Without a file, -e and -i ask for one.\r\n" +
				"Any other option shows this help.";
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Location = new System.Drawing.Point(533, 266);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 24);
			this.btnOK.TabIndex = 1;
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.BtnOKClick);
			// 
			// HelpForm
			// 
			this.AcceptButton = this.btnOK;
			this.ClientSize = new System.Drawing.Size(616, 298);
			this.Controls.Add(this.txtOptions);
			this.Controls.Add(this.btnOK);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "HelpForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "PINsafe Taskbar Command Line Options";
			this.ResumeLayout(false);
		}

		#endregion

		/// <summary>
		/// OK carries DialogResult.OK and also closes here, so the form closes even when it is
		/// shown modelessly.
		/// </summary>
		private void BtnOKClick(object sender, EventArgs e)
		{
			Close();
		}

		#region Private Instance Variables

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.TextBox txtOptions;
		private System.Windows.Forms.Button btnOK;
		#endregion
	}
}
