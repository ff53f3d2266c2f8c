/*
 * Shows an image downloaded over HTTP(S) in a Windows Forms control, picking the URL for the
 * current ImageType from a server entry in Settings. RefreshImage starts an asynchronous download,
 * and Image_OpenReadCompleted finishes it by decoding the body into turingImage and pushing it
 * into the PictureBox through Refresh. The two share the refreshing flag, which blocks a second
 * load while one is in flight and is cleared on each way a load ends, either directly or through
 * OnImageError. When no ServerName is set, a WebException moves the load on to the next server
 * index until the list runs out, and then ImageError is raised.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Net;
using System.IO;
using CydaLix.PINsafeTools;

using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace CydaLix.PINsafeImage
{
    /// <summary>
    /// Handler for image errors
    /// </summary>
    public delegate void PINsafeErrorEventHandler(object sender, PINsafeErrorEventArgs e);
    /// <summary>
    /// Error arguments that tag each raised error with its own new Guid, so a listener can tell
    /// events apart.
    /// </summary>
    public class PINsafeErrorEventArgs : ErrorEventArgs
    {
        private readonly Guid guid;
        public PINsafeErrorEventArgs(Exception e) : base(e)
        {
            guid = Guid.NewGuid();
        }

        public Guid EventID { get { return guid; } }
        /// <summary>
        /// True only when the given id is the Guid created for this instance.
        /// </summary>
        public bool SameEvent(Guid id) { return id.Equals(guid);}
    }

	/// <summary>
	/// Callers configure Settings, ServerName, Username and ImageType, call RefreshImage to load,
	/// and subscribe to ImageError to learn of failures.
	/// </summary>
	public class PINsafeImage : UserControl
	{
        /// <summary>
        /// settings shared for all PINsafeImage
        /// </summary>
        private Settings settings = null;

        /// <summary>
        /// Server to use for this image, or null to use default
        /// </summary>
        private string serverName = null;

        /// <summary>
        /// The username for images, if they are user related
        /// </summary>
        private string username = null;

        /// <summary>
        /// The decrypted image
        /// </summary>
        private Image turingImage = null;

        /// <summary>
        /// Set while a download is running, so that a repeated RefreshImage call returns at once
        /// instead of starting a parallel request.
        /// </summary>
        private bool refreshing = false;

        /// <summary>
        /// Property for type of image (TURing, Index or StringRequest)
        /// </summary>
        private ImageType imageType = ImageType.TURing;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private PictureBox pbTuring;

		public PINsafeImage() : this(null)
		{
        }

		/// <summary>
		/// A null argument gives the control its own Settings filled by Load(); otherwise the given
		/// instance is used and shared with the caller.
		/// </summary>
		public PINsafeImage(Settings settings)
		{
            InitializeComponent();

            if (settings == null)
            {
                this.settings = new Settings();
                this.settings.Load();
            }
            else
            {
                this.settings = settings;
            }

            // ServicePointManager is static, so this callback covers every web request in the
            // AppDomain, and each new control replaces the callback set by the one before it.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);

            // Also process-wide: UseTLS enables TLS 1.0, 1.1 and 1.2 together, otherwise the
            // operating system default is used.
            System.Net.ServicePointManager.SecurityProtocol = this.settings.UseTLS ? 
                    SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 : SecurityProtocolType.SystemDefault;

		}

        #region Certificate Validation
        /// <summary>
        /// Accepts a certificate with no policy errors; when PermitSelfSigned is on, it also
        /// accepts one whose only error is RemoteCertificateChainErrors, and rejects any other
        /// combination such as a name mismatch.
        /// </summary>
        bool ValidateServerCertificate(
             object sender,
             X509Certificate certificate,
             X509Chain chain,
             SslPolicyErrors sslpolicyerrors)
        {
            if (sslpolicyerrors == SslPolicyErrors.None)
            {
                return true;
            }
            return settings.PermitSelfSigned &&
                   sslpolicyerrors == SslPolicyErrors.RemoteCertificateChainErrors;
        }
        #endregion

        /// <summary>
        /// Settings for Server etc
        /// </summary>
        public Settings Settings
        {
            get
            {
                return settings;
            }
            set
            {
                settings = value;
            }
        }

        /// <summary>
        /// Server to use for this image, if not specifed, will allow try of servers in turn
        /// </summary>
        public string ServerName
        {
            get
            {
                return serverName;
            }
            set
            {
                serverName = value;
            }
        }

        /// <summary>
        /// Username for images, if they are user related
        /// </summary>
        public string Username
        {
            get
            {
                // An empty or null per-control username falls back to Settings.Username, so the
                // value sent in the query may come from the shared settings.
                return !String.IsNullOrEmpty(username) ? username : Settings.Username;
            }
            set
            {
                username = value;
            }
        }

        /// <summary>
        /// The displayed image
        /// </summary>
        public ImageType ImageType
        {
            get
            {
                return imageType;
            }
            set
            {
                // Setting the same type again does nothing, and a hidden control only records the
                // new type without downloading.
                if (value != imageType)
                {
                    // update display if type changed
                    imageType = value;
                    if (Visible)
                    {
                        RefreshImage();
                    }
                }
            }
        }

        /// <summary>
        /// event on error 
        /// </summary>
        public event PINsafeErrorEventHandler ImageError;

        /// <summary>
        /// Update display
        /// </summary>
        public override void Refresh()
        {
            // Puts the last decoded image into the picture box before the base repaint, so this is
            // how a finished download becomes visible.
            pbTuring.Image = turingImage;
            base.Refresh();
        }

        /// <summary>
        /// (Re-)load image
        /// </summary>
        public void RefreshImage()
        {
            // Always starts from the first server; later indexes are reached only through rollover
            // after errors.
            RefreshImage(0);
        }

        private void RefreshImage(int serverIdx)
        {
            // A call made during an active load is dropped, not queued.
            if (refreshing)
            {
                return;
            }
            refreshing = true;

            // Do not iterate on idx if it is a specified Server
            bool allowRollover = String.IsNullOrEmpty(serverName);
            // With a fixed ServerName the index is ignored and the named entry is used.
            ServerSettings srvSet = allowRollover ? settings[serverIdx] : settings[serverName];

            try
            {
                WebClient req = new WebClient();

                // With automatic proxy the WebClient keeps its default proxy; otherwise NoProxy
                // sets a null proxy and any other case uses the configured proxy address.
                if (!srvSet.UseAutomaticProxy)
                {
                    req.Proxy = srvSet.NoProxy ? null : new WebProxy(srvSet.Proxy);
                }

                // The server index is passed as user state to OpenReadAsync, so the completion
                // handler knows which server failed.
                req.OpenReadCompleted += new OpenReadCompletedEventHandler(Image_OpenReadCompleted);

                string imageUrl;
                // TURing and any value not listed fall through to ImageUrl.
                switch (ImageType)
                {
                    case ImageType.Index:
                        imageUrl = srvSet.IndexUrl;
                        break;
                    case ImageType.StringRequest:
                        imageUrl = srvSet.StringRequestUrl;
                        break;
                    default:
                        imageUrl = srvSet.ImageUrl;
                        break;
                }
                // The username is URL-encoded, so for example "a b" is sent as "username=a+b".
                req.OpenReadAsync(new Uri(imageUrl + "?username=" + WebUtility.UrlEncode(Username)), serverIdx);
            }
            catch (WebException e)
            {
                // Cleared before a possible recursive call, since the guard at the top would
                // otherwise make the retry return immediately.
                refreshing = false;

                if (e.Response != null)
                {
                    Stream stream = e.Response.GetResponseStream();
                    if (stream != null)
                    {
                        using (StreamReader res = new StreamReader(stream))
                        {
                            res.ReadToEnd();
                        }
                    }
                }

                // With three servers, a failure at index 0 tries 1, a failure at 1 tries 2, and a
                // failure at 2 raises the error because 2 < 2 is false.
                if (allowRollover && serverIdx < settings.ServerCount - 1)
                {
                    RefreshImage(serverIdx + 1);
                }
                else
                {
                    OnImageError(e);
                }
            }
            catch (Exception e)
            {
                // Any other failure while setting up, such as a URL the Uri constructor rejects,
                // is reported at once without trying another server.
                OnImageError(e);
            }
        }

        /// <summary>
        /// Runs once per OpenReadAsync call and has three outcomes: cancellation, error with
        /// possible rollover, or success.
        /// </summary>
        private void Image_OpenReadCompleted(object sender, OpenReadCompletedEventArgs result)
        {
            // On cancellation the stream is closed if present and the flag is cleared, but no
            // error is raised.
            if (result.Cancelled)
            {
                try
                {
                    if (result.Result != null)
                    {
                        result.Result.Close();
                    }
                }
                catch { }
                refreshing = false;
                return;
            }
            else if (result.Error != null)
            {
                try
                {
                    // Get more info on webException
                    if (result.Error is WebException)
                    {
                        WebException webException = (WebException)result.Error;

                        if(webException.Response != null)
                        {
                            Stream stream = webException.Response.GetResponseStream();
                            if (stream != null)
                            {
                                using (StreamReader res = new StreamReader(stream))
                                {
                                    res.ReadToEnd();
                                }
                            }
                        }

                        // if Error, try next if available
                        int serverIdx = (int)result.UserState;

                        // Do not iterate on idx if it is a specified Server
                        bool allowRollover = String.IsNullOrEmpty(serverName);
                        // Uses the same rollover rule as the synchronous catch block, with the
                        // index carried in UserState.
                        if (allowRollover
                            && serverIdx < settings.ServerCount - 1)
                        {
                            // Cleared first so the recursive RefreshImage is not rejected by its
                            // own guard.
                            refreshing = false;
                            RefreshImage(serverIdx + 1);
                        }
                        else
                        {
                            OnImageError(webException);
                        }
                    }
                    else
                    {
                        // Errors that are not WebExceptions are reported without trying another
                        // server.
                        OnImageError(result.Error);
                    }
                }
                finally
                {
                    // Errors thrown while closing are ignored so they cannot hide the error
                    // already reported.
                    try
                    {
                        if (result.Result != null)
                        {
                            result.Result.Close();
                        }
                    }
                    catch (Exception) { }
                }
            }
            else
            {
                Stream stream = null;
                try
                {
                    stream = result.Result;
                    // The body is copied into memory so the network stream can be closed in the
                    // finally block while the Image is built from the buffer.
                    MemoryStream memory = new MemoryStream();
                    stream.CopyTo(memory);
                    // The old image is disposed only after Refresh has given the picture box the
                    // new one, so the box never shows a disposed image.
                    Image previous = turingImage;
                    turingImage = Image.FromStream(memory);
                    Refresh();
                    if (previous != null)
                    {
                        previous.Dispose();
                    }
                    refreshing = false;
                }
                catch (Exception e)
                {
                    // A body that cannot be decoded keeps the previous image and is reported
                    // through ImageError, which also clears the flag.
                    OnImageError(e);
                }
                finally
                {
                    if (stream != null)
                    {
                        stream.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Send error event to listeners
        /// </summary>
        private void OnImageError(Exception error)
        {
            // Clearing the flag here lets every error path unblock later refreshes, even when no
            // handler is attached.
            refreshing = false;

            if (ImageError != null)
            {
                ImageError(this, new PINsafeErrorEventArgs(error));
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// The picture box fills the control and stretches the image to its size.
        /// </summary>
        private void InitializeComponent()
        {
            this.pbTuring = new PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pbTuring)).BeginInit();
            this.SuspendLayout();
            // 
            // pbTuring
            // 
            this.pbTuring.Dock = DockStyle.Fill;
            this.pbTuring.Location = new Point(0, 0);
            this.pbTuring.Name = "pbTuring";
            this.pbTuring.Size = new Size(150, 150);
            this.pbTuring.SizeMode = PictureBoxSizeMode.StretchImage;
            this.pbTuring.TabIndex = 0;
            this.pbTuring.TabStop = false;
            // 
            // PINsafeImage
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.pbTuring);
            this.Name = "PINsafeImage";
            ((System.ComponentModel.ISupportInitialize)(this.pbTuring)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

    }

    /// <summary>
    /// The type of image displayed
    /// </summary>
    public enum ImageType
    {
        /// <summary>
        /// Selects ImageUrl, which is also the default for the control.
        /// </summary>
        TURing,
        Index,
        StringRequest
    }
}
