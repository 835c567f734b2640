/*
 * Serves the RD device protocol over HTTP with Grapevine: one catch-all route dispatches on the
 * request path to handlers that check a custom verb and exact path, call the IRDService resolved
 * from the container, and return its result as namespace-free XML. Paths that match no case fall
 * through to GetInfo, which answers only the RDSERVICE verb on "/" or "*". The maintenance GET
 * commands (keepalive, reset, reinit, rotatekeys) are also gated by AllowHttpCommands. Errors are
 * logged and mapped to 500, except during capture, where service errors still return 200 with a
 * PidData payload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Grapevine.Interfaces.Server;
using Grapevine.Server;
using Grapevine.Server.Attributes;
using Grapevine.Shared;
using log4net;
using QuasaVo.RDService.Entities;
using QuasaVo.RDService.Exceptions;
using QuasaVo.RDService.IoC;
using QuasaVo.RDService.Services;
using QuasaVo.RDService.Settings;
using QuasaVo.System;
using HttpRequest = Grapevine.Interfaces.Server.HttpRequest;

namespace QuasaVo.RDService.Controllers
{
    [RestResource(BasePath = "")]
    sealed internal class RDServiceController
    {
        readonly ILog _logger;
        readonly IRDService _rdService;
        readonly IAppSettings _appSettings;

        /// <summary>
        /// Dependencies come from the global Container, so it must already hold IRDService and
        /// IAppSettings when this controller is constructed.
        /// </summary>
        public RDServiceController()
        {
            _rdService = (IRDService)Container.Instance.GetInstance(typeof(IRDService));
            _appSettings = (IAppSettings)Container.Instance.GetInstance(typeof(IAppSettings));
            _logger = LogManager.GetLogger(typeof(RDServiceController));
        }

        /// <summary>
        /// Both checks are exact and case-sensitive: the raw HTTP method must equal the custom
        /// verb, and PathInfo must equal one of the listed paths, so for example a GET to
        /// /rd/capture fails because CAPTURE is required.
        /// </summary>
        static bool VerifyRequest(IHttpContext context, string verbRequired, string[] pathsRequired)
        {
            var r = (HttpRequest)context.Request;
            var method = r.Advanced.HttpMethod;
            var pathInfo = r.PathInfo;
            return verbRequired.Equals(method) && pathsRequired.Contains(pathInfo);
        }

        static bool VerifyRequest(IHttpContext context, string verbRequired, string pathRequired)
        {
            return VerifyRequest(context, verbRequired, new []{pathRequired});
        }

        /// <summary>
        /// Reads the whole body as text using StreamReader's default UTF-8 decoding; disposing the
        /// reader also closes the request input stream, so the body can be read only once per
        /// request.
        /// </summary>
        static string GetPostData(IHttpContext context)
        {
            using (var reader = new StreamReader(((HttpRequest) context.Request).Advanced.InputStream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Turning off keep-alive and chunking makes every reply a fixed-length response after
        /// which the connection closes.
        /// </summary>
        static void PrepareResponse(IHttpContext context)
        {
            context.Response.KeepAlive = false;
            context.Response.SendChunked = false;
        }

        /// <summary>
        /// Error replies carry only the status code and description with an empty body, without the
        /// CORS, cache or content-type headers that SendResponse adds.
        /// </summary>
        static IHttpContext SendErrorResponse(IHttpContext context, HttpStatusCode statusCode, string statusCodeMessage)
        {
            PrepareResponse(context);
            context.Response.StatusCode = statusCode;
            context.Response.StatusDescription = statusCodeMessage;
            context.Response.SendResponse(new byte[0]);
            return context;
        }

        IHttpContext SendResponse(IHttpContext context, HttpStatusCode statusCode, string value, params KeyValuePair<string, string>[] additionalHeaders)
        {
            PrepareResponse(context);
            // With no AllowOrigin configured, the request URL itself is echoed as the allowed
            // origin.
            context.Response.Headers.Add("ACCESS-CONTROL-ALLOW-ORIGIN", string.IsNullOrEmpty(_appSettings.AllowOrigin) ? context.Request.Url.ToString() : _appSettings.AllowOrigin);
            context.Response.Headers.Add("CACHE-CONTROL", "no-cache");
            context.Response.Headers.Add("LOCATION", context.Request.Url.ToString());
            context.Response.Headers.Add("Content-Type", "text/xml");
            context.Response.Headers.Add("Server", string.Empty);
            context.Response.Headers.Add("Date", string.Empty);

            // The null check covers a caller passing an explicit null for the params array.
            if (additionalHeaders != null && additionalHeaders.Length > 0)
            {
                
                foreach (var pair in additionalHeaders)
                {
                    context.Response.Headers.Add(pair.Key, pair.Value);
                }
            }
            
            context.Response.SendResponse(statusCode, value);
            return context;
        }

        /// <summary>
        /// A null value yields an empty body. Otherwise the value is written indented, without an
        /// XML declaration, and the empty-prefix namespace mapping keeps the serializer from adding
        /// its default xsi and xsd namespace attributes to the root element.
        /// </summary>
        static string Serialize<T>(T value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            var dummyNamespaces = new XmlSerializerNamespaces();
            dummyNamespaces.Add("", "");
            var settings = new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true };
            var xmlSerializer = new XmlSerializer(typeof(T));
            using (var textWriter = new StringWriter())
            {
                using (var xmlWriter = XmlWriter.Create(textWriter, settings))
                {
                    xmlSerializer.Serialize(xmlWriter, value, dummyNamespaces);
                    return textWriter.ToString();
                }
            }
        }

        /// <summary>
        /// Every path is routed here; the switch compares PathInfo exactly, so a trailing slash or
        /// different casing falls through to GetInfo and is usually rejected there with 405.
        /// </summary>
        [RestRoute(PathInfo = ".*")]
        public IHttpContext HandleRequest(IHttpContext context)
        {
            // OPTIONS is answered before path dispatch only when AllowOptionsHeader is set;
            // otherwise an OPTIONS request reaches a handler whose verb check fails and gets 405.
            if (this._appSettings.AllowOptionsHeader && context.Request.HttpMethod == HttpMethod.OPTIONS)
            {
                return GetOptions(context);
            }
            
            switch (context.Request.PathInfo)
            {
                case "/rd/info":
                    return GetDeviceInfo(context);
                case "/rd/capture":
                    return Capture(context);
                case "/rd/reset":
                    return Reset(context);
                case "/rd/reinit":
                    return ReInit(context);
                case "/rd/keepalive":
                    return KeepAlive(context);
                case "/rd/rotatekeys":
                    return RotateKeys(context);

            }
            return GetInfo(context);
        }

        IHttpContext GetOptions(IHttpContext context)
        {
            try
            {
                // Advertises the custom verbs this controller accepts, with the allowed request
                // headers taken from configuration.
                return this.SendResponse(context, HttpStatusCode.Ok, "", new KeyValuePair<string, string>("ACCESS-CONTROL-ALLOW-METHODS", "OPTIONS,RDSERVICE,DEVICEINFO,CAPTURE"),
                    new KeyValuePair<string, string>("ACCESS-CONTROL-ALLOW-HEADERS", this._appSettings.AllowOptionsHeaders));
            }
            catch (Exception e)
            {
                _logger.Error(e.Message, e);
                // This 500 goes through SendResponse, so unlike the other handlers' errors it
                // carries the CORS headers and a text body.
                return SendResponse(context, HttpStatusCode.InternalServerError, "Internal Server Error");
            }
        }
        
        internal IHttpContext GetInfo(IHttpContext context)
        {
            try
            {
                // The body is the current service status wrapped in an RDService entity.
                if (!VerifyRequest(context, "RDSERVICE", new[] { "/", "*" }))
                {
                    return SendErrorResponse(context, HttpStatusCode.MethodNotAllowed, "Method not allowed");
                }
                var value = new QuasaVo.RDService.Entities.RDService(_rdService.Status);
                return SendResponse(context, HttpStatusCode.Ok, Serialize(value));
            }
            catch (Exception e)
            {
                _logger.Error(e.Message, e);
                return SendResponse(context, HttpStatusCode.InternalServerError, "Internal Server Error");
            }
        }

        internal IHttpContext GetDeviceInfo(IHttpContext context)
        {
            try
            {
                if (!VerifyRequest(context, "DEVICEINFO", "/rd/info"))
                {
                    return SendErrorResponse(context, HttpStatusCode.MethodNotAllowed, "Method not allowed");
                }

                return SendResponse(context, HttpStatusCode.Ok, Serialize(_rdService.GetDeviceInfo()));
            }
            catch (Exception e)
            {
                _logger.Error(e.Message, e);
                return SendErrorResponse(context, HttpStatusCode.InternalServerError, "Internal Server Error");
            }
        }

        internal IHttpContext Capture(IHttpContext context)
        {
            try
            {
                if (!VerifyRequest(context, "CAPTURE", "/rd/capture"))
                {
                    return SendErrorResponse(context, HttpStatusCode.MethodNotAllowed, "Method not allowed");
                }

                // The raw request body is passed unparsed to the service, and its result is
                // serialized as the reply.
                return SendResponse(context, HttpStatusCode.Ok, Serialize(_rdService.Capture(GetPostData(context))));
            }
            catch (RDServiceCaptureException e)
            {
                _logger.Error(e.Message, e);
                return SendResponse(context, HttpStatusCode.Ok, Serialize(e.PidData));
            }
            catch (Exception e) when (e is IQuasaVoException)
            {
                _logger.Error(e.Message, e);
                return SendResponse(context, HttpStatusCode.Ok, Serialize(new PidData(999, null)));
            }
            catch (Exception e)
            {
                _logger.Error(e.Message, e);
                return SendErrorResponse(context, HttpStatusCode.InternalServerError, "Internal Server Error");
            }
        }

        /// <summary>
        /// The action runs only after AllowHttpCommands and the verb and path checks pass; any
        /// exception from it is logged and becomes an empty 500.
        /// </summary>
        IHttpContext ExecuteOperation<T>(IHttpContext context, string method, string path, Func<T> action)
        {
            try
            {
                if (!_appSettings.AllowHttpCommands || !VerifyRequest(context, method, path))
                {
                    return SendErrorResponse(context, HttpStatusCode.MethodNotAllowed, "Method not allowed");
                }

                return SendResponse(context, HttpStatusCode.Ok, Serialize(action()));
            }
            catch (Exception e)
            {
                _logger.Error(e.Message, e);
                return SendErrorResponse(context, HttpStatusCode.InternalServerError, "Internal Server Error");
            }
        }

        internal IHttpContext KeepAlive(IHttpContext context)
        {
            // HttpMethod.GET.ToString() gives "GET", the form compared against the raw request
            // method.
            return ExecuteOperation(context, HttpMethod.GET.ToString(), "/rd/keepalive", () => _rdService.KeepAlive());
        }

        internal IHttpContext Reset(IHttpContext context)
        {
            return ExecuteOperation(context, HttpMethod.GET.ToString(), "/rd/reset", () => _rdService.Reset());
        }

        internal IHttpContext RotateKeys(IHttpContext context)
        {
            return ExecuteOperation(context, HttpMethod.GET.ToString(), "/rd/rotatekeys", () => _rdService.RotateKeys());
        }

        internal IHttpContext ReInit(IHttpContext context)
        {
            return ExecuteOperation(context, HttpMethod.GET.ToString(), "/rd/reinit", () => _rdService.ReInitialize());
        }
    }
}
