/*
 * Declares the contract for code that handles HTTP requests arriving at one method and path.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using CallaZo.Shared.Tools;

namespace CallaZo.Shared.Comms.Server
{
    public interface IHttpRouteHandler
    {
        string Method { get; }
        string Path { get; }
        /// <summary>
        /// Returns nothing, so any reply must be written to the given response.
        /// </summary>
        void Handle(HttpListenerRequest request, HttpListenerResponse response);
    }
}
