/*
 * Declares creation of a web server on a host and port, plain HTTP unless useHttps is set,
 * returned as an IDisposable.
 */
using System;

namespace QuasaVo.RDService.Services
{
    internal interface IWebServerFactoryService
    {
        IDisposable Create(string host, int port, bool useHttps = false);
    }
}
