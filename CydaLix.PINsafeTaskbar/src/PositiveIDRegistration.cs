/*
 * Asks a PositiveID client to send a registration key for a user, using a server from the settings
 * stored in the registry. The constructor loads those settings once into this form's own Settings
 * object and fills the user box and a drop-down of server names. Request Key looks the chosen name
 * up again and checks its port. It then copies the server's fields and the self-signed flag onto
 * the client and reports the client's result in a message box.
 */
using System;
using System.Windows.Forms;
using CydaLix.PINsafeTools;
using LorriLin.PositiveID;

namespace CydaLix.PINsafeTaskbar
{
	/// <summary>
	/// Requests a PositiveID registration key for a user from one of the configured servers.
	/// </summary>
	public class PositiveIDRegistration : Form
	{
		/// <summary>
		/// Creates the form for the settings stored in the registry.
		/// </summary>
		public PositiveIDRegistration()
		{
			InitializeComponent();
			// With nothing stored, Load yields defaults, so the user box and the server list come
			// out empty.
			settings.Load();
			txtUser.Text = settings.Username;
			foreach (ServerSettings server in settings.Servers)
			{
				cmbServer.Items.Add(server.Name);
			}
			if (cmbServer.Items.Count > 0)
			{
				// Preselecting the first name keeps SelectedItem set whenever any server exists.
				cmbServer.SelectedIndex = 0;
			}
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
			this.lblUser = new System.Windows.Forms.Label();
			this.txtUser = new System.Windows.Forms.TextBox();
			this.lblServer = new System.Windows.Forms.Label();
			this.cmbServer = new System.Windows.Forms.ComboBox();
			this.btnRequest = new System.Windows.Forms.Button();
			this.btnClose = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblUser
			// 
			this.lblUser.AutoSize = true;
			this.lblUser.Location = new System.Drawing.Point(8, 12);
			this.lblUser.Name = "lblUser";
			this.lblUser.TabIndex = 0;
			this.lblUser.Text = "Username:";
			// 
			// txtUser
			// 
			this.txtUser.Location = new System.Drawing.Point(80, 8);
			this.txtUser.Name = "txtUser";
			this.txtUser.Size = new System.Drawing.Size(192, 20);
			this.txtUser.TabIndex = 1;
			// 
			// lblServer
			// 
			this.lblServer.AutoSize = true;
			this.lblServer.Location = new System.Drawing.Point(8, 40);
			this.lblServer.Name = "lblServer";
			this.lblServer.TabIndex = 2;
			this.lblServer.Text = "Server:";
			// 
			// cmbServer
			// 
			this.cmbServer.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbServer.Location = new System.Drawing.Point(80, 36);
			this.cmbServer.Name = "cmbServer";
			this.cmbServer.Size = new System.Drawing.Size(192, 21);
			this.cmbServer.TabIndex = 3;
			// 
			// btnRequest
			// 
			this.btnRequest.Location = new System.Drawing.Point(96, 68);
			this.btnRequest.Name = "btnRequest";
			this.btnRequest.Size = new System.Drawing.Size(95, 24);
			this.btnRequest.TabIndex = 4;
			this.btnRequest.Text = "Request Key";
			this.btnRequest.Click += new System.EventHandler(this.BtnRequestClick);
			// 
			// btnClose
			// 
			this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnClose.Location = new System.Drawing.Point(197, 68);
			this.btnClose.Name = "btnClose";
			this.btnClose.Size = new System.Drawing.Size(75, 24);
			this.btnClose.TabIndex = 5;
			this.btnClose.Text = "Close";
			// 
			// PositiveIDRegistration
			// 
			this.AcceptButton = this.btnRequest;
			this.CancelButton = this.btnClose;
			this.ClientSize = new System.Drawing.Size(280, 100);
			this.Controls.Add(this.lblUser);
			this.Controls.Add(this.txtUser);
			this.Controls.Add(this.lblServer);
			this.Controls.Add(this.cmbServer);
			this.Controls.Add(this.btnRequest);
			this.Controls.Add(this.btnClose);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "PositiveIDRegistration";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "PositiveID Registrations";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private void BtnRequestClick(object sender, EventArgs e)
		{
			// The lookup is by name, so when two servers share a name the first in the list is
			// used.
			ServerSettings server = settings[(string)cmbServer.SelectedItem];
			int port;
			// Port is stored as text, so it is parsed here. "8443" passes as 8443, while "" or
			// "80a" stops with the error, which appends the text that failed.
			if (server == null || !Int32.TryParse(server.Port, out port))
			{
				MessageBox.Show(this, global::CydaLix.PINsafeTaskbar.Properties.Resources.Invalid_Port + (server == null ? "" : server.Port),
				                global::CydaLix.PINsafeTaskbar.Properties.Resources.Invalid_Configuration,
				                MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			using (PositiveIDClient pid = new PositiveIDClient())
			{
				pid.Server = server.Server;
				pid.Port = port;
				pid.Context = server.Path;
				pid.SSL = server.SslEnabled;
				pid.AllowSelfSigned = settings.PermitSelfSigned;
				pid.UserName = txtUser.Text;
				if (pid.RequestRegistrationKey()) {
					MessageBox.Show(this, "A registration key has been sent to " + pid.UserName + ".", Text,
					                MessageBoxButtons.OK, MessageBoxIcon.Information);
				} else {
					MessageBox.Show(this, pid.LastError, global::CydaLix.PINsafeTaskbar.Properties.Resources.Error,
					                MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
		}

		#region Private Instance Variables

		private readonly Settings settings = new Settings();
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Label lblUser;
		private System.Windows.Forms.TextBox txtUser;
		private System.Windows.Forms.Label lblServer;
		private System.Windows.Forms.ComboBox cmbServer;
		private System.Windows.Forms.Button btnRequest;
		private System.Windows.Forms.Button btnClose;
		#endregion
	}
}
