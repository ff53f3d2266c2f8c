/*
 * Edits a caller's Settings object in place through two property grids. One grid shows the general
 * settings. The other shows the server picked in a list that holds the ServerSettings objects
 * themselves. OK saves to the registry and returns OK. Any other close reloads from the registry,
 * so the caller's object goes back to the stored state.
 */
using System;
using System.Windows.Forms;
using CydaLix.PINsafeTools;

namespace CydaLix.PINsafeTaskbar
{
	/// <summary>
	/// Edits the settings and their servers; OK stores them in the registry.
	/// </summary>
	public class SettingsForm : Form
	{
		/// <summary>
		/// Creates the form for the given settings, which it edits in place.
		/// </summary>
		public SettingsForm(Settings settings)
		{
			InitializeComponent();
			this.settings = settings;
			ShowSettings();
		}

		/// <summary>
		/// Whether the settings are complete now.
		/// </summary>
		public bool Configured
		{
			get { return settings.Configured; }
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

		/// <summary>
		/// Puts the settings and the server list into the controls.
		/// </summary>
		private void ShowSettings()
		{
			pgSettings.SelectedObject = settings;
			// After Load the same object is assigned again, so Refresh makes the grid reread its
			// changed values.
			pgSettings.Refresh();
			pgServer.SelectedObject = null;
			lstServers.Items.Clear();
			// The list holds the objects, which display their Name through ToString. Servers is
			// hidden from pgSettings, so servers are edited only through this list.
			lstServers.Items.AddRange(settings.Servers.ToArray());
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.pgSettings = new System.Windows.Forms.PropertyGrid();
			this.lstServers = new System.Windows.Forms.ListBox();
			this.btnAdd = new System.Windows.Forms.Button();
			this.btnRemove = new System.Windows.Forms.Button();
			this.pgServer = new System.Windows.Forms.PropertyGrid();
			this.btnImport = new System.Windows.Forms.Button();
			this.btnExport = new System.Windows.Forms.Button();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// pgSettings
			// 
			this.pgSettings.Location = new System.Drawing.Point(8, 8);
			this.pgSettings.Name = "pgSettings";
			this.pgSettings.Size = new System.Drawing.Size(310, 370);
			this.pgSettings.TabIndex = 0;
			// 
			// lstServers
			// 
			this.lstServers.Location = new System.Drawing.Point(326, 8);
			this.lstServers.Name = "lstServers";
			this.lstServers.Size = new System.Drawing.Size(306, 95);
			this.lstServers.TabIndex = 1;
			this.lstServers.SelectedIndexChanged += new System.EventHandler(this.LstServersSelectedIndexChanged);
			// 
			// btnAdd
			// 
			this.btnAdd.Location = new System.Drawing.Point(326, 108);
			this.btnAdd.Name = "btnAdd";
			this.btnAdd.Size = new System.Drawing.Size(75, 24);
			this.btnAdd.TabIndex = 2;
			this.btnAdd.Text = "Add";
			this.btnAdd.Click += new System.EventHandler(this.BtnAddClick);
			// 
			// btnRemove
			// 
			this.btnRemove.Location = new System.Drawing.Point(406, 108);
			this.btnRemove.Name = "btnRemove";
			this.btnRemove.Size = new System.Drawing.Size(75, 24);
			this.btnRemove.TabIndex = 3;
			this.btnRemove.Text = "Remove";
			this.btnRemove.Click += new System.EventHandler(this.BtnRemoveClick);
			// 
			// pgServer
			// 
			this.pgServer.Location = new System.Drawing.Point(326, 138);
			this.pgServer.Name = "pgServer";
			this.pgServer.Size = new System.Drawing.Size(306, 240);
			this.pgServer.TabIndex = 4;
			this.pgServer.PropertyValueChanged += new System.Windows.Forms.PropertyValueChangedEventHandler(this.PgServerPropertyValueChanged);
			// 
			// btnImport
			// 
			this.btnImport.Location = new System.Drawing.Point(8, 386);
			this.btnImport.Name = "btnImport";
			this.btnImport.Size = new System.Drawing.Size(75, 24);
			this.btnImport.TabIndex = 5;
			this.btnImport.Text = "Import...";
			this.btnImport.Click += new System.EventHandler(this.BtnImportClick);
			// 
			// btnExport
			// 
			this.btnExport.Location = new System.Drawing.Point(88, 386);
			this.btnExport.Name = "btnExport";
			this.btnExport.Size = new System.Drawing.Size(75, 24);
			this.btnExport.TabIndex = 6;
			this.btnExport.Text = "Export...";
			this.btnExport.Click += new System.EventHandler(this.BtnExportClick);
			// 
			// btnOK
			// 
			this.btnOK.Location = new System.Drawing.Point(476, 386);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 24);
			this.btnOK.TabIndex = 7;
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.BtnOKClick);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(557, 386);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 24);
			this.btnCancel.TabIndex = 8;
			this.btnCancel.Text = "Cancel";
			// 
			// SettingsForm
			// 
			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(640, 418);
			this.Controls.Add(this.pgSettings);
			this.Controls.Add(this.lstServers);
			this.Controls.Add(this.btnAdd);
			this.Controls.Add(this.btnRemove);
			this.Controls.Add(this.pgServer);
			this.Controls.Add(this.btnImport);
			this.Controls.Add(this.btnExport);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SettingsForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "PINsafe Server Settings";
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.SettingsFormFormClosed);
			this.ResumeLayout(false);
		}

		#endregion

		private void LstServersSelectedIndexChanged(object sender, EventArgs e)
		{
			pgServer.SelectedObject = lstServers.SelectedItem;
		}

		private void PgServerPropertyValueChanged(object s, PropertyValueChangedEventArgs e)
		{
			// Shows a changed name in the list.
			lstServers.Items[lstServers.SelectedIndex] = pgServer.SelectedObject;
		}

		private void BtnAddClick(object sender, EventArgs e)
		{
			ServerSettings server = new ServerSettings();
			// The number comes from the count: with two servers the new one is "Server 3". After a
			// removal this can repeat an existing name.
			server.Name = "Server " + (settings.ServerCount + 1);
			server.Port = "80";
			settings.Servers.Add(server);
			// Items.Add returns the new index, and selecting that index shows the server in
			// pgServer.
			lstServers.SelectedIndex = lstServers.Items.Add(server);
		}

		private void BtnRemoveClick(object sender, EventArgs e)
		{
			if (lstServers.SelectedItem != null)
			{
				settings.Servers.Remove((ServerSettings)lstServers.SelectedItem);
				ShowSettings();
			}
		}

		private void BtnImportClick(object sender, EventArgs e)
		{
			// The import stores what it read, so loading picks it up.
			if (PINsafeTaskbar.ImportSettings() != null)
			{
				settings.Load();
				ShowSettings();
			}
		}

		private void BtnExportClick(object sender, EventArgs e)
		{
			// This passes the object being edited, not what the registry holds, so unsaved changes
			// go out too.
			PINsafeTaskbar.ExportSettings(settings);
		}

		private void BtnOKClick(object sender, EventArgs e)
		{
			settings.Save();
			// btnOK has no DialogResult of its own. Setting it here after the save closes a modal
			// form and lets FormClosed see OK.
			DialogResult = DialogResult.OK;
		}

		private void SettingsFormFormClosed(object sender, FormClosedEventArgs e)
		{
			// Anything but OK drops the edits.
			if (DialogResult != DialogResult.OK)
			{
				settings.Load();
				ShowSettings();
			}
		}

		#region Private Instance Variables

		private Settings settings;
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.PropertyGrid pgSettings;
		private System.Windows.Forms.ListBox lstServers;
		private System.Windows.Forms.Button btnAdd;
		private System.Windows.Forms.Button btnRemove;
		private System.Windows.Forms.PropertyGrid pgServer;
		private System.Windows.Forms.Button btnImport;
		private System.Windows.Forms.Button btnExport;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
		#endregion
	}
}
