/*
 * Starts a Grapevine REST server on the given host and port and returns it as an IDisposable, so
 * the caller owns shutting it down. The Server response header is turned off before the server
 * starts.
 */
using System;
using Grapevine.Interfaces.Server;
using Grapevine.Server;
using Grapevine.Shared;

namespace QuasaVo.RDService.Services
{
    internal sealed class GrapevineWebServerFactoryService : IWebServerFactoryService
    {
        public IDisposable Create(string host, int port, bool useHttps = false)
        {
            HttpResponse.SuppressServerHeader = true;
            var simpleServer = new RestServer(
                new ServerSettings {Host = host, Port = port.ToString(), UseHttps = useHttps, Connections = int.MaxValue});
            simpleServer.Start();
            return simpleServer;
        }


    }
}
