using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Text;

namespace LorriLin.PositiveID
{
    /// <summary>
    /// Registers this computer with a PositiveID server and authenticates it there.
    /// </summary>
    [ComVisible(true)]
    public class PositiveIDClient : IDisposable
    {
        private static readonly string StoreFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LorriLin", "PositiveID");
        private static readonly string StoreFile = Path.Combine(StoreFolder, "KeyStore.dat");

        /// <summary>
        /// Host of the PositiveID server.
        /// </summary>
        public string Server { get; set; }

        /// <summary>
        /// Port of the PositiveID server.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Path of the application on the server.
        /// </summary>
        public string Context { get; set; }

        /// <summary>
        /// Use https.
        /// </summary>
        public bool SSL { get; set; }

        /// <summary>
        /// Accept a self-signed server certificate.
        /// </summary>
        public bool AllowSelfSigned { get; set; }

        /// <summary>
        /// User the computer is registered for.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Key issued to the user for registering.
        /// </summary>
        public string RegistrationKey { get; set; }

        /// <summary>
        /// Why the last call failed.
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// Device id of this computer for the user on the server, negative when not registered.
        /// </summary>
        public int DeviceID
        {
            get { return OpenStore().GetDeviceID(ServerID, UserName); }
        }

        private string ServerID
        {
            get { return Server + ":" + Port + "/" + Context; }
        }

        /// <summary>
        /// Asks the server to issue a registration key to the user.
        /// </summary>
        public bool RequestRegistrationKey()
        {
            return Call("issue", "") != null;
        }

        /// <summary>
        /// Registers this computer with the registration key.
        /// </summary>
        public bool Register()
        {
            string answer = Call("register", "&key=" + Uri.EscapeDataString(RegistrationKey ?? ""));
            if (answer == null)
            {
                return false;
            }
            try
            {
                string[] parts = answer.Split(' ');
                OpenStore().AddEntry(ServerID, UserName, parts[1], Int32.Parse(parts[0]));
                return true;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Proves the registered device to the server.
        /// </summary>
        public bool Authenticate()
        {
            KeyStore store = OpenStore();
            return Call("authenticate", "&device=" + store.GetDeviceID(ServerID, UserName)
                + "&key=" + Uri.EscapeDataString(store.GetServerKey(ServerID, UserName))) != null;
        }

        /// <summary>
        /// Creates the key store for every user.
        /// </summary>
        public void Install()
        {
            OpenStore();
        }

        /// <summary>
        /// Deletes the key store.
        /// </summary>
        public void Uninstall()
        {
            if (Directory.Exists(StoreFolder))
            {
                Directory.Delete(StoreFolder, true);
            }
        }

        /// <summary>
        /// Nothing is held open between calls.
        /// </summary>
        public void Dispose()
        {
        }

        private static KeyStore OpenStore()
        {
            Directory.CreateDirectory(StoreFolder);
            return new KeyStore(StoreFile);
        }

        /// <summary>
        /// Posts the user name and the given fields to the server; the answer, or null with LastError.
        /// </summary>
        private string Call(string action, string fields)
        {
            LastError = null;
            try
            {
                string url = (SSL ? "https" : "http") + "://" + Server + ":" + Port + "/"
                    + (String.IsNullOrEmpty(Context) ? "" : Context.Trim('/') + "/") + "positiveid/" + action;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.Proxy = null;
                request.ContentType = "application/x-www-form-urlencoded";
                if (AllowSelfSigned)
                {
                    request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                        errors == SslPolicyErrors.None || errors == SslPolicyErrors.RemoteCertificateChainErrors;
                }
                byte[] body = Encoding.UTF8.GetBytes("username=" + Uri.EscapeDataString(UserName ?? "") + fields);
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException e)
            {
                LastError = e.Message;
                if (e.Response != null)
                {
                    using (StreamReader reader = new StreamReader(e.Response.GetResponseStream()))
                    {
                        LastError = reader.ReadToEnd();
                    }
                }
            }
            catch (Exception e)
            {
                LastError = e.Message;
            }
            return null;
        }
    }
}
