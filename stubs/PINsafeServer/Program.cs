// Stand-in for the authentication server and its PositiveID service, which can't be had here.
// It knows the users named on its command line and answers on 127.0.0.1 only:
//   mono PINsafeServer.exe PORT USER [USER ...]
// Any path ending in image, index or request with ?username= gets a PNG; POSTs to
// .../positiveid/issue, register and authenticate run the device registration. What a real
// server would send to the user by mail or text message is printed on the console instead.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace PINsafeServer
{
    /// <summary>
    /// The stand-in server.
    /// </summary>
    public static class Program
    {
        private static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();
        private static readonly Dictionary<string, int> indexes = new Dictionary<string, int>();
        private static readonly Dictionary<string, string> issuedKeys = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> devices = new Dictionary<string, string>();
        private static int lastDevice = 0;

        /// <summary>
        /// Serves until killed.
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: PINsafeServer PORT USER [USER ...]");
                Environment.Exit(2);
            }
            for (int i = 1; i < args.Length; i++)
            {
                indexes[args[i]] = 0;
            }
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("PINsafe stand-in listening on http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
                context.Response.Close();
            }
        }

        private static void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string[] segments = request.Url.AbsolutePath.Trim('/').Split('/');
            string action = segments[segments.Length - 1];
            bool positiveID = segments.Length > 1 && segments[segments.Length - 2] == "positiveid";
            NameValueCollection fields = request.QueryString;
            if (request.HttpMethod == "POST")
            {
                using (StreamReader reader = new StreamReader(request.InputStream))
                {
                    fields = HttpUtility.ParseQueryString(reader.ReadToEnd());
                }
            }
            string user = fields["username"] ?? "";
            Console.WriteLine(request.HttpMethod + " " + request.Url.AbsolutePath + " user=" + user);
            if (!indexes.ContainsKey(user))
            {
                Fail(response, 403, "Unknown user '" + user + "'");
            }
            else if (positiveID)
            {
                AnswerPositiveID(action, user, fields, response);
            }
            else if (action == "image")
            {
                SendImage(response, "1 2 3 4 5 6 7 8 9 0", String.Join(" ", NewKey(10).ToCharArray()));
            }
            else if (action == "index")
            {
                SendImage(response, "Security string index", (++indexes[user]).ToString());
            }
            else if (action == "request")
            {
                Console.WriteLine("Security string for " + user + ": " + NewKey(10));
                SendImage(response, "A security string has been", "sent to " + user);
            }
            else
            {
                Fail(response, 404, "No such call: " + action);
            }
        }

        private static void AnswerPositiveID(string action, string user, NameValueCollection fields, HttpListenerResponse response)
        {
            string key;
            if (action == "issue")
            {
                issuedKeys[user] = NewKey(8);
                Console.WriteLine("PositiveID registration key for " + user + ": " + issuedKeys[user]);
                Send(response, "OK");
            }
            else if (action == "register")
            {
                if (!issuedKeys.TryGetValue(user, out key) || key != fields["key"])
                {
                    Fail(response, 403, "Invalid registration key");
                    return;
                }
                issuedKeys.Remove(user);
                string device = (++lastDevice).ToString();
                key = NewKey(32);
                devices[user + "/" + device] = key;
                Send(response, device + " " + key);
            }
            else if (action == "authenticate")
            {
                if (!devices.TryGetValue(user + "/" + fields["device"], out key) || key != fields["key"])
                {
                    Fail(response, 403, "Device not registered for " + user);
                    return;
                }
                Send(response, "OK");
            }
            else
            {
                Fail(response, 404, "No such call: " + action);
            }
        }

        /// <summary>
        /// A random string of digits of the given length.
        /// </summary>
        private static string NewKey(int length)
        {
            byte[] bytes = new byte[length];
            random.GetBytes(bytes);
            StringBuilder key = new StringBuilder();
            foreach (byte b in bytes)
            {
                key.Append(b % 10);
            }
            return key.ToString();
        }

        private static void SendImage(HttpListenerResponse response, string top, string bottom)
        {
            using (Bitmap bitmap = new Bitmap(300, 81))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font font = new Font(FontFamily.GenericMonospace, 14, FontStyle.Bold))
            using (MemoryStream png = new MemoryStream())
            {
                StringFormat centre = new StringFormat { Alignment = StringAlignment.Center };
                graphics.Clear(Color.White);
                graphics.DrawString(top, font, Brushes.Black, new RectangleF(0, 10, 300, 30), centre);
                graphics.DrawString(bottom, font, Brushes.DarkBlue, new RectangleF(0, 45, 300, 30), centre);
                bitmap.Save(png, ImageFormat.Png);
                response.ContentType = "image/png";
                response.OutputStream.Write(png.ToArray(), 0, (int)png.Length);
            }
        }

        private static void Send(HttpListenerResponse response, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            response.ContentType = "text/plain";
            response.OutputStream.Write(body, 0, body.Length);
        }

        private static void Fail(HttpListenerResponse response, int status, string message)
        {
            Console.WriteLine(status + " " + message);
            response.StatusCode = status;
            Send(response, message);
        }
    }
}
