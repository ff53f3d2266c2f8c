/*
 * Lists server names from a Settings object and passes the chosen name, with that object, to
 * SecurityString.ShowSecurityString. The parameterless constructor first runs the other one with a
 * fresh Settings and then loads it from the registry. As a result, the list filled on the Load
 * event shows the stored servers. Double-click and Show share one handler.
 */
using System;
using System.Windows.Forms;
using CydaLix.PINsafeTools;

namespace CydaLix.PINsafeTaskbar
{
	/// <summary>
	/// Lists the configured servers and shows the security string of the one chosen.
	/// </summary>
	public class ServersForm : Form
	{
		/// <summary>
		/// Creates the form for the settings stored in the registry.
		/// </summary>
		public ServersForm() : this(new Settings())
		{
			// This fills the same object the chained constructor already stored in the field.
			settings.Load();
		}

		/// <summary>
		/// Creates the form for the given settings.
		/// </summary>
		public ServersForm(Settings settings)
		{
			InitializeComponent();
			this.settings = settings;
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
			this.lstServers = new System.Windows.Forms.ListBox();
			this.btnShow = new System.Windows.Forms.Button();
			this.btnClose = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lstServers
			// 
			this.lstServers.Location = new System.Drawing.Point(8, 8);
			this.lstServers.Name = "lstServers";
			this.lstServers.Size = new System.Drawing.Size(260, 134);
			this.lstServers.TabIndex = 0;
			this.lstServers.DoubleClick += new System.EventHandler(this.BtnShowClick);
			// 
			// btnShow
			// 
			this.btnShow.Location = new System.Drawing.Point(112, 150);
			this.btnShow.Name = "btnShow";
			this.btnShow.Size = new System.Drawing.Size(75, 24);
			this.btnShow.TabIndex = 1;
			this.btnShow.Text = "Show";
			this.btnShow.Click += new System.EventHandler(this.BtnShowClick);
			// 
			// btnClose
			// 
			this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnClose.Location = new System.Drawing.Point(193, 150);
			this.btnClose.Name = "btnClose";
			this.btnClose.Size = new System.Drawing.Size(75, 24);
			this.btnClose.TabIndex = 2;
			this.btnClose.Text = "Close";
			this.btnClose.Click += new System.EventHandler(this.BtnCloseClick);
			// 
			// ServersForm
			// 
			this.AcceptButton = this.btnShow;
			this.CancelButton = this.btnClose;
			this.ClientSize = new System.Drawing.Size(276, 182);
			this.Controls.Add(this.lstServers);
			this.Controls.Add(this.btnShow);
			this.Controls.Add(this.btnClose);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ServersForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "PINsafe Servers";
			this.Load += new System.EventHandler(this.ServersFormLoad);
			this.ResumeLayout(false);
		}

		#endregion

		private void ServersFormLoad(object sender, EventArgs e)
		{
			foreach (ServerSettings server in settings.Servers)
			{
				lstServers.Items.Add(server.Name);
			}
		}

		private void BtnShowClick(object sender, EventArgs e)
		{
			// With nothing selected, as on an empty list, nothing happens.
			if (lstServers.SelectedItem != null)
			{
				SecurityString.ShowSecurityString(settings, (string)lstServers.SelectedItem);
			}
		}

		private void BtnCloseClick(object sender, EventArgs e)
		{
			Close();
		}

		#region Private Instance Variables

		private Settings settings;
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.ListBox lstServers;
		private System.Windows.Forms.Button btnShow;
		private System.Windows.Forms.Button btnClose;
		#endregion
	}
}
