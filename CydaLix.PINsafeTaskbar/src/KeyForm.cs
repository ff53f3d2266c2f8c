/*
 * A modal prompt for a PositiveID registration key. OK or Enter returns DialogResult.OK, and
 * Cancel or Escape returns Cancel. The caller then reads Key.
 */
using System;
using System.Windows.Forms;

namespace CydaLix.PINsafeTaskbar
{
	/// <summary>
	/// Asks for the PositiveID registration key.
	/// </summary>
	public class KeyForm : Form
	{
		/// <summary>
		/// Creates the form.
		/// </summary>
		public KeyForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The key entered.
		/// </summary>
		public string Key
		{
			// The text is returned as typed, untrimmed and unchecked, so it can be empty even
			// after OK.
			get { return txtKey.Text; }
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
			this.lblKey = new System.Windows.Forms.Label();
			this.txtKey = new System.Windows.Forms.TextBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblKey
			// 
			this.lblKey.AutoSize = true;
			this.lblKey.Location = new System.Drawing.Point(8, 12);
			this.lblKey.Name = "lblKey";
			this.lblKey.TabIndex = 0;
			this.lblKey.Text = "Registration key:";
			// 
			// txtKey
			// 
			this.txtKey.Location = new System.Drawing.Point(110, 8);
			this.txtKey.Name = "txtKey";
			this.txtKey.Size = new System.Drawing.Size(162, 20);
			this.txtKey.TabIndex = 1;
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Location = new System.Drawing.Point(116, 40);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 24);
			this.btnOK.TabIndex = 2;
			this.btnOK.Text = "OK";
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(197, 40);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 24);
			this.btnCancel.TabIndex = 3;
			this.btnCancel.Text = "Cancel";
			// 
			// KeyForm
			// 
			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(280, 72);
			this.Controls.Add(this.lblKey);
			this.Controls.Add(this.txtKey);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "KeyForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "PositiveID Registration";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		#region Private Instance Variables

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Label lblKey;
		private System.Windows.Forms.TextBox txtKey;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
		#endregion
	}
}
