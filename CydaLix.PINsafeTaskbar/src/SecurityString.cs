/*
 * A borderless, always-on-top Windows Forms window that shows a security image from the
 * PINsafeImage control for a configured server and user, with an optional username entry panel.
 * GetInstance keeps one shared window in a static field and gives it new settings when it is asked
 * for again; FormClosed clears that field, while ShowSecurityString builds a separate window on
 * each call. Showing the window runs ResetDisplay, which scales the panels by the image scale
 * setting, stacks them and calls RefreshImage. The refresh button, keys, menu and double-click all
 * go through RefreshImage, which first tries PositiveID authentication when a client is set. A
 * timer closes the window after CloseDelay seconds, and closing saves the window position back
 * into the settings.
 */
namespace CydaLix.PINsafeTaskbar
{
	#region Using Directives

	using System;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Drawing;
	using System.Windows.Forms;
	using CydaLix.PINsafeTaskbar.Properties;
	using CydaLix.PINsafeTools;
	using CydaLix.PINsafeImage;
	using LorriLin.PositiveID;

	#endregion
	public class SecurityString : Form
	{
		#region Constructors

		#region Static Initialise Method

		/// <summary>
		/// Get (or, if not open, create) the security string window.
		/// </summary>
		public static SecurityString GetInstance(Settings settings)
		{
			// A null settings argument skips initialisation and just returns the current window,
			// which is null if none has been built or the last one closed.
			if(settings != null)
			{
				Initialise(settings);
			}
			return instance;
		}

		private static void Initialise(Settings settings)
		{
            // A disposed form can't be shown again, so it is replaced; an open window keeps its
            // state and only takes the new settings, which both the form and the image control
            // read.
            if (instance == null || instance.IsDisposed)
			{
				instance = new SecurityString(settings);
			}
			else
			{
				instance.settings = settings;
				instance.pinsafeImage.Settings = settings;
			}
		}

		#endregion

		#region Instance Initialise Method

		/// <summary>
		/// Use GetInstance to create a new instance of this class.
		/// </summary>
		private SecurityString(Settings settings)
		{
			InitializeComponent();
			this.settings = settings;
			pinsafeImage.Settings = settings;
			// A positive CloseDelay starts the close timer here, so the countdown begins at
			// construction rather than when the window is shown.
			CloseDelay = settings.CloseDelay;
		}

		#endregion

		#endregion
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

		#region Properties

		public string ServerName
		{
			get	{ return pinsafeImage.ServerName;}
			set
			{
				// An empty or null name clears the server. A name not found in the settings, or a
				// lookup that throws, leaves the previous server unchanged and only shows an
				// error.
				if(string.IsNullOrEmpty(value))
				{
					pinsafeImage.ServerName = "";
				}
				else
				{
					try
					{
						if(settings.Contains(value))
						{
							pinsafeImage.ServerName = value;
						}
						else
						{
							MessageBox.Show(String.Format(Resources.Server_Not_Configured, value), Resources.PINsafe_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
						}
					}
					catch
					{
						MessageBox.Show(String.Format(Resources.Server_Not_Configured, value), Resources.PINsafe_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
				}
			}
		}

		public string Username
		{
			get
			{
				return pinsafeImage.Username;
			}
			set
			{
				// "?" or an empty name means the name must be typed in, so the username panel is
				// shown and the image control keeps its current name.
				if(value == "?" || string.IsNullOrEmpty(value))
				{
					ShowUser = true;
				}
				else
				{
					ShowUser = false;
					pinsafeImage.Username = value;
				}
			}  
		}

		public bool ShowUser
		{
			get	{ return showUser; }
			set
			{
				showUser = value;
				mnuShowUser.Checked = value;
				// A hidden window is laid out later by SecurityStringShown.
				if(this.Visible)
				{
					ResetDisplay();
				}
			}
		}

		public CydaLix.PINsafeImage.ImageType ImageType
		{
			get { return pinsafeImage.ImageType; }
			set { pinsafeImage.ImageType = value; }
		}

        /// <summary>
        /// The PositiveIDClient object being used to authenticate to the PositiveID server,
        /// if any.
        /// </summary>
        public PositiveIDClient PIDClient { get; set; }

		#endregion
		private void ResetDisplay()
		{
			// Runs once per window because pnlImage is resized in place, so a second pass would
			// scale the already scaled size again.
			if(!scaled)
			{
				double scale = settings.ImageScale;
				int imageHeight = (int)(pnlImage.Height * scale);
				int totalHeight = imageHeight + pnlControls.Height;
				if(showUser)
				{
					totalHeight += pnlUser.Height;
				}
				Size size = new Size();
				size.Height = totalHeight;
				int imageWidth;
				// With scale 1.5 and the designed 300 x 81 panel, the image becomes 450 x 121
				// (121.5 truncated), the client width 450, and the control panel moves right by (1
				// - 1/1.5) * Width / 2, which is 75 for a 450-pixel borderless form.
				if(scale > 1.0)
				{
					imageWidth = ((int)(pnlImage.Width * scale));
					size.Width = imageWidth;
					ClientSize = size;
					pinsafeImage.Dock = DockStyle.Fill;  
					pnlImage.Width = imageWidth;
					pnlImage.Height = imageHeight;
					pnlControls.Left = (int)((1.0 - (1.0/scale)) * Width/2);
				}
				else if(scale < 1.0)
				{
					// Below 1 the window keeps its width and the image control shrinks inside the
					// unscaled panel, centred: at 0.5 it becomes 150 x 40 with left 75. A scale of
					// exactly 1.0 changes nothing but still marks the window as scaled.
					size.Width = ClientSize.Width;
					ClientSize = size;
					pinsafeImage.Dock = DockStyle.None;
					pinsafeImage.Width = ((int)(pnlImage.Width * scale));
					pinsafeImage.Height = imageHeight;
					pnlImage.Height = imageHeight;
					pinsafeImage.Top = 0;
					pinsafeImage.Left = (int)((1.0 - scale) * pnlImage.Width / 2);
				}
				scaled = true;
			}

            // The panels are stacked top to bottom, with the user panel only when shown and one
            // pixel between panels. The client height is then cut to end at the controls.
            if (showUser)
            {
                pnlUser.Visible = true;
                txtUsername.Text = Username;
                pnlImage.Top = pnlUser.Bottom + 1;
            }
            else
            {
                pnlUser.Visible = false;
                pnlImage.Top = 0;
            }
            pnlControls.Top = pnlImage.Bottom + 1;
            ClientSize = new Size(ClientSize.Width, pnlControls.Bottom);
			RefreshImage();
		}

        #region Windows Form Designer generated code

        /// <summary>
        /// The image control starts with an empty placeholder Settings object, which the
        /// constructor replaces. The timer's 120-second interval stays in use only until CloseDelay
        /// is set to a positive value.
        /// </summary>
        private void InitializeComponent()
        {
			this.components = new System.ComponentModel.Container();
			Settings pinsafeImageSettings1 = new Settings();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SecurityString));
			this.contextMenu = new System.Windows.Forms.ContextMenu();
			this.refreshItem = new System.Windows.Forms.MenuItem();
			this.mnuShowUser = new System.Windows.Forms.MenuItem();
			this.mnuImageType = new System.Windows.Forms.MenuItem();
			this.imgTuring = new System.Windows.Forms.MenuItem();
			this.imgIndex = new System.Windows.Forms.MenuItem();
			this.imgString = new System.Windows.Forms.MenuItem();
			this.lblUser = new System.Windows.Forms.Label();
			this.txtUsername = new System.Windows.Forms.TextBox();
			this.pnlUser = new System.Windows.Forms.Panel();
			this.closeTimer = new System.Windows.Forms.Timer(this.components);
			this.pnlControls = new System.Windows.Forms.Panel();
			this.btnClose = new System.Windows.Forms.Button();
			this.btnHelp = new System.Windows.Forms.Button();
			this.btnRefresh = new System.Windows.Forms.Button();
			this.btnReset = new System.Windows.Forms.Button();
			this.pnlImage = new System.Windows.Forms.Panel();
			this.pinsafeImage = new CydaLix.PINsafeImage.PINsafeImage();
			this.pnlUser.SuspendLayout();
			this.pnlControls.SuspendLayout();
			this.pnlImage.SuspendLayout();
			this.SuspendLayout();
			// 
			// contextMenu
			// 
			this.contextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.refreshItem,
            this.mnuShowUser,
            this.mnuImageType});
			// 
			// refreshItem
			// 
			this.refreshItem.DefaultItem = true;
			this.refreshItem.Index = 0;
			this.refreshItem.Text = "Refresh";
			this.refreshItem.Click += new System.EventHandler(this.RefreshItemClick);
			// 
			// mnuShowUser
			// 
			this.mnuShowUser.Index = 1;
			this.mnuShowUser.Text = "Show &User";
			this.mnuShowUser.Click += new System.EventHandler(this.MnuShowUserClick);
			// 
			// mnuImageType
			// 
			this.mnuImageType.Index = 2;
			this.mnuImageType.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.imgTuring,
            this.imgIndex,
            this.imgString});
			this.mnuImageType.Text = "Image Type";
			// 
			// imgTuring
			// 
			this.imgTuring.Index = 0;
			this.imgTuring.Text = "TURing";
			this.imgTuring.Click += new System.EventHandler(this.ImgTuringClick);
			// 
			// imgIndex
			// 
			this.imgIndex.Index = 1;
			this.imgIndex.Text = "String Index";
			this.imgIndex.Click += new System.EventHandler(this.ImgIndexClick);
			// 
			// imgString
			// 
			this.imgString.Index = 2;
			this.imgString.Text = "Request String";
			this.imgString.Click += new System.EventHandler(this.ImgStringClick);
			// 
			// lblUser
			// 
			this.lblUser.AutoSize = true;
			this.lblUser.Location = new System.Drawing.Point(12, 12);
			this.lblUser.Name = "lblUser";
			this.lblUser.Size = new System.Drawing.Size(58, 13);
			this.lblUser.TabIndex = 1;
			this.lblUser.Text = "Username:";
			// 
			// txtUsername
			// 
			this.txtUsername.Location = new System.Drawing.Point(90, 8);
			this.txtUsername.Name = "txtUsername";
			this.txtUsername.Size = new System.Drawing.Size(183, 20);
			this.txtUsername.TabIndex = 2;
			this.txtUsername.Validated += new System.EventHandler(this.TxtUsernameValidated);
			// 
			// pnlUser
			// 
			this.pnlUser.Controls.Add(this.txtUsername);
			this.pnlUser.Controls.Add(this.lblUser);
			this.pnlUser.Dock = System.Windows.Forms.DockStyle.Top;
			this.pnlUser.Location = new System.Drawing.Point(0, 0);
			this.pnlUser.Name = "pnlUser";
			this.pnlUser.Size = new System.Drawing.Size(300, 37);
			this.pnlUser.TabIndex = 3;
			// 
			// closeTimer
			// 
			this.closeTimer.Interval = 120000;
			this.closeTimer.Tick += new System.EventHandler(this.CloseTimerTick);
			// 
			// pnlControls
			// 
			this.pnlControls.BackColor = System.Drawing.SystemColors.Window;
			this.pnlControls.Controls.Add(this.btnClose);
			this.pnlControls.Controls.Add(this.btnHelp);
			this.pnlControls.Controls.Add(this.btnRefresh);
			this.pnlControls.Controls.Add(this.btnReset);
			this.pnlControls.Location = new System.Drawing.Point(0, 118);
			this.pnlControls.Name = "pnlControls";
			this.pnlControls.Size = new System.Drawing.Size(300, 41);
			this.pnlControls.TabIndex = 4;
			// 
			// btnClose
			// 
			this.btnClose.BackColor = System.Drawing.SystemColors.Control;
			this.btnClose.Location = new System.Drawing.Point(225, 7);
			this.btnClose.Name = "btnClose";
			this.btnClose.Size = new System.Drawing.Size(67, 26);
			this.btnClose.TabIndex = 3;
			this.btnClose.Text = "Close";
			this.btnClose.UseVisualStyleBackColor = false;
			this.btnClose.Click += new System.EventHandler(this.BtnCloseClick);
			// 
			// btnHelp
			// 
			this.btnHelp.BackColor = System.Drawing.SystemColors.Control;
			this.btnHelp.Location = new System.Drawing.Point(153, 7);
			this.btnHelp.Name = "btnHelp";
			this.btnHelp.Size = new System.Drawing.Size(67, 26);
			this.btnHelp.TabIndex = 2;
			this.btnHelp.Text = "Help";
			this.btnHelp.UseVisualStyleBackColor = false;
			this.btnHelp.Click += new System.EventHandler(this.BtnHelpClick);
			// 
			// btnRefresh
			// 
			this.btnRefresh.BackColor = System.Drawing.SystemColors.Control;
			this.btnRefresh.Location = new System.Drawing.Point(81, 7);
			this.btnRefresh.Name = "btnRefresh";
			this.btnRefresh.Size = new System.Drawing.Size(67, 26);
			this.btnRefresh.TabIndex = 1;
			this.btnRefresh.Text = "Refresh";
			this.btnRefresh.UseVisualStyleBackColor = false;
			this.btnRefresh.Click += new System.EventHandler(this.BtnRefreshClick);
			// 
			// btnReset
			// 
			this.btnReset.BackColor = System.Drawing.SystemColors.Control;
			this.btnReset.Location = new System.Drawing.Point(9, 7);
			this.btnReset.Name = "btnReset";
			this.btnReset.Size = new System.Drawing.Size(67, 26);
			this.btnReset.TabIndex = 0;
			this.btnReset.Text = "Reset PIN";
			this.btnReset.UseVisualStyleBackColor = false;
			this.btnReset.Click += new System.EventHandler(this.BtnResetClick);
			// 
			// pnlImage
			// 
			this.pnlImage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.pnlImage.Controls.Add(this.pinsafeImage);
			this.pnlImage.Location = new System.Drawing.Point(0, 38);
			this.pnlImage.Name = "pnlImage";
			this.pnlImage.Size = new System.Drawing.Size(300, 81);
			this.pnlImage.TabIndex = 5;
			// 
			// pinsafeImage
			// 
			this.pinsafeImage.Anchor = System.Windows.Forms.AnchorStyles.None;
			this.pinsafeImage.ImageType = CydaLix.PINsafeImage.ImageType.TURing;
			this.pinsafeImage.Location = new System.Drawing.Point(0, 0);
			this.pinsafeImage.Name = "pinsafeImage";
			this.pinsafeImage.ServerName = null;
			pinsafeImageSettings1.CloseDelay = 0;
			pinsafeImageSettings1.HelpUrl = null;
			pinsafeImageSettings1.ImageLocationX = 0;
			pinsafeImageSettings1.ImageLocationY = 0;
			pinsafeImageSettings1.ImageScale = 0;
			pinsafeImageSettings1.PermitSelfSigned = false;
			pinsafeImageSettings1.PositiveIDEnabled = false;
			pinsafeImageSettings1.RemoveDomain = false;
			pinsafeImageSettings1.ResetPinUrl = null;
			pinsafeImageSettings1.ShowBorder = false;
			pinsafeImageSettings1.Username = null;
			pinsafeImageSettings1.UseTLS = false;
			this.pinsafeImage.Settings = pinsafeImageSettings1;
			this.pinsafeImage.Size = new System.Drawing.Size(300, 81);
			this.pinsafeImage.TabIndex = 1;
			this.pinsafeImage.Username = "";
			// 
			// SecurityString
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.SystemColors.Window;
			this.ClientSize = new System.Drawing.Size(300, 159);
			this.ContextMenu = this.contextMenu;
			this.ControlBox = false;
			this.Controls.Add(this.pnlImage);
			this.Controls.Add(this.pnlControls);
			this.Controls.Add(this.pnlUser);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.KeyPreview = true;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SecurityString";
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "PINsafe Security String";
			this.TopMost = true;
			this.Closing += new System.ComponentModel.CancelEventHandler(this.SecurityStringClosing);
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.SecurityStringFormClosed);
			this.Load += new System.EventHandler(this.SecurityStringLoad);
			this.Shown += new System.EventHandler(this.SecurityStringShown);
			this.DoubleClick += new System.EventHandler(this.SecurityStringDoubleClick);
			this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.SecurityStringKeyUp);
			this.pnlUser.ResumeLayout(false);
			this.pnlUser.PerformLayout();
			this.pnlControls.ResumeLayout(false);
			this.pnlImage.ResumeLayout(false);
			this.ResumeLayout(false);

        }
        #endregion
		public bool RefreshImage()
		{
			// The timer is stopped while the device check runs, since that check can block behind
			// a message box. Restarting it afterwards gives a full close delay from this refresh,
			// unless automatic closing is turned off.
			bool closing = closeTimer.Enabled;
			closeTimer.Stop();
			AuthenticateToPositiveID();
			if(closing)
			{
				closeTimer.Start();
			}

			try
			{
				// The typed name is handed to the image control before each refresh. The title
				// shows the username only on a bordered window, since a borderless form has no
				// title bar.
				if(showUser)
				{
					pinsafeImage.Username = txtUsername.Text;
					Text = FORM_TITLE;
				}
				else if(settings.ShowBorder)
				{
					Text = FORM_TITLE + " (" + Username + ")";
				}
				// Removed before it is added, so one handler stays attached however often this runs.
				pinsafeImage.ImageError -= this.PinsafeImageImageError;
				pinsafeImage.ImageError += this.PinsafeImageImageError;
				pinsafeImage.RefreshImage();
				return true;
			}
			catch (Exception e)
			{
				// Exceptions from the refresh call are shown to the user and reported as false.
				MessageBox.Show(e.Message, Resources.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
		}

		private Guid lastEvent = Guid.Empty;
		private void PinsafeImageImageError(object sender, PINsafeErrorEventArgs e)
		{
			// Guards against showing the same failure more than once. Guid.Empty means nothing has
			// been reported yet.
			if (lastEvent != Guid.Empty && e.SameEvent(lastEvent))
			{
				return;
			}
			lastEvent = e.EventID;
			try
			{
				// Only one level of inner exception is unwrapped. The catch keeps a failure while
				// building or showing the message from escaping the event handler.
				Exception error = e.GetException();
				if (error.InnerException != null)
				{
					error = error.InnerException;
				}
				MessageBox.Show(error.Message,  Resources.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			catch (Exception)
			{
				//do nothing
			}
		}

		private void SecurityStringLoad(object sender, EventArgs e)
		{
			// A saved position is used only when both coordinates are positive, so a window saved
			// at x = 0, or on a monitor left of the primary one, is centred instead.
			FormBorderStyle = settings.ShowBorder? FormBorderStyle.FixedDialog : FormBorderStyle.None;
			if((settings.ImageLocationX > 0) && (settings.ImageLocationY > 0))
			{
				Location = new Point(settings.ImageLocationX, settings.ImageLocationY);
			}
			else
			{
				CenterToScreen();
			}
		}

		private void SecurityStringDoubleClick(object sender, EventArgs e)
		{
			RefreshImage();
		}

		private void SecurityStringKeyUp(object sender, KeyEventArgs e)
		{
			// KeyPreview is set on the form, so these keys work even while the username box has
			// focus.
			switch (e.KeyCode) 
			{
				case Keys.Escape:
					Close();
					break;
				case Keys.Enter:
				case Keys.F5:
					RefreshImage();
					break;
				case Keys.F1:
					ShowHelp();
					break;
			}
		}

		private void SecurityStringClosing(object sender, CancelEventArgs e)
		{
			// Saved on every close, including Escape and timer closes, so the next load reopens
			// the window at the same place.
			settings.ImageLocationX = Location.X;
			settings.ImageLocationY = Location.Y;
		}

		private void RefreshItemClick(object sender, System.EventArgs e)
		{
			RefreshImage();
		}

		/// <summary>
		/// Assumes that the ServerName and Username have already been set correctly
		/// for this instance of the class.
		/// </summary>
		public void ShowString()
		{
			if (!Visible)
			{
			    Show();					
			}
		    RefreshImage();
		}

		/// <summary>
		/// Always builds a new window rather than using the shared GetInstance one. An empty server
		/// name is passed to ServerName, which clears the server.
		/// </summary>
		public static void ShowSecurityString(Settings settings, string serverName)
		{
			SecurityString securityString = new SecurityString(settings);
			securityString.ServerName = serverName;
			securityString.ShowString();

		}

		public static void ShowSecurityString(Settings settings)
		{
			ShowSecurityString(settings, "");
		}

		private void SecurityStringShown(object sender, EventArgs e)
		{
			// An unset username forces the user panel open. The help and reset buttons appear only
			// when their URLs are non-empty, and ResetDisplay then lays out the window and fetches
			// the first image.
			if(string.IsNullOrEmpty(Username))
			{
				ShowUser = true;
			}
			if(showUser)
			{
				txtUsername.Text = Username;
			}
			btnHelp.Visible = settings.HelpUrl != null && !(settings.HelpUrl).Equals("");
			btnReset.Visible = settings.ResetPinUrl != null && !("".Equals(settings.ResetPinUrl));
			ResetDisplay();
		}

		private void SecurityStringFormClosed(object sender, FormClosedEventArgs e)
		{
			// Lets GetInstance build a new window after this one closes. A window built by
			// ShowSecurityString leaves the open one in place.
			if(instance == this)
			{
				instance = null;
			}
		}

		private void MnuShowUserClick(object sender, EventArgs e)
		{
			ShowUser = !showUser;
		}

		private void TxtUsernameValidated(object sender, EventArgs e)
		{
			// Refreshes only when the typed name is non-empty and differs from the image control's
			// name; RefreshImage copies the typed name across.
			if(!(txtUsername.Text.Equals("")) && !(txtUsername.Text.Equals(Username)))
			{
				RefreshImage();
			}
		}

		private void CloseTimerTick(object sender, EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Measured in seconds and stored in milliseconds, so 30 becomes 30000. A positive value
		/// restarts the countdown; zero or a negative value stops the timer and leaves the old
		/// interval in place.
		/// </summary>
		public int CloseDelay
		{
			get
			{
				return closeTimer.Interval/1000;
			}
			set
			{
				if(value > 0)
				{
					closeTimer.Enabled = true;
					closeTimer.Interval = value * 1000;
					closeTimer.Start();
				}
				else
				{
					closeTimer.Enabled = false;
				}
			}
		}

		private void BtnRefreshClick(object sender, EventArgs e)
		{
			// The program launch that follows does not depend on whether the refresh succeeded.
			RefreshImage();
			if(settings.ProgramRunType == RunType.IMMEDIATE)
			{
				RunExternalProgram();
			}
			else if(settings.ProgramRunType == RunType.CRITERIA)
			{
				// "C:\Apps\viewer.exe" becomes "viewer", because GetProcessesByName matches names
				// without a path or extension. lastDot > 0 keeps a name that starts with a dot
				// whole. The program starts only when no process of that name is running.
				string fullProgramName = settings.ProgramToRun;
				int lastSlash = fullProgramName.LastIndexOf('\\');
				string programFileName = lastSlash < 0? fullProgramName : fullProgramName.Substring(lastSlash+1);
					
				// Now remove any file extension.
				int lastDot = programFileName.LastIndexOf('.');
				if(lastDot > 0)
				{
					programFileName = programFileName.Substring(0,lastDot);
				}

				Process[] programsRunning = Process.GetProcessesByName(programFileName);
				if(programsRunning == null || programsRunning.Length == 0)
				{
					RunExternalProgram();
				}
				foreach(Process running in programsRunning)
				{
					running.Dispose();
				}
			}
		}

		private void ShowHelp()
		{
			string helpUrl = settings.HelpUrl;
			if(helpUrl != null && !helpUrl.Equals(""))
			{
				Process.Start(helpUrl);
			}
		}

		private void BtnHelpClick(object sender, EventArgs e)
		{
			ShowHelp();
		}

		private void ShowResetPin()
		{
			string resetPinUrl = settings.ResetPinUrl;
			if(resetPinUrl != null && !("".Equals(resetPinUrl)))
			{
				Process.Start(resetPinUrl);
			}
		}

		private void BtnResetClick(object sender, EventArgs e)
		{
			ShowResetPin();
		}

		private void BtnCloseClick(object sender, EventArgs e)
		{
			Close();
		}
		private void ImgTuringClick(object sender, EventArgs e)
		{
			ImageType = CydaLix.PINsafeImage.ImageType.TURing;
		}

		private void ImgIndexClick(object sender, EventArgs e)
		{
			ImageType = CydaLix.PINsafeImage.ImageType.Index;
		}

		private void ImgStringClick(object sender, EventArgs e)
		{
			ImageType = CydaLix.PINsafeImage.ImageType.StringRequest;		
		}

        private void AuthenticateToPositiveID()
        {
            // With no client this step is skipped. A failed authentication only shows a warning,
            // and RefreshImage still requests the image afterwards.
            if (PIDClient == null)
            {
                return;
            }
            if (!PIDClient.Authenticate())
            {
                string message = "Authentication of your computer with the PositiveID server failed.";
                string reason = PIDClient.LastError;
                if (!string.IsNullOrEmpty(reason))
                {
                    message += " Please see the error below for more details.\n\nError: " + reason;
                }
                MessageBox.Show(this, message, Resources.PositiveID_Authentication_Failed, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

		private void RunExternalProgram()
		{
			Process runtimeProcess = new Process();
			runtimeProcess.StartInfo.UseShellExecute = true;
			runtimeProcess.StartInfo.FileName = settings.ProgramToRun;
			runtimeProcess.StartInfo.WorkingDirectory = settings.ProgramWorkingDirectory;
			// %USER% is replaced with the username from the settings, not the name typed in this
			// window. Disposing the Process releases only its handle and leaves the started
			// program running.
			runtimeProcess.StartInfo.Arguments = settings.ProgramArguments.Replace("%USER%", settings.Username);
			runtimeProcess.Start();
			runtimeProcess.Dispose();
		}
		#region Private Instance Variables

		private const string FORM_TITLE = "PINsafe Security String";
		private ContextMenu contextMenu;
		private System.Windows.Forms.MenuItem refreshItem;
		private Settings settings;
		/// <summary>
		/// The window shared through GetInstance; FormClosed clears it only when the closing window
		/// is this one.
		/// </summary>
		private static SecurityString instance;

		private System.Windows.Forms.Label lblUser;
		private System.Windows.Forms.TextBox txtUsername;
		private System.Windows.Forms.Panel pnlUser;
		private System.Windows.Forms.MenuItem mnuShowUser;
		private System.Windows.Forms.Timer closeTimer;
		private System.Windows.Forms.Panel pnlControls;
		private System.Windows.Forms.Button btnHelp;
		private System.Windows.Forms.Button btnRefresh;
		private System.Windows.Forms.Button btnReset;
		private System.Windows.Forms.Button btnClose;
		private System.Windows.Forms.Panel pnlImage;
		private CydaLix.PINsafeImage.PINsafeImage pinsafeImage;
		private bool showUser;
		/// <summary>
		/// Set by ResetDisplay and never cleared, so new settings passed through Initialise don't
		/// rescale a window that is already built.
		/// </summary>
		private bool scaled = false;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MenuItem mnuImageType;
		private System.Windows.Forms.MenuItem imgTuring;
		private System.Windows.Forms.MenuItem imgIndex;
		private System.Windows.Forms.MenuItem imgString;
		#endregion
	}
}
