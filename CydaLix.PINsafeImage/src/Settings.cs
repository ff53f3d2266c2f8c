using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace CydaLix.PINsafeTools
{
    /// <summary>
    /// How a server is reached.
    /// </summary>
    public enum ServerType
    {
        DIRECT,
        PROXY
    }

    /// <summary>
    /// When the configured program is started.
    /// </summary>
    public enum RunType
    {
        NONE,
        IMMEDIATE,
        CRITERIA,
        AFTERIMAGE
    }

    /// <summary>
    /// One authentication server.
    /// </summary>
    public class ServerSettings
    {
        /// <summary>
        /// Name shown in menus and used to select the server.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Host name or address.
        /// </summary>
        public string Server { get; set; }

        /// <summary>
        /// Port, as text.
        /// </summary>
        public string Port { get; set; }

        /// <summary>
        /// Path of the application on the server.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Use https.
        /// </summary>
        public bool SslEnabled { get; set; }

        /// <summary>
        /// Direct, or through a proxy.
        /// </summary>
        public ServerType ConnectionType { get; set; }

        /// <summary>
        /// Use the system's proxy settings.
        /// </summary>
        public bool UseAutomaticProxy { get; set; }

        /// <summary>
        /// Use no proxy when automatic proxy is off.
        /// </summary>
        public bool NoProxy { get; set; }

        /// <summary>
        /// Proxy address when automatic proxy is off.
        /// </summary>
        public string Proxy { get; set; }

        /// <summary>
        /// URL of the TURing image.
        /// </summary>
        public string ImageUrl { get { return BaseUrl + "image"; } }

        /// <summary>
        /// URL of the string index image.
        /// </summary>
        public string IndexUrl { get { return BaseUrl + "index"; } }

        /// <summary>
        /// URL of the security string request.
        /// </summary>
        public string StringRequestUrl { get { return BaseUrl + "request"; } }

        private string BaseUrl
        {
            get
            {
                string path = (Path ?? "").Trim('/');
                return (SslEnabled ? "https" : "http") + "://" + Server + ":" + Port + "/" + (path.Length > 0 ? path + "/" : "");
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Settings of the PINsafe tools, kept in the current user's registry or in an XML file.
    /// </summary>
    public class Settings
    {
        private const string REGISTRY_KEY = @"Software\CydaLix\PINsafe";
        private const string REGISTRY_VALUE = "Settings";

        private List<ServerSettings> servers = new List<ServerSettings>();
        private string programArguments = "";

        /// <summary>
        /// Creates empty settings.
        /// </summary>
        public Settings()
        {
            ImageScale = 1.0;
        }

        /// <summary>
        /// The configured servers.
        /// </summary>
        [Browsable(false)]
        public List<ServerSettings> Servers
        {
            get { return servers; }
            set { servers = value ?? new List<ServerSettings>(); }
        }

        /// <summary>
        /// At least one server has a host.
        /// </summary>
        public bool Configured
        {
            get { return servers.Exists(s => !String.IsNullOrEmpty(s.Server)); }
        }

        /// <summary>
        /// Number of servers.
        /// </summary>
        public int ServerCount
        {
            get { return servers.Count; }
        }

        /// <summary>
        /// Server by position.
        /// </summary>
        public ServerSettings this[int index]
        {
            get { return servers[index]; }
        }

        /// <summary>
        /// Server by name, or null.
        /// </summary>
        public ServerSettings this[string name]
        {
            get { return servers.Find(s => s.Name == name); }
        }

        /// <summary>
        /// Whether a server of that name is configured.
        /// </summary>
        public bool Contains(string name)
        {
            return this[name] != null;
        }

        /// <summary>
        /// User whose images are shown.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Cut the domain from the Windows user name.
        /// </summary>
        public bool RemoveDomain { get; set; }

        /// <summary>
        /// Accept self-signed server certificates.
        /// </summary>
        public bool PermitSelfSigned { get; set; }

        /// <summary>
        /// Use TLS 1.0 to 1.2 rather than the protocols that the system chooses.
        /// </summary>
        public bool UseTLS { get; set; }

        /// <summary>
        /// Authenticate the computer with PositiveID.
        /// </summary>
        public bool PositiveIDEnabled { get; set; }

        /// <summary>
        /// Seconds before the image window closes, 0 for never.
        /// </summary>
        public int CloseDelay { get; set; }

        /// <summary>
        /// Address opened by Help.
        /// </summary>
        public string HelpUrl { get; set; }

        /// <summary>
        /// Address opened by Reset PIN.
        /// </summary>
        public string ResetPinUrl { get; set; }

        /// <summary>
        /// Show the image window with a border and title.
        /// </summary>
        public bool ShowBorder { get; set; }

        /// <summary>
        /// Left edge of the image window.
        /// </summary>
        public int ImageLocationX { get; set; }

        /// <summary>
        /// Top edge of the image window.
        /// </summary>
        public int ImageLocationY { get; set; }

        /// <summary>
        /// Scale of the image.
        /// </summary>
        public double ImageScale { get; set; }

        /// <summary>
        /// Program started with the image.
        /// </summary>
        public string ProgramToRun { get; set; }

        /// <summary>
        /// Arguments of that program; %USER% stands for the user name.
        /// </summary>
        public string ProgramArguments
        {
            get { return programArguments; }
            set { programArguments = value ?? ""; }
        }

        /// <summary>
        /// Working directory of that program.
        /// </summary>
        public string ProgramWorkingDirectory { get; set; }

        /// <summary>
        /// When that program is started.
        /// </summary>
        public RunType ProgramRunType { get; set; }

        /// <summary>
        /// Read the settings stored for the current user; defaults when none are stored.
        /// </summary>
        public void Load()
        {
            Settings stored = new Settings();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY))
            {
                string xml = key == null ? null : key.GetValue(REGISTRY_VALUE) as string;
                if (xml != null)
                {
                    stored = Read(new StringReader(xml));
                }
            }
            foreach (PropertyInfo property in typeof(Settings).GetProperties())
            {
                if (property.CanWrite && property.GetIndexParameters().Length == 0)
                {
                    property.SetValue(this, property.GetValue(stored, null), null);
                }
            }
        }

        /// <summary>
        /// Store the settings for the current user.
        /// </summary>
        public void Save()
        {
            StringWriter writer = new StringWriter();
            Write(writer);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY))
            {
                key.SetValue(REGISTRY_VALUE, writer.ToString());
            }
        }

        /// <summary>
        /// Remove the stored settings and empty these.
        /// </summary>
        public void Delete()
        {
            Registry.CurrentUser.DeleteSubKeyTree(REGISTRY_KEY, false);
            Load();
        }

        /// <summary>
        /// Read settings from an XML file.
        /// </summary>
        public static Settings ImportSettings(string filename)
        {
            using (StreamReader reader = new StreamReader(filename))
            {
                return Read(reader);
            }
        }

        /// <summary>
        /// Write these settings to an XML file.
        /// </summary>
        public void ExportSettings(string filename)
        {
            using (StreamWriter writer = new StreamWriter(filename))
            {
                Write(writer);
            }
        }

        private void Write(TextWriter writer)
        {
            new XmlSerializer(typeof(Settings)).Serialize(writer, this);
        }

        private static Settings Read(TextReader reader)
        {
            return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(reader);
        }
    }
}
