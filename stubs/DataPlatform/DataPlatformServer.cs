// Stand-in for the Data Platform web server (a host this machine lacks): a small HTTP server on
// 127.0.0.1 that serves the security setting and the key files from its data folder to a caller with
// the right credentials, and answers 401 without them. Its licence answer always refuses: it holds no
// User Console licence. Start: Stubs.exe dataplatform PORT DATAFOLDER USER PASSWORD
using System;
using System.IO;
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

        public DataPlatformServer(int port, string dataFolder, string user, string password)
        {
            this.dataFolder = dataFolder;
            this.user = user;
            this.password = password;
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
            if (!SignedIn(context.Request))
            {
                context.Response.StatusCode = 401;
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"Data Platform\"");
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

        private bool SignedIn(HttpListenerRequest request)
        {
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
            if (args.Length != 5 || args[0] != "dataplatform")
            {
                Console.Error.WriteLine("usage: Stubs.exe dataplatform PORT DATAFOLDER USER PASSWORD");
                return;
            }
            new DataPlatformServer(int.Parse(args[1]), args[2], args[3], args[4]).Start();
            Console.WriteLine("Data Platform stand-in on 127.0.0.1:" + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
