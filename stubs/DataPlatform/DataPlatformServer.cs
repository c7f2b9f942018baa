// Stand-in for the Data Platform web server (a host this machine lacks): a small HTTP server on
// 127.0.0.1 that serves the security setting and the key files from its data folder to a caller with
// the right credentials, and answers 401 without them. Its licence answer always refuses: it holds no
// User Console licence. Start: Stubs.exe dataplatform PORT DATAFOLDER USER PASSWORD [form]
// With "form" it signs in by a form instead: the index answers anyone, the login URL takes the account
// (username, password) and sets a session cookie, and the other URLs answer only with that cookie.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;

namespace DataPlatform
{
    public class DataPlatformServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string dataFolder, user, password;
        private readonly bool formSignIn;
        private string session;

        public DataPlatformServer(int port, string dataFolder, string user, string password, bool formSignIn = false)
        {
            this.dataFolder = dataFolder;
            this.user = user;
            this.password = password;
            this.formSignIn = formSignIn;
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.TrimEnd('/');
            string body = null;
            if (formSignIn && path.EndsWith("/login")) SignIn(context);
            else if (formSignIn && path.EndsWith("/index")) body = "<html></html>";
            else if (!SignedIn(context.Request))
            {
                context.Response.StatusCode = 401;
                if (!formSignIn) context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"Data Platform\"");
            }
            else if (path.EndsWith("/api/SecuritySetting")) body = AsString(File.ReadAllText(Path.Combine(dataFolder, "SecuritySetting.xml")));
            else if (path.EndsWith("/api/License"))
                body = AsString("<ValueDict><ValueItem Key=\"IsTrial\" Value=\"false\" /><ValueItem Key=\"HasAnalyze\" Value=\"false\" /><ValueItem Key=\"HasConsole\" Value=\"false\" /></ValueDict>");
            else if (path.EndsWith("/api/KP"))
                body = AsString(string.Format("{{\"akey\":\"{0}\",\"rkey\":\"{1}\"}}", Encoded("akey.txt"), Encoded("kp.json")));
            else if (path.EndsWith("/index")) body = "<html></html>";
            else context.Response.StatusCode = 404;
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>Takes the posted account; when it is right, starts a session and sets its cookie, else answers 401.</summary>
        private void SignIn(HttpListenerContext context)
        {
            string form = new StreamReader(context.Request.InputStream).ReadToEnd();
            ILookup<string, string> fields = form.Split('&').Select(f => f.Split('=')).Where(f => f.Length == 2)
                .ToLookup(f => Uri.UnescapeDataString(f[0]), f => Uri.UnescapeDataString(f[1].Replace('+', ' ')));
            if (fields["username"].FirstOrDefault() != user || fields["password"].FirstOrDefault() != password)
            {
                context.Response.StatusCode = 401;
                return;
            }
            session = Guid.NewGuid().ToString("N");
            context.Response.SetCookie(new Cookie("session", session, "/"));
        }

        private bool SignedIn(HttpListenerRequest request)
        {
            if (formSignIn)
                return session != null && request.Cookies["session"] != null && request.Cookies["session"].Value == session;
            string header = request.Headers["Authorization"];
            return header != null && header.StartsWith("Basic ")
                && Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))) == user + ":" + password;
        }

        private string Encoded(string file)
        {
            return Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dataFolder, file)));
        }

        private static string AsString(string payload)
        {
            return "<string>" + SecurityElement.Escape(payload) + "</string>";
        }

        public static void Main(string[] args)
        {
            if (args.Length < 5 || args.Length > 6 || args[0] != "dataplatform")
            {
                Console.Error.WriteLine("usage: Stubs.exe dataplatform PORT DATAFOLDER USER PASSWORD [form]");
                return;
            }
            new DataPlatformServer(int.Parse(args[1]), args[2], args[3], args[4], args.Length == 6 && args[5] == "form").Start();
            Console.WriteLine("Data Platform stand-in on 127.0.0.1:" + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
