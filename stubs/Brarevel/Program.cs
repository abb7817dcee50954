// Stand-in for the Brarevel desktop app: a process named Brarevel that serves HTTP on localhost at the `port` of
// local.properties (default 4000), prints each request's route and body, and answers 200.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Brarevel
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = ReadPort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("Brarevel stand-in listening on http://localhost:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                    Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + body);
                    byte[] reply = Encoding.UTF8.GetBytes("{\"status\":\"ok\"}");
                    context.Response.StatusCode = 200;
                    context.Response.ContentType = "application/json";
                    context.Response.ContentLength64 = reply.Length;
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                    context.Response.Close();
                }
                catch (Exception ex)
                {
                    // A request the listener already refused (e.g. a POST without Content-Length) is only reported.
                    Console.WriteLine("(request not answered: " + ex.Message + ")");
                }
            }
        }

        /// <summary>The `port` key of the first local.properties that exists, as the add-in reads it.</summary>
        private static int ReadPort()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            foreach (string path in new[] { Path.Combine(appData, "callazo", "local.properties"), Path.Combine(appData, "Electron", "local.properties") })
            {
                if (!File.Exists(path))
                {
                    continue;
                }
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] parts = line.Split(new[] { '=' }, 2);
                    if (parts.Length == 2 && parts[0].Trim().Equals("port", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(parts[1].Trim(), out int port))
                    {
                        return port;
                    }
                }
                break;
            }
            return 4000;
        }
    }
}
