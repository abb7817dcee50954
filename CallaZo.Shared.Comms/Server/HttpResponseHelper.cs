using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace CallaZo.Shared.Comms.Server
{
    /// <summary>
    /// Writes JSON answers on the add-in's HTTP routes.
    /// </summary>
    public static class HttpResponseHelper
    {
        public static void WriteJson(HttpListenerResponse response, int statusCode, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            response.StatusCode = statusCode;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
