// Stand-in for the CallaZo update server: `UpdateServer <folder> [port]` serves the folder's files (latest-version.json
// and the MSI) over HTTP on localhost (default port 4200) and prints each request.
using System;
using System.IO;
using System.Net;

namespace UpdateServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: UpdateServer <folder> [port]");
                return 2;
            }
            string root = Path.GetFullPath(args[0]);
            int port = args.Length > 1 ? int.Parse(args[1]) : 4200;
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("Update server stand-in serving " + root + " on http://localhost:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/')));
                bool found = path.StartsWith(root, StringComparison.Ordinal) && File.Exists(path);
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + (found ? 200 : 404));
                context.Response.StatusCode = found ? 200 : 404;
                if (found)
                {
                    byte[] content = File.ReadAllBytes(path);
                    context.Response.ContentLength64 = content.Length;
                    context.Response.OutputStream.Write(content, 0, content.Length);
                }
                context.Response.Close();
            }
        }
    }
}
