/*
 * Sends a POST the way the add-ins' clients do and returns status and body for any HTTP outcome.
 * The assembly attribute turns off xUnit parallel runs, so tests that start servers or processes
 * run one at a time.
 */
using System.IO;
using System.Net;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CallaZo.Tests.Support
{
    /// <summary>Posts to the add-ins' loopback servers as their clients do.</summary>
    public static class Http
    {
        public static (int Status, string Body) Post(string url, string body, string contentType = "application/json")
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = contentType;
            // No proxy, so loopback requests go straight to the local listener.
            request.Proxy = null;
            request.Timeout = 60000;
            // A null body is sent as zero bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // A 4xx or 5xx reply raises WebException carrying the response; using it returns
                // the error status and body. An error without a response, such as a refused
                // connection, still propagates.
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return ((int)response.StatusCode, reader.ReadToEnd());
            }
        }
    }
}
