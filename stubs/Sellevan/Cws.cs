// Stand-in for the maker's CWS wrapper over the processor's web server: serves each registered route
// at http://127.0.0.1:<port>/cws/<instanceId>/<route> with System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Sellevan.Cws.Interfaces;
using Sellevan.Logging.Abstractions;

namespace Sellevan.Cws
{
    public enum ApiStatus
    {
        Success,
        Fail,
        Error
    }
}

namespace Sellevan.Cws.Interfaces
{
    public interface IHttpCwsRequest
    {
        string HttpMethod { get; }

        /// <summary>The route relative to the instance, e.g. "health".</summary>
        string Path { get; }

        /// <summary>The body text.</summary>
        string GetContents();
    }

    public interface IHttpCwsResponse
    {
        void SetStatusCode(int statusCode);
        void SetContentType(string contentType);
        void SetContent(string content);
    }
}

namespace Sellevan.Crestron.Cws
{
    /// <summary>Serves one instance's routes under cws/&lt;instanceId&gt;/ on <see cref="Port"/>.</summary>
    public class CwsController
    {
        /// <summary>The port of the web server: HOMEAWAY_CWS_PORT, else 8080.</summary>
        public static int Port { get; } = ReadPort();

        private readonly Dictionary<string, Action<IHttpCwsRequest, IHttpCwsResponse>> _handlers =
            new Dictionary<string, Action<IHttpCwsRequest, IHttpCwsResponse>>();
        private readonly string _instanceId;
        private readonly ILog _log;
        private HttpListener _listener;
        private Thread _loop;

        public CwsController(string instanceId, ILog log)
        {
            _instanceId = instanceId;
            _log = log;
        }

        /// <summary>Adds a route; a route registered twice throws.</summary>
        public void RegisterHandler(string route, Action<IHttpCwsRequest, IHttpCwsResponse> handler)
        {
            lock (_handlers)
            {
                _handlers.Add(Trim(route), handler);
            }
        }

        public void Start()
        {
            var prefix = "http://127.0.0.1:" + Port + "/cws/" + _instanceId + "/";
            _listener = new HttpListener();
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            var listener = _listener;
            _loop = new Thread(() => Listen(listener)) { IsBackground = true, Name = "CWS " + _instanceId };
            _loop.Start();
            _log.Event(LogEventLevel.Info, "CWS started on " + prefix);
        }

        public void Stop()
        {
            if (_listener == null)
            {
                return;
            }
            _listener.Close();
            _listener = null;
            _loop.Join(2000);
            _log.Event(LogEventLevel.Info, "CWS stopped for " + _instanceId);
        }

        private void Listen(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // Close() ends the wait with an exception: the listener is done.
                    return;
                }
                Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = new Request(context.Request, _instanceId);
            var response = new Response();
            Action<IHttpCwsRequest, IHttpCwsResponse> handler;
            lock (_handlers)
            {
                _handlers.TryGetValue(request.Path, out handler);
            }
            if (handler == null)
            {
                response.SetStatusCode(404);
                response.SetContent("{\"status\":\"fail\",\"data\":\"No such route.\"}");
            }
            else
            {
                try
                {
                    handler(request, response);
                }
                catch (Exception ex)
                {
                    _log.Exception(ex, "CWS handler for " + request.Path + " failed");
                    response = new Response();
                    response.SetStatusCode(500);
                    response.SetContent("{\"status\":\"error\",\"data\":\"The handler failed.\"}");
                }
            }
            try
            {
                var bytes = Encoding.UTF8.GetBytes(response.Content ?? string.Empty);
                context.Response.StatusCode = response.StatusCode;
                context.Response.ContentType = response.ContentType;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client went away.
            }
        }

        private static string Trim(string route)
        {
            return (route ?? string.Empty).Trim('/');
        }

        private static int ReadPort()
        {
            int port;
            return int.TryParse(Environment.GetEnvironmentVariable("HOMEAWAY_CWS_PORT"), out port) ? port : 8080;
        }

        private class Request : IHttpCwsRequest
        {
            private readonly string _body;

            public Request(HttpListenerRequest request, string instanceId)
            {
                HttpMethod = request.HttpMethod;
                var path = Uri.UnescapeDataString(request.Url.AbsolutePath);
                Path = Trim(path.Substring(Math.Min(path.Length, ("/cws/" + instanceId + "/").Length)));
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                {
                    _body = reader.ReadToEnd();
                }
            }

            public string HttpMethod { get; private set; }

            public string Path { get; private set; }

            public string GetContents()
            {
                return _body;
            }
        }

        private class Response : IHttpCwsResponse
        {
            public int StatusCode = 200;
            public string ContentType = "application/json";
            public string Content;

            public void SetStatusCode(int statusCode)
            {
                StatusCode = statusCode;
            }

            public void SetContentType(string contentType)
            {
                ContentType = contentType;
            }

            public void SetContent(string content)
            {
                Content = content;
            }
        }
    }
}
