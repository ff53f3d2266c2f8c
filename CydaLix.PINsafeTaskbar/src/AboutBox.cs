/*
 * A fixed-size dialog that names the running assembly and its version. Its OK button carries
 * DialogResult.OK and is the accept button, so clicking it or pressing Enter closes the form when
 * it is shown modally.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace CydaLix.PINsafeTaskbar
{
	/// <summary>
	/// Shows the program's name and version.
	/// </summary>
	public class AboutBox : Form
	{
		/// <summary>
		/// Creates the form with the name and version of this assembly.
		/// </summary>
		public AboutBox()
		{
			InitializeComponent();
			AssemblyName assembly = Assembly.GetExecutingAssembly().GetName();
			// This runs after InitializeComponent, which creates lblName; the label reads the
			// assembly's simple name, a space, then the Version's text.
			lblName.Text = assembly.Name + " " + assembly.Version;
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
			this.lblName = new System.Windows.Forms.Label();
			this.btnOK = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblName
			// 
			this.lblName.Location = new System.Drawing.Point(8, 16);
			this.lblName.Name = "lblName";
			this.lblName.Size = new System.Drawing.Size(264, 20);
			this.lblName.TabIndex = 0;
			this.lblName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Location = new System.Drawing.Point(102, 48);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 24);
			this.btnOK.TabIndex = 1;
			this.btnOK.Text = "OK";
			// 
			// AboutBox
			// 
			this.AcceptButton = this.btnOK;
			this.ClientSize = new System.Drawing.Size(280, 80);
			this.Controls.Add(this.lblName);
			this.Controls.Add(this.btnOK);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AboutBox";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "About PINsafeTaskbar";
			this.ResumeLayout(false);
		}

		#endregion

		#region Private Instance Variables

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Label lblName;
		private System.Windows.Forms.Button btnOK;
		#endregion
	}
}
