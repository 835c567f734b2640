// Replacement of the Grapevine REST server library, which NuGet does not serve: only the members
// this project calls, handing the real work on to System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Grapevine.Interfaces.Server;
using Grapevine.Server.Attributes;
using Grapevine.Shared;
using HttpStatusCode = Grapevine.Shared.HttpStatusCode;

namespace Grapevine.Shared
{
    public enum HttpMethod { ALL, GET, POST, PUT, PATCH, DELETE, HEAD, OPTIONS }

    public enum HttpStatusCode
    {
        Ok = 200,
        NotFound = 404,
        MethodNotAllowed = 405,
        InternalServerError = 500
    }
}

namespace Grapevine.Server.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RestResourceAttribute : Attribute
    {
        public string BasePath { get; set; } = string.Empty;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RestRouteAttribute : Attribute
    {
        public string PathInfo { get; set; } = string.Empty;
    }
}

namespace Grapevine.Interfaces.Server
{
    public interface IHttpContext
    {
        IHttpRequest Request { get; }
        IHttpResponse Response { get; }
    }

    public interface IHttpRequest
    {
        HttpMethod HttpMethod { get; }
        string PathInfo { get; }
        Uri Url { get; }
    }

    public interface IHttpResponse
    {
        bool KeepAlive { get; set; }
        bool SendChunked { get; set; }
        HttpStatusCode StatusCode { get; set; }
        string StatusDescription { get; set; }
        WebHeaderCollection Headers { get; }
        void SendResponse(byte[] contents);
        void SendResponse(HttpStatusCode statusCode, string response);
    }

    public class HttpRequest : IHttpRequest
    {
        public HttpRequest(HttpListenerRequest request) => Advanced = request;

        public HttpListenerRequest Advanced { get; }

        /// <summary>A verb outside the enum, such as CAPTURE, reads as ALL; Advanced keeps its name.</summary>
        public HttpMethod HttpMethod => Enum.TryParse(Advanced.HttpMethod, out HttpMethod m) ? m : HttpMethod.ALL;
        public string PathInfo => Advanced.Url.AbsolutePath;
        public Uri Url => Advanced.Url;
    }

    public class HttpResponse : IHttpResponse
    {
        public static bool SuppressServerHeader { get; set; }

        public HttpResponse(HttpListenerResponse response) => Advanced = response;

        public HttpListenerResponse Advanced { get; }
        public bool KeepAlive { get => Advanced.KeepAlive; set => Advanced.KeepAlive = value; }
        public bool SendChunked { get => Advanced.SendChunked; set => Advanced.SendChunked = value; }
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.Ok;
        public string StatusDescription { get; set; }
        public WebHeaderCollection Headers { get; } = new WebHeaderCollection();
        public bool ResponseSent { get; private set; }

        public void SendResponse(HttpStatusCode statusCode, string response)
        {
            StatusCode = statusCode;
            SendResponse(Encoding.UTF8.GetBytes(response ?? string.Empty));
        }

        public void SendResponse(byte[] contents)
        {
            Advanced.StatusCode = (int)StatusCode;
            if (!string.IsNullOrEmpty(StatusDescription)) Advanced.StatusDescription = StatusDescription;
            foreach (var name in Headers.AllKeys)
            {
                var value = Headers[name];
                if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) Advanced.ContentType = value;
                else if (!string.IsNullOrEmpty(value)) Advanced.Headers[name] = value;
            }
            if (SuppressServerHeader) Advanced.Headers.Remove("Server");
            Advanced.ContentLength64 = contents.Length;
            Advanced.OutputStream.Write(contents, 0, contents.Length);
            Advanced.Close();
            ResponseSent = true;
        }
    }

    internal class HttpContext : IHttpContext
    {
        internal HttpContext(HttpListenerContext context)
        {
            Request = new HttpRequest(context.Request);
            Response = new HttpResponse(context.Response);
        }

        public IHttpRequest Request { get; }
        public IHttpResponse Response { get; }
    }
}

namespace Grapevine.Server
{
    public class ServerSettings
    {
        public string Host { get; set; } = "localhost";
        public string Port { get; set; } = "1234";
        public bool UseHttps { get; set; }
        public int Connections { get; set; } = 50;
    }

    public class RestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<KeyValuePair<Regex, MethodInfo>> _routes;

        public RestServer(ServerSettings settings)
        {
            _listener.Prefixes.Add($"{(settings.UseHttps ? "https" : "http")}://{settings.Host}:{settings.Port}/");
            // Routes are the [RestRoute] methods of the [RestResource] classes in the loaded assemblies.
            _routes = (from assembly in AppDomain.CurrentDomain.GetAssemblies()
                       from type in GetTypes(assembly)
                       let resource = type.GetCustomAttribute<RestResourceAttribute>()
                       where resource != null
                       from method in type.GetMethods()
                       let route = method.GetCustomAttribute<RestRouteAttribute>()
                       where route != null
                       select new KeyValuePair<Regex, MethodInfo>(new Regex($"^{resource.BasePath}{route.PathInfo}$"), method)).ToList();
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Listen);
        }

        /// <summary>
        /// Stops the server: closing the listener stops it and ends the listening loop.
        /// </summary>
        public void Dispose() => _listener.Close();

        private static IEnumerable<Type> GetTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Route(new HttpContext(context)));
            }
        }

        private void Route(HttpContext context)
        {
            var response = (HttpResponse)context.Response;
            try
            {
                // Only the first route whose regular expression matches the path runs, and the
                // request verb plays no part, because RestRouteAttribute here has no HttpMethod.
                // In Grapevine, RestRoute also filters by HttpMethod, and the router goes on to
                // further matching routes while none has sent a response.
                var route = _routes.FirstOrDefault(r => r.Key.IsMatch(context.Request.PathInfo));
                if (route.Value == null)
                {
                    response.SendResponse(HttpStatusCode.NotFound, "Not Found");
                    return;
                }
                var instance = Activator.CreateInstance(route.Value.DeclaringType, true);
                route.Value.Invoke(instance, new object[] { context });
            }
            catch (Exception e)
            {
                if (!response.ResponseSent) response.SendResponse(HttpStatusCode.InternalServerError, e.Message);
            }
        }
    }
}
