using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Security.Principal;
using System.Threading;
using CydaLix.PINsafeImage;
using CydaLix.PINsafeTools;
using LorriLin.PositiveID;

namespace CydaLix.PINsafeTaskbar
{
	/// <summary>
	/// Displays the PINsafe taskbar
	/// </summary>
	public class PINsafeTaskbar : System.Windows.Forms.Form
	{
		/// <summary>
		/// The default filename for importing and exporting settings.
		/// </summary>
		private const String DEFAULT_SETTINGS_FILE = "PINsafeSettings.xml";
		
		/// <summary>
		/// Main mutex.
		/// </summary>
		private static Mutex mutex;
		/// <summary>
		/// Single instance of taskbar.
		/// </summary>
		private static PINsafeTaskbar taskbar = null;
		/// <summary>
		/// Application context.
		/// </summary>
		private static ApplicationContext context = null;
		/// <summary>
		/// Our icon in the taskbar notification area.
		/// </summary>
		private System.Windows.Forms.NotifyIcon notifyIcon;
		/// <summary>
		/// Our context menu attached to the icon.
		/// </summary>
		private System.Windows.Forms.ContextMenu contextMenu;
		/// <summary>
		/// The get image item on the menu.
		/// </summary>
		private System.Windows.Forms.MenuItem getImageItem;
		/// <summary>
		/// The settings item on the menu.
		/// </summary>
		private System.Windows.Forms.MenuItem settingsItem;
		/// <summary>
		/// The exit item on the menu.
		/// </summary>
		private System.Windows.Forms.MenuItem exitItem;
		/// <summary>
		/// Timer to test for valid settings on taskbar startup.
		/// </summary>
		private System.Windows.Forms.Timer settingsTimer;
		/// <summary>
		/// Component container.
		/// </summary>
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// The settings currently in use.
		/// </summary>
		private readonly Settings settings;
		/// <summary>
		/// The settings form currently used, or null if no settings form active.
		/// </summary>
		private SettingsForm setForm = null;
		private MenuItem pidItem;
		private MenuItem helpSeparator;
		private MenuItem mnuHelp;
		private MenuItem aboutSeparator;
		private MenuItem mnuAbout;
		private MenuItem exitSeparator;
		private MenuItem mnuGetIndex;
		private MenuItem mnuGetMessage;
		private MenuItem mnuPositiveID;
		private MenuItem settingsSeparator;

		/// <summary>
		/// Creates a new PINsafe Taskbar 
		/// </summary>
		public PINsafeTaskbar()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			
			// Note: components must be instantiated after the call to InitializeComponents
			// because that routine clears the components container and this would dispose of our components.
			settings = new Settings();
			// Settings must be loaded before UpdateMenu, which reads the server count and names.
			settings.Load();
			UpdateMenu();
			
			// Initialize PositiveID
			if (settings.PositiveIDEnabled) {
				// Creating a client tests whether the PositiveID library can be loaded. If it
				// cannot, the option is hidden and left unchecked.
				try {
					new PositiveIDClient();
					pidItem.Visible = true;
					pidItem.Checked = true;
					mnuPositiveID.Enabled = true;
				} catch {
					MessageBox.Show(global::CydaLix.PINsafeTaskbar.Properties.Resources.PositiveID_Load_Failed,
					                global::CydaLix.PINsafeTaskbar.Properties.Resources.Error,
					                MessageBoxButtons.OK, MessageBoxIcon.Error);
					pidItem.Checked = false;
					settings.PositiveIDEnabled = false;
					pidItem.Visible = false;
					mnuPositiveID.Visible = false;
				}
			} else {
				// With PositiveID turned off, the option stays visible so it can be switched on,
				// but registrations stay disabled.
				pidItem.Visible = true;
				pidItem.Checked = false;
				mnuPositiveID.Enabled = false;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer generated method to initialize the form.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PINsafeTaskbar));
			this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.contextMenu = new System.Windows.Forms.ContextMenu();
			this.getImageItem = new System.Windows.Forms.MenuItem();
			this.mnuGetIndex = new System.Windows.Forms.MenuItem();
			this.mnuGetMessage = new System.Windows.Forms.MenuItem();
			this.settingsSeparator = new System.Windows.Forms.MenuItem();
			this.settingsItem = new System.Windows.Forms.MenuItem();
			this.pidItem = new System.Windows.Forms.MenuItem();
			this.mnuPositiveID = new System.Windows.Forms.MenuItem();
			this.helpSeparator = new System.Windows.Forms.MenuItem();
			this.mnuHelp = new System.Windows.Forms.MenuItem();
			this.aboutSeparator = new System.Windows.Forms.MenuItem();
			this.mnuAbout = new System.Windows.Forms.MenuItem();
			this.exitSeparator = new System.Windows.Forms.MenuItem();
			this.exitItem = new System.Windows.Forms.MenuItem();
			this.settingsTimer = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// notifyIcon
			// 
			this.notifyIcon.ContextMenu = this.contextMenu;
			this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
			this.notifyIcon.Text = "PINsafe Taskbar";
			this.notifyIcon.Visible = true;
			this.notifyIcon.DoubleClick += new System.EventHandler(this.NotifyIconDoubleClick);
			// 
			// contextMenu
			// 
			this.contextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
									this.getImageItem,
									this.mnuGetIndex,
									this.mnuGetMessage,
									this.settingsSeparator,
									this.settingsItem,
									this.pidItem,
									this.mnuPositiveID,
									this.helpSeparator,
									this.mnuHelp,
									this.aboutSeparator,
									this.mnuAbout,
									this.exitSeparator,
									this.exitItem});
			// 
			// getImageItem
			// 
			this.getImageItem.DefaultItem = true;
			this.getImageItem.Index = 0;
			this.getImageItem.Text = "Get Image...";
			this.getImageItem.Click += new System.EventHandler(this.GetImageItemClick);
			// 
			// mnuGetIndex
			// 
			this.mnuGetIndex.Index = 1;
			this.mnuGetIndex.Text = "Get String Index";
			this.mnuGetIndex.Click += new System.EventHandler(this.MnuGetIndexClick);
			// 
			// mnuGetMessage
			// 
			this.mnuGetMessage.Index = 2;
			this.mnuGetMessage.Text = "Request Security String";
			this.mnuGetMessage.Click += new System.EventHandler(this.MnuGetMessageClick);
			// 
			// settingsSeparator
			// 
			this.settingsSeparator.Index = 3;
			this.settingsSeparator.Text = "-";
			// 
			// settingsItem
			// 
			this.settingsItem.Index = 4;
			this.settingsItem.Text = "Server Settings...";
			this.settingsItem.Click += new System.EventHandler(this.SettingsItemClick);
			// 
			// pidItem
			// 
			this.pidItem.Index = 5;
			this.pidItem.Text = "Use PositiveID";
			this.pidItem.Click += new System.EventHandler(this.PidItemClick);
			// 
			// mnuPositiveID
			// 
			this.mnuPositiveID.Enabled = false;
			this.mnuPositiveID.Index = 6;
			this.mnuPositiveID.Text = "PositiveID Registrations...";
			this.mnuPositiveID.Click += new System.EventHandler(this.MnuPositiveIdClick);
			// 
			// helpSeparator
			// 
			this.helpSeparator.Index = 7;
			this.helpSeparator.Text = "-";
			// 
			// mnuHelp
			// 
			this.mnuHelp.Index = 8;
			this.mnuHelp.Text = "Command line options...";
			this.mnuHelp.Click += new System.EventHandler(this.MnuHelpClick);
			// 
			// aboutSeparator
			// 
			this.aboutSeparator.Index = 9;
			this.aboutSeparator.Text = "-";
			// 
			// mnuAbout
			// 
			this.mnuAbout.Index = 10;
			this.mnuAbout.Text = "About PINsafeTaskbar...";
			this.mnuAbout.Click += new System.EventHandler(this.MnuAboutClick);
			// 
			// exitSeparator
			// 
			this.exitSeparator.Index = 11;
			this.exitSeparator.Text = "-";
			// 
			// exitItem
			// 
			this.exitItem.Index = 12;
			this.exitItem.Text = "Exit";
			this.exitItem.Click += new System.EventHandler(this.ExitItemClick);
			// 
			// settingsTimer
			// 
			this.settingsTimer.Enabled = true;
			this.settingsTimer.Tick += new System.EventHandler(this.SettingsTimerTick);
			// 
			// PINsafeTaskbar
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(292, 266);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "PINsafeTaskbar";
			this.Text = "PINsafeTaskbar";
			this.ResumeLayout(false);

		}
		
		/// <summary>
		/// Start of PINsafe taskbar.
		/// </summary>
		/// <param name="args">
		/// Command line arguments
		/// </param>
		[STAThread]
		static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.DoEvents();
			
			bool start = true;	// Flag to indicate that we'll start taskbar.
			bool reg = true; // Flag to indicate if registry access is permitted.
			if (args.Length > 0) {
				start = false;
				
				String option = args[0];
				char c = Char.ToLower(option[0]);
				// Lets "-x" and "/x" select option x. A bare word uses its own first letter, so
				// "export" acts like "-e" and "list" like "-l". A lone "-" or "/" falls through
				// with c unchanged, which reaches the default branch.
				if ((c == '-' || c == '/') && option.Length > 1) {
					c = Char.ToLower(option[1]);
				}
				
				String filename = null;
				switch (c) {
					case 'c':	// Remove
					{
						ClearRegistry();
						break;
					}
					case 'e':	// Export
					{
						if (args.Length > 1) {
							filename = args[1];
						}
						if (filename == null) {
							ExportSettings();
						} else {
							ExportSettings(filename);
						}
						break;
					}
					case 'i':		// Import
					{
						if (args.Length > 1) {
							filename = args[1];
						}
						if (filename == null) {
							ImportSettings();
						} else {
							ImportSettings(filename);
						}
						break;
					}
					case 'l':	// List servers
					{
						CheckSettings(true);
						ShowServers();
						break;
					}
					case 's':	// String
					{
						// An empty server name is passed on unchanged to ShowString. A null
						// userName makes ShowString fall back to the stored username.
						String serverName = "";
						String userName = null;
						// Arguments after "-s" are read by position unless written as tag=value. A
						// tag is matched on its first letter only, so "s=" and "server=" both set
						// the server. A plain word in first place is the username. In second place
						// it is the username if "noreg" came first, otherwise the server. In third
						// place it is always the server. For example, "-s bob srv1" gives user bob
						// and server srv1, and "-s noreg bob srv1" gives the same with the
						// registry skipped.
						if (args.Length > 1) {
							String arg1 = args[1];
							String arg2 = args.Length > 2 ? args[2] : null;
							String arg3 = args.Length > 3 ? args[3] : null;
							int idx = arg1.IndexOf('=');
							if (idx > 0){
								String tag = arg1.Substring(0, idx);
								String val = arg1.Substring(idx+1);
								char x = Char.ToLower(tag[0]);
								if (x == 's') {
									serverName = val;
								} else if (x == 'u') {
									userName = val;
								}
							} else if (String.Compare(arg1, "noreg", StringComparison.OrdinalIgnoreCase) == 0) {
								reg = false;
							} else {
								userName = arg1;
							}
							if (arg2 != null) {
								idx = arg2.IndexOf('=');
								if (idx > 0) {
									String tag = arg2.Substring(0, idx);
									String val = arg2.Substring(idx+1);
									char x = Char.ToLower(tag[0]);
									switch (x) {
										case 's':
											serverName = val;
											break;
										case 'u':
											userName = val;
											break;
									}
								} else if (String.Compare(arg2, "noreg", StringComparison.OrdinalIgnoreCase) == 0) {
									reg = false;
								} else if (!reg) {
									userName = arg2;
								} else {
									serverName = arg2;
								}
							}
							if (arg3 != null) {
								idx = arg3.IndexOf('=');
								if (idx > 0) {
									String tag = arg3.Substring(0, idx);
									String val = arg3.Substring(idx+1);
									char x = Char.ToLower(tag[0]);
									switch (x) {
										case 's':
											serverName = val;
											break;
										case 'u':
											userName = val;
											break;
									}
								} else if (String.Compare(arg3, "noreg", StringComparison.OrdinalIgnoreCase) == 0) {
									reg = false;
								} else {
									serverName = arg3;
								}
							}
						}
						Settings settings = CheckSettings(reg);
						ShowString(settings, serverName, userName);
						break;
					}
					// Unlike every other option, "-n" still starts the taskbar, only without
					// loading settings from the registry.
					case 'n':	// No registry
					{
						reg = false;
						start = true;
						break;
					}
					default:
					{
						ShowOptions();
						break;
					}
				}
			}
			if (start) {
				bool createdNew;
				// The named mutex is system-wide. createdNew is false when another process already
				// holds it, and that is how a second copy detects the first.
				mutex = new Mutex(true, "PINsafeTaskbar", out createdNew);
				if (!createdNew){
					MessageBox.Show(global::CydaLix.PINsafeTaskbar.Properties.Resources.Already_Running, global::CydaLix.PINsafeTaskbar.Properties.Resources.Error, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				} else {
					CheckSettings(reg);
					StartTaskbar();
				}
			}
			// Keeps the mutex reachable until Main returns, so it cannot be collected and released
			// while the taskbar is running. A second instance would otherwise stop detecting the
			// first.
			GC.KeepAlive(mutex);
		}
		
		/// <summary>
		/// Import settings from a specified file.
		/// </summary>
		/// <returns>
		/// Settings
		/// </returns>
		internal static Settings ImportSettings() {
			OpenFileDialog openFileDialog = new OpenFileDialog();
			openFileDialog.Filter = global::CydaLix.PINsafeTaskbar.Properties.Resources.XML_Filter;
			openFileDialog.InitialDirectory = Path.GetDirectoryName(Application.ExecutablePath);
			openFileDialog.FileName = DEFAULT_SETTINGS_FILE;
			if (openFileDialog.ShowDialog() == DialogResult.OK) {
				return ImportSettings(openFileDialog.FileName);
			}
			return null;
		}
		
		/// <summary>
		/// Check for valid Settings.
		/// </summary>
		/// <param name="reg">
		/// Read settings from the Registry.
		/// </param>
		private static Settings CheckSettings(bool reg) {
			Settings settings = new Settings();
			if (reg) {
				settings.Load();
			}
			if (!settings.Configured) {
				String path = Application.ExecutablePath;
				// Keeps everything up to and including the last backslash. For example,
				// "C:\Apps\PINsafeTaskbar.exe" becomes "C:\Apps\", and the default settings file
				// is looked for next to the executable.
				path = path.Substring(0, path.LastIndexOf('\\')+1);
				String filename = path + DEFAULT_SETTINGS_FILE;
				if (File.Exists(filename)) {
					// The import returns null on failure, and that null is what this method then
					// returns.
					settings = ImportSettings(filename);
					if (settings != null) {
						if (reg) {
							settings.Save();
						}
					}
				}
			}
			if (settings != null) {
				// A missing username is filled from the Windows login. With RemoveDomain set,
				// "CORP\bob" becomes "bob".
				if (String.IsNullOrEmpty(settings.Username)) {
					WindowsIdentity identity = WindowsIdentity.GetCurrent();
					if (identity != null) {
						String username = identity.Name;
						if (settings.RemoveDomain) {
							int idx = username.LastIndexOf('\\');
							if (idx >= 0) {
								username = username.Substring(idx+1);
							}
						}
						settings.Username = username;
					}
				}
			}
			return settings;
		}
		
		/// <summary>
		/// Clears the registry of any settings.
		/// </summary>
		private static void ClearRegistry(){
			Settings settings = new Settings();
			settings.Delete();
		}
		
		/// <summary>
		/// Import settings from a specified file with error reporting.
		/// </summary>
		/// <param name="filename">
		/// The name of the file to import the settings from.
		/// </param>
		/// <returns>
		/// Imported settings or null if error.
		/// </returns>
		private static Settings ImportSettings(String filename) {
			try {
				Settings settings = Settings.ImportSettings(filename);
				settings.Save();
				return settings;
			} catch (Exception) {
				MessageBox.Show(global::CydaLix.PINsafeTaskbar.Properties.Resources.Import_Failed,
				                global::CydaLix.PINsafeTaskbar.Properties.Resources.Import_Failed_Title,
				                MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			return null;
		}
		
		/// <summary>
		/// Export current settings.
		/// </summary>
		private static void ExportSettings() {
			Settings settings = new Settings();
			settings.Load();
			ExportSettings(settings);
		}
		
		/// <summary>
		/// Use SaveFileDialog to export settings.
		/// </summary>
		internal static void ExportSettings(Settings settings) {
			SaveFileDialog saveFileDialog = new SaveFileDialog();
			saveFileDialog.Filter = global::CydaLix.PINsafeTaskbar.Properties.Resources.XML_Filter;
			saveFileDialog.InitialDirectory = Path.GetDirectoryName(Application.ExecutablePath);
			saveFileDialog.FileName = DEFAULT_SETTINGS_FILE;
			if (saveFileDialog.ShowDialog() == DialogResult.OK) {
				ExportSettings(saveFileDialog.FileName, settings);
			}
		}
		
		/// <summary>
		/// Export current settings to a specified file.
		/// </summary>
		/// <param name="filename">
		/// The file to export the settings to.
		/// </param>
		private static void ExportSettings(String filename){
			Settings settings = new Settings();
			settings.Load();
			ExportSettings(filename, settings);
		}
		
		/// <summary>
		/// Export settings to a specified file.
		/// </summary>
		/// <param name="filename">
		/// The file to export the settings to.
		/// </param>
		/// <param name="settings">
		/// Settings.
		/// </param>
		private static void ExportSettings(String filename, Settings settings){
			try {
				settings.ExportSettings(filename);
			} catch (Exception e) {
				MessageBox.Show(global::CydaLix.PINsafeTaskbar.Properties.Resources.Export_Failed + e.Message,
				                global::CydaLix.PINsafeTaskbar.Properties.Resources.Export_Failed_Title,
				                MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
		
		/// <summary>
		/// Get string for user.
		/// </summary>
		/// <param name="serverName">
		/// The name of the server to use.
		/// </param>
		private static void ShowString(Settings settings, String serverName, String userName) {
			// Settings can arrive as null when CheckSettings found an import file that failed to
			// load. In that case the stored settings are loaded instead.
			if (settings == null) {
				settings = new Settings();
				settings.Load();
			}
			if (!settings.Configured) {
				SettingsForm form = new SettingsForm(settings);
				// Gives up silently if the user cancels or leaves the configuration incomplete.
				if (form.ShowDialog() != DialogResult.OK || !form.Configured) {
					return;
				}
			}
			
			SecurityString security = SecurityString.GetInstance(settings);
			security.ServerName = serverName;
			security.CloseDelay = settings.CloseDelay;
			if (userName != null) {
				security.Username = userName;
			} else if (settings.Username != null) {
				security.Username = settings.Username;
			}
			// Runs the form only when ServerName reads back as the requested value after
			// assignment. Otherwise nothing is shown.
			if (security.ServerName == serverName) {
				Application.Run(security);
			}
		}
		
		/// <summary>
		/// Display the command line options in a form.
		/// </summary>
		private static void ShowOptions() {
			HelpForm form = new HelpForm();
			Application.Run(form);
		}
		
		/// <summary>
		/// Display the servers form.
		/// </summary>
		private static void ShowServers() {
			ServersForm form = new ServersForm();
			Application.Run(form);
		}
		
		/// <summary>
		/// Start the PINsafe taskbar.
		/// </summary>
		private static void StartTaskbar() {
			taskbar = new PINsafeTaskbar();
			context = new ApplicationContext();
			Application.Run(context);
		}

		/// <summary>
		/// Stub method to open the image from the context menu.
		/// </summary>
		private void NotifyIconDoubleClick(object sender, EventArgs e)
		{
			// A null sender leaves the server name empty, so a double-click always uses the first
			// server.
			GetImageItemClick(null, null);
		}
		
		/// <summary>
		/// Method to open the image from the context menu.
		/// </summary>
		private void GetImageItemClick(object sender, EventArgs e)
		{
			GetImageItem(sender, ImageType.TURing);
		}
		
		/// <summary>
		/// Get the required image.
		/// </summary>
		/// <param name="sender">
		/// The sender for this event.
		/// </param>
		/// <param name="imgType">
		/// The type of image.
		/// </param>
		private void GetImageItem(Object sender, ImageType imgType) {
			if (!settings.Configured) {
				MessageBox.Show(this, global::CydaLix.PINsafeTaskbar.Properties.Resources.Configuration_Required,
				                global::CydaLix.PINsafeTaskbar.Properties.Resources.Configuration_Required_Title,
				                MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			String sname = "";
			if ((sender != null) && (sender is MenuItem)) {
				sname = (String) ((MenuItem) sender).Tag;
			}
			// An empty tag means the first configured server is used. Otherwise the server is
			// looked up by the name stored in the menu item's Tag.
			ServerSettings server = String.IsNullOrEmpty(sname) ? settings[0] : settings[sname];
			String username = settings.Username;
			if (username == null || username.Equals("")) {
				WindowsIdentity identity = WindowsIdentity.GetCurrent();
				if (identity != null) {
					username = identity.Name;
					if (username != null && settings.RemoveDomain) {
						// The domain is cut at the first backslash here, whereas CheckSettings
						// cuts at the last.
						int idx = username.IndexOf('\\');
						if (idx >= 0) {
							username = username.Substring(idx+1);
						}
					}
				}
			}
			// Force instantiation of our class if required.
			SecurityString security = SecurityString.GetInstance(settings);
			security.ServerName = sname;
			security.Username = username;
			security.ImageType = imgType;
			if (settings.PositiveIDEnabled) {
				// PositiveID is only attempted for direct connections. Any other connection type
				// stops here before an image is requested.
				if (server.ConnectionType != ServerType.DIRECT) {
					MessageBox.Show(this, global::CydaLix.PINsafeTaskbar.Properties.Resources.PositiveID_Direct_Only,
					                global::CydaLix.PINsafeTaskbar.Properties.Resources.PositiveID_Authentication_Failed,
					                MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
				try {
					int port;
					// The port is held as text in the server settings and must parse as an integer
					// before it reaches the client.
					if (!Int32.TryParse(server.Port, out port)) {
						MessageBox.Show(this, global::CydaLix.PINsafeTaskbar.Properties.Resources.Invalid_Port + server.Port,
						                global::CydaLix.PINsafeTaskbar.Properties.Resources.Invalid_Configuration,
						                MessageBoxButtons.OK, MessageBoxIcon.Error);
						return;
					}
					PositiveIDClient pid = new PositiveIDClient();
					pid.Server = server.Server;
					pid.UserName = username;
					pid.Context = server.Path;
					pid.Port = port;
					pid.SSL = server.SslEnabled;
					pid.AllowSelfSigned = settings.PermitSelfSigned;
					// Register this PINsafe Taskbar with PositiveID server
					int devId = pid.DeviceID;
					// A negative device ID means this computer is not yet registered. The loop
					// asks for a key and retries until registration succeeds or the user cancels
					// either dialog.
					if (devId < 0)	{
						KeyForm form = new KeyForm();
						bool registered;
						do {
							if (form.ShowDialog() == DialogResult.Cancel) {
								return;
							}
							pid.RegistrationKey = form.Key;
							registered = pid.Register();
							if (!registered) {
								String message = "Registration of your computer with the PositiveID server failed.";
								String reason = pid.LastError;
								if (!String.IsNullOrEmpty(reason)) {
									message = message + " Please see the error below for more details.\n\nError: " + reason;
								}
								if (MessageBox.Show(this, message,
								                    global::CydaLix.PINsafeTaskbar.Properties.Resources.PositiveID_Registration_Failed,
								                    MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) == DialogResult.Cancel) {
									return;
								}
							}
						} while (!registered);
					}
					security.PIDClient = pid;
				} catch {
					MessageBox.Show(global::CydaLix.PINsafeTaskbar.Properties.Resources.PositiveID_Load_Failed,
					                global::CydaLix.PINsafeTaskbar.Properties.Resources.Error,
					                MessageBoxButtons.OK, MessageBoxIcon.Error);
					pidItem.Checked = false;
					settings.PositiveIDEnabled = false;
					pidItem.Visible = false;
				}
			}
			if (security.RefreshImage()) {
				RunType runType = settings.ProgramRunType;
				String programName = settings.ProgramToRun;
				// No configured program forces RunType.NONE, so the switch and the AFTERIMAGE
				// check launch nothing.
				if (String.IsNullOrEmpty(programName)) {
					runType = RunType.NONE;
				}
				switch (runType) {
					case RunType.CRITERIA: {
						// Reduces the program path to a process name. For example,
						// "C:\Apps\client.exe" becomes "client". The program is launched only when
						// no process of that name is running.
						int idx = programName.LastIndexOf('\\');
						String processName = (idx < 0) ? programName : programName.Substring(idx+1);
						idx = processName.LastIndexOf('.');
						if (idx > 0) {
							processName = processName.Substring(0, idx);
						}
						Process[] processes = System.Diagnostics.Process.GetProcessesByName(processName);
						if (processes == null || processes.Length == 0) {
							RunExternalProgram();
						}
						break;
					}
					case RunType.IMMEDIATE: {
						RunExternalProgram();
						break;
					}
				}
				// The image dialog opens only when the form is not already showing. AFTERIMAGE
				// starts the program just before that modal dialog, and only in that case.
				if (!security.Visible) {
					if (runType == RunType.AFTERIMAGE) {
						RunExternalProgram();
					}
					security.ShowDialog();
				}		
			} else {
				// Hides the shared form when the refresh reports failure.
				security.Hide();
			}
		}
		
		private void RunExternalProgram() {
			Process process = new Process();
			process.StartInfo.UseShellExecute = true;
			process.StartInfo.FileName = settings.ProgramToRun;
			process.StartInfo.WorkingDirectory = settings.ProgramWorkingDirectory;
			// %USER% is replaced with the stored settings username, not the Windows name worked
			// out above. Arguments are passed to the shell as a single string.
			process.StartInfo.Arguments = settings.ProgramArguments.Replace("%USER%", settings.Username);
			process.Start();
		}
		
		/// <summary>
		/// Displays settings form.
		/// </summary>
		private void SettingsItemClick(object sender, EventArgs e)
		{
			// One settings form is kept and reused. If it is already open, it is only restored,
			// and a second dialog is not opened.
			if (setForm == null) {
				setForm = new SettingsForm(settings);
			}
			setForm.Focus();
			if (setForm.Visible) {
				if (setForm.WindowState == FormWindowState.Minimized) {
					setForm.WindowState = FormWindowState.Normal;
				}
				return;
			}
			// The menu is rebuilt only when settings are accepted, because the server list may
			// have changed.
			if (setForm.ShowDialog(this) == DialogResult.OK) {
				UpdateMenu();
			}
		}
		
		/// <summary>
		/// Updates the menu to reflect current setting of Default Server option.
		/// </summary>
		private void UpdateMenu() {
			// With exactly one server, Get Image has no submenu and carries that server's name in
			// its own Tag. With several servers, the submenu holds two fixed entries followed by
			// one entry per server.
			MenuItem.MenuItemCollection collection = getImageItem.MenuItems;
			if (settings.ServerCount == 1){
				collection.Clear();
				getImageItem.Tag = settings[0].Name;
			} else {
				// itemCount is taken before the two fixed entries are added. On first build it is 0, so
				// nothing is renamed and every server entry is appended.
				int itemCount = collection.Count;
				int serverCount = settings.ServerCount;
				if (itemCount == 0) {
					collection.Add(new MenuItem("From any server", new EventHandler(this.GetImageItemClick)) { Tag = ""});
					collection.Add(new MenuItem("Select server", new EventHandler(this.MnuSelectClick)) { Tag = ""});
				}
				// Update the list with same amount of items as we have.
				int sidx = 0;
				int cidx = 2;	// First two items always the same.
				// Existing entries are renamed in place, surplus entries are removed, and missing
				// ones are appended. For example, 3 servers and an old menu of 2 + 5 entries leads
				// to 3 renames and 2 removals.
				while (sidx < serverCount && cidx < itemCount)	{
					collection[cidx].Text = "From " + settings[sidx].Name;
					collection[cidx].Tag = settings[sidx].Name;
					sidx++; cidx++;
				}
				// Remove any excess in the old menu.
				while (cidx < collection.Count) {
					collection.RemoveAt(cidx);
				}
				// Add in any extra list item.
				while (sidx < serverCount) {
					MenuItem newItem = new MenuItem("From " + settings[sidx].Name, new EventHandler(this.GetImageItemClick)) { Tag = settings[sidx].Name};
					collection.Add(newItem);
					sidx++;
				}
			}
		}

		/// <summary>
		/// Enables/Disables taskbar to use PositiveID.
		/// </summary>
		private void PidItemClick(object sender, EventArgs e)
		{
			// The menu check mark and the PositiveIDEnabled setting are kept equal. A load failure
			// clears both and hides the option.
			pidItem.Checked = !pidItem.Checked;
			settings.PositiveIDEnabled = pidItem.Checked;
			if (settings.PositiveIDEnabled) {
				try {
					new PositiveIDClient();
					mnuPositiveID.Enabled = true;
				} catch {
					MessageBox.Show(global::CydaLix.PINsafeTaskbar.Properties.Resources.PositiveID_Load_Failed,
					                global::CydaLix.PINsafeTaskbar.Properties.Resources.Error,
					                MessageBoxButtons.OK, MessageBoxIcon.Error);
					pidItem.Checked = false;
					settings.PositiveIDEnabled = false;
					pidItem.Visible = false;
					mnuPositiveID.Visible = false;
				}
			} else {
				mnuPositiveID.Enabled = false;
			}
		}

		/// <summary>
		/// Close this program when exit pressed in the context menu.
		/// </summary>
		private void ExitItemClick(object sender, EventArgs e)
		{
			// Disposing the hidden form also disposes the tray icon through the components
			// container, so the icon goes away before the message loop ends.
			taskbar.Dispose();
			context.ExitThread();
		}
		
		/// <summary>
		/// Stops the timer to test for valid settings and opens settings if not valid.
		/// </summary>
		private void SettingsTimerTick(object sender, EventArgs e)
		{
			if (!settings.Configured) {
				SettingsItemClick(null, null);
			}
			// The timer is stopped after the first tick, so the check runs once at startup. While
			// the settings dialog is open, further ticks find the form visible and return early.
			settingsTimer.Enabled = false;
		}
		
		/// <summary>
		/// Open help form.
		/// </summary>
		private void MnuHelpClick(object sender, EventArgs e)
		{
			HelpForm form = new HelpForm();
			form.ShowDialog(this);
		}
		
		/// <summary>
		/// Open server select form.
		/// </summary>
		private void MnuSelectClick(object sender, EventArgs e)
		{
			ServersForm form = new ServersForm(settings);
			form.ShowDialog(this);
		}
		
		/// <summary>
		/// About box for this Taskbar.
		/// </summary>
		private void MnuAboutClick(object sender, EventArgs e)
		{
			new AboutBox().ShowDialog();
		}
		
		/// <summary>
		/// Open string index form.
		/// </summary>
		private void MnuGetIndexClick(object sender, EventArgs e)
		{
			GetImageItem(sender, ImageType.Index);
		}
		
		/// <summary>
		/// Request security string form.
		/// </summary>
		private void MnuGetMessageClick(object sender, EventArgs e)
		{
			GetImageItem(sender, ImageType.StringRequest);
		}

		/// <summary>
		/// Requests PositiveID registration key for a specific user.
		/// </summary>
		private void MnuPositiveIdClick(object sender, EventArgs e)
		{
			PositiveIDRegistration form = new PositiveIDRegistration();
			form.ShowDialog();
		}
	}
}
