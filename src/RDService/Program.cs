/*
 * Runs the RD service as a console process. It builds the device service and its settings and
 * registers them in the shared Container. It then starts the device SDK and the pipe event service
 * and opens the web server. Finally it blocks until a stop request and disposes everything.
 */
using System;
using System.Threading;
using log4net.Config;
using QuasaVo.RDService.IoC;
using QuasaVo.RDService.Misc;
using QuasaVo.RDService.Services;
using QuasaVo.RDService.Settings;

namespace QuasaVo.RDService
{
    /// <summary>
    /// The RD service: the device, the event service on the named pipe and the web server.
    /// </summary>
    internal sealed class Program : IDisposable
    {
        internal const string PipeName = "QuasaVoRDService";
        private const int DefaultPort = 11100;

        private readonly IRDService _rdService;
        private readonly RDServiceEventService _eventService;
        private readonly IDisposable _webServer;

        internal Program()
        {
            var platformService = new WindowsPlatformService();
            var appSettings = new AppSettings(platformService);
            _rdService = new ValviVioRDService(appSettings, platformService, new PidOptionsParser(),
                new PinnedCaCertificateValidationService(new NextCertificateService()));
            // Registration has to happen before the web server is created, because the classes the
            // web server builds look these instances up in the Container.
            Container.Instance.Register(typeof(IRDService), _rdService);
            Container.Instance.Register(typeof(IAppSettings), appSettings);

            _eventService = new RDServiceEventService(_rdService, new ServerPipeEventTransportService(PipeName),
                platformService, new SntpTimeServer(appSettings), appSettings);

            // The SDK is initialized before the event service starts and before the web server can
            // take requests.
            _rdService.Initialize();
            _eventService.Start();
            _webServer = new GrapevineWebServerFactoryService().Create(appSettings.Host, appSettings.Port ?? DefaultPort, appSettings.UseHttps);
        }

        /// <summary>
        /// Shuts down in the reverse order of startup, so no web request reaches the device after
        /// Terminate.
        /// </summary>
        public void Dispose()
        {
            _webServer.Dispose();
            _eventService.Stop();
            _rdService.Terminate();
        }

        private static void Main()
        {
            BasicConfigurator.Configure();
            using (var stop = new ManualResetEvent(false))
            using (new Program())
            {
                Console.CancelKeyPress += (sender, args) =>
                {
                    // Cancelling the default process termination lets the using blocks run
                    // Dispose.
                    args.Cancel = true;
                    stop.Set();
                };
                // Runs as a background thread, so a reader still blocked on ReadLine does not keep
                // the process alive once stop is set.
                new Thread(() =>
                {
                    // Without a console (stdin closed) only Ctrl+C stops the service.
                    if (Console.ReadLine() != null)
                    {
                        stop.Set();
                    }
                }) { IsBackground = true }.Start();
                Console.WriteLine("RD service started, press Enter or Ctrl+C to stop");
                stop.WaitOne();
            }
        }
    }
}
