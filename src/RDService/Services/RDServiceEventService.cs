/*
 * Bridges the RD service and an event transport. Device and service events from the RD service
 * become notification or status messages on the transport, and transport requests (status,
 * re-init, key rotation) are answered by calling the RD service. Start arms a 60-second status
 * timer and a keep-alive timer. The keep-alive timer only signals an AutoResetEvent, and a
 * dedicated thread makes the actual KeepAlive call. Keep-alive, status sends, time sync, upgrade
 * and destroy all take the shared _lock, so they run one at a time. Subscriptions are made at
 * construction, but both handlers ignore events until Start sets IsRunning.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using log4net;
using Newtonsoft.Json;
using QuasaVo.RDService.Entities;
using QuasaVo.RDService.Misc;
using QuasaVo.RDService.Settings;
using QuasaVo.Uidai;

namespace QuasaVo.RDService.Services
{
    internal class RDServiceEventService : IRDServiceEventService, IDisposable
    {
        #region Fields

        private readonly IRDService _rdService;
        private readonly IEventTransportService _eventTransportService;
        private readonly IPlatformService _platformService;
        private readonly ITimeServer _timeServer;
        private readonly IAppSettings _appSettings;
        private readonly ILog _logger;

        /// <summary>
        /// Created disarmed; StartSendAlive makes it fire SendAliveTimer every 60 seconds.
        /// </summary>
        private readonly Timer _sendAliveTimer;

        /// <summary>
        /// Each Set releases one KeepAlive call on the worker thread. Several Sets made before the
        /// thread wakes collapse into a single call, because an auto-reset event holds only one
        /// signal.
        /// </summary>
        private readonly AutoResetEvent _keepAliveEvent;
        /// <summary>
        /// Only signals _keepAliveEvent at the KeepAliveSleep interval and never calls the RD
        /// service itself, so a slow KeepAlive cannot stack up overlapping timer callbacks.
        /// </summary>
        private readonly Timer _keepAliveTimer;
        private volatile Thread _keepAliveThread;
        /// <summary>
        /// Read by the worker thread after each wake-up. StopKeepAlive sets it before signalling,
        /// so the wake-up ends the loop instead of calling KeepAlive.
        /// </summary>
        private volatile bool _exitKeepAliveThread;

        /// <summary>
        /// Taken by KeepAliveThread, SendStatus, SyncTime, Upgrade and Destroy, so these never
        /// overlap. ReInitialize and RotateKeys in EventReceived run outside it.
        /// </summary>
        private readonly object _lock = new object();

        #endregion

        #region Constructor

        /// <summary>
        /// Subscribes to both event sources immediately, but both timers start disarmed and the
        /// handlers return early until Start sets IsRunning.
        /// </summary>
        public RDServiceEventService(
            IRDService rdService,
            IEventTransportService eventTransportService,
            IPlatformService platformService,
            ITimeServer timeServer,
            IAppSettings appSettings)
        {
            _rdService = rdService;
            _eventTransportService = eventTransportService;
            _platformService = platformService;
            _timeServer = timeServer;
            _appSettings = appSettings;

            _logger = LogManager.GetLogger(typeof(RDServiceEventService));

            _rdService.Subscribe(EventHandler);
            _eventTransportService.Subscribe(EventReceived);

            _keepAliveEvent = new AutoResetEvent(false);
            _keepAliveTimer = new Timer(KeepAliveTimer, null, Timeout.Infinite, Timeout.Infinite);
            _sendAliveTimer = new Timer(SendAliveTimer, null, Timeout.Infinite, Timeout.Infinite);
        }

        #endregion

        #region Keep-Alive stuff

        /// <summary>
        /// Body of the dedicated keep-alive thread. Each wake-up either returns, when the exit flag
        /// is set, or makes one KeepAlive call under _lock. Exceptions are logged so that one
        /// failing call does not end the thread.
        /// </summary>
        private void KeepAliveThread()
        {
            while (true)
            {
                _keepAliveEvent.WaitOne();
                if (_exitKeepAliveThread)
                {
                    return;
                }
                lock (_lock)
                {
                    try
                    {
                        _rdService.KeepAlive();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex.Message, ex);
                    }
                }
            }
        }

        private void KeepAliveTimer(object state)
        {
            KeepAlive();
        }

        /// <summary>
        /// Timer callback. It catches everything, because an exception escaping a
        /// System.Threading.Timer callback would terminate the process.
        /// </summary>
        private void SendAliveTimer(object state)
        {
            try
            {
                SendStatus();
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat(ex.Message, ex);
            }
        }

        /// <summary>
        /// Creates a new thread on every start, so Start after Stop works. The event is reset and
        /// the flag cleared before the thread starts, so a signal or exit request left from the
        /// previous run neither fires nor stops it at once. KeepAliveSleep is used as both the
        /// first delay and the period.
        /// </summary>
        private void StartKeepAlive()
        {
            _keepAliveThread = new Thread(KeepAliveThread);
            _keepAliveEvent.Reset();
            _exitKeepAliveThread = false;
            _keepAliveThread.Start();
            _keepAliveTimer.Change(_appSettings.KeepAliveSleep, _appSettings.KeepAliveSleep);
        }

        private void StartSendAlive()
        {
            // 60 seconds becomes 60000 ms for both due time and period, so the first periodic
            // status goes out one minute after Start.
            var sleepTime = TimeSpan.FromSeconds(60);
            _sendAliveTimer.Change((int)sleepTime.TotalMilliseconds, (int)sleepTime.TotalMilliseconds);
        }

        /// <summary>
        /// Order matters here. The flag must be set before KeepAlive signals, or the woken thread
        /// would call KeepAlive again instead of returning. Join then blocks until any call in
        /// progress under _lock ends. A timer tick between Join and the disarm only sets the event,
        /// which the next StartKeepAlive resets.
        /// </summary>
        private void StopKeepAlive()
        {
            if (_keepAliveThread != null)
            {
                _exitKeepAliveThread = true;
                KeepAlive();
                _keepAliveThread.Join();
                _keepAliveTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private void StopSendAlive()
        {
            _sendAliveTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Asks the worker thread for one keep-alive call without blocking the caller or taking
        /// _lock.
        /// </summary>
        private void KeepAlive()
        {
            _keepAliveEvent.Set();
        }

        #endregion

        #region RDService events stuff

        /// <summary>
        /// EventDetails must hold DeviceEvent JSON. Malformed details throw, and EventHandler logs
        /// the exception.
        /// </summary>
        private DeviceEvent ParseDeviceEvent(ValviVioEventEventArgs args)
        {
            return JsonConvert.DeserializeObject<DeviceEvent>(args.EventDetails);
        }

        /// <summary>
        /// Handles events raised by the RD service. Exceptions from parsing, sending or the service
        /// actions are logged and swallowed, so nothing propagates back to the raising side.
        /// </summary>
        private void EventHandler(object sender, ValviVioEventEventArgs args)
        {
            if (!IsRunning)
            {
                return;
            }

            try
            {
                switch (args.EventType)
                {
                    case ValviVioEventType.DeviceAdded:
                        // Only the notification is gated on IsConnected; SendStatus below does its
                        // own check.
                        if (_eventTransportService.IsConnected)
                        {
                            _eventTransportService.Send(new Entities.Event(EventType.Information, EventAction.Notification, $"QuasaVo device connected (serial number: {ParseDeviceEvent(args).SerialNumber})"));
                        }
                        SendStatus();
                        // A newly added device gets a keep-alive right away instead of waiting for
                        // the next timer tick.
                        KeepAlive();
                        break;

                    case ValviVioEventType.DeviceRemoved:
                        if (_eventTransportService.IsConnected)
                        {
                            _eventTransportService.Send(new Entities.Event(EventType.Information, EventAction.Notification, $"QuasaVo device disconnected (serial number: {ParseDeviceEvent(args).SerialNumber})"));
                        }
                        SendStatus();
                        break;

                    case ValviVioEventType.DeviceRegistrationFinish:
                        if (_eventTransportService.IsConnected)
                        {
                            _eventTransportService.Send(new Entities.Event(EventType.Information, EventAction.Notification, $"QuasaVo device registration finished successfully (serial number: {ParseDeviceEvent(args).SerialNumber})"));
                        }
                        break;

                    case ValviVioEventType.DeviceRotateKeysFinish:
                        if (_eventTransportService.IsConnected)
                        {
                            _eventTransportService.Send(new Entities.Event(EventType.Information, EventAction.Notification, $"QuasaVo device key rotation finished successfully (serial number: {ParseDeviceEvent(args).SerialNumber})"));
                        }
                        break;

                    case ValviVioEventType.DeviceRegistrationError:
                        // The error cases parse before the connection check, so malformed details
                        // are caught and logged even when no client is connected.
                        var registrationError = ParseDeviceEvent(args);
                        if (_eventTransportService.IsConnected)
                        {
                            _eventTransportService.Send(new Entities.Event(EventType.Error, EventAction.Notification, $"QuasaVo device registration failed, reason: {registrationError.Error} (serial number: {registrationError.SerialNumber})"));
                        }
                        break;

                    case ValviVioEventType.DeviceRotateKeysError:
                        var rotateKeysError = ParseDeviceEvent(args);
                        if (_eventTransportService.IsConnected)
                        {
                            _eventTransportService.Send(new Entities.Event(EventType.Error, EventAction.Notification, $"QuasaVo device key rotation failed, reason: {rotateKeysError.Error} (serial number: {rotateKeysError.SerialNumber})"));
                        }
                        break;

                    case ValviVioEventType.DeviceValidationError:
                        var validationError = ParseDeviceEvent(args);
                        if (_eventTransportService.IsConnected)
                        {
                            _eventTransportService.Send(new Entities.Event(EventType.Error, EventAction.Notification, $"QuasaVo device registration/key rotation failed, reason: {validationError.Error} (serial number: {validationError.SerialNumber})"));
                        }
                        break;

                    case ValviVioEventType.ServiceSyncTime:
                        SyncTime(args.EventDetails);
                        break;

                    case ValviVioEventType.ServiceDestroy:
                        // Destroy and Upgrade may throw, for example on a download or mutex
                        // timeout. The catches below log it, and no reply is sent.
                        Destroy(args.EventDetails);
                        break;

                    case ValviVioEventType.ServiceUpgrade:
                        Upgrade(args.EventDetails);
                        break;

                    case ValviVioEventType.ServiceStatusChanged:
                        SendStatus();
                        break;
                }
            }
            catch (AggregateException ex)
            {
                // Blocking .Result calls, such as the one in DownloadFile, wrap failures in
                // AggregateException. The first inner message is logged because it names the
                // actual error.
                var inner = ex.InnerExceptions.FirstOrDefault();
                _logger.Error(inner?.Message ?? ex.Message, ex);
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message, ex);
            }
        }
        
        #endregion

        #region IRDServiceEventTransport events (send status, sync time)

        /// <summary>
        /// Maps the RD service status to the text sent in status messages; any value not listed
        /// becomes Unknown.
        /// </summary>
        private string SerializeStatus(ValviVioStatus status)
        {
            switch (status)
            {
                case ValviVioStatus.Ready:
                    return "Ready";
                case ValviVioStatus.Used:
                    return "Is in use";
                case ValviVioStatus.NotReady:
                    return "Not ready";
                case ValviVioStatus.NotInitialized:
                    return "Not initialized";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Sends a JSON ServiceStatus snapshot with EventAction.Status. It is built from the RD
        /// service status and the current device info. If GetDeviceInfo or the field extraction
        /// throws, the fallback is sent instead: not connected, "Not ready", and NA for model,
        /// serial number and device code.
        /// </summary>
        private void SendStatus()
        {
            lock (_lock)
            {
                _logger.InfoFormat("Status changed");

                var nbStatus = _rdService.Status;
                ServiceStatus serviceStatus;

                try
                {
                    var deviceInfo = _rdService.GetDeviceInfo();

                    // An empty Error means the device answered normally, so the status reads
                    // Ready; otherwise the error text itself becomes the status.
                    var deviceStatus = string.IsNullOrEmpty(deviceInfo.Error) ? "Ready" : deviceInfo.Error;
                    // The serial number is the serialNo parameter of the additional info. Any
                    // missing level gives null, which is later sent as NA.
                    var serialNumber = deviceInfo.AdditionalInfo?.Parameters?.FirstOrDefault(x => x.Name.Equals("serialNo"))?.Value;
                    var deviceCode = deviceInfo.Dc;
                    var model = deviceInfo.Mi;

                    // deviceStatus is never empty at this point. The flag is therefore false only
                    // when the error is NA in any letter case, or exactly "No device is
                    // connected".
                    var deviceConnected = !string.IsNullOrEmpty(deviceStatus) &&
                        !deviceStatus.Equals("NA", StringComparison.CurrentCultureIgnoreCase) &&
                        !deviceStatus.Equals("No device is connected");
                    // Empty model, serial number or device code values are replaced by NA. For
                    // example, Mi = "" is sent as model NA.
                    serviceStatus = new ServiceStatus(SerializeStatus(nbStatus), deviceConnected, deviceStatus, string.IsNullOrEmpty(model) ? "NA" : model, string.IsNullOrEmpty(serialNumber) ? "NA" : serialNumber, string.IsNullOrEmpty(deviceCode) ? "NA" : deviceCode);
                }
                catch (Exception)
                {
                    serviceStatus = new ServiceStatus(SerializeStatus(nbStatus), false, "Not ready", "NA", "NA", "NA");
                }

                var eventMessage = JsonConvert.SerializeObject(serviceStatus);
                if (_eventTransportService.IsConnected)
                {
                    _eventTransportService.Send(new Entities.Event(EventType.Information, EventAction.Status, eventMessage));
                }
            }
        }

        /// <summary>
        /// Sets the system clock to the time server's value under _lock; the details are not used.
        /// A failure in either call propagates to EventHandler, which logs it.
        /// </summary>
        private void SyncTime(string details)
        {
            lock (_lock)
            {
                var newTime = _timeServer.GetTime();

                _logger.InfoFormat("Syncing time ... current time {0}, new time {1}", DateTime.Now, newTime);

                _platformService.SetTime(newTime);
            }
        }

        /// <summary>
        /// Loads the whole file into memory and writes it to destination, replacing any existing
        /// file. A relative or invalid URL makes new Uri throw before any request is made.
        /// </summary>
        private void DownloadFile(string downloadUrl, string destination)
        {
            // The setup is run once downloaded, so it is taken over HTTPS only.
            if (new Uri(downloadUrl).Scheme != Uri.UriSchemeHttps)
            {
                throw new ApplicationException("Download URL is not HTTPS");
            }

            using (var client = new HttpClient(new HttpClientHandler()))
            {
                var fileData = client.GetByteArrayAsync(downloadUrl).Result;
                File.WriteAllBytes(destination, fileData);
            }
        }

        /// <summary>
        /// Polls until this process creates the named install mutex itself, meaning no other
        /// process holds it open. Gives up with TimeoutException once waitTime has passed; the
        /// check comes after each 1-second sleep, so 30 seconds allows about 30 attempts.
        /// EnterMutex can also throw TimeoutException after waiting 5 s for ownership, which leaves
        /// the loop at once.
        /// </summary>
        private void WaitExternalSetup(TimeSpan waitTime)
        {
            var startWaitTime = DateTime.Now;
            while (true)
            {
                var mutex = _platformService.EnterMutex("QUASAVO_INSTALL_MUTEX", out var createdNew);
                try
                {
                    if (createdNew)
                    {
                        break;
                    }

                    Thread.Sleep(1000);

                    if (startWaitTime + waitTime < DateTime.Now)
                    {
                        throw new TimeoutException();
                    }
                }
                finally
                {
                    // Released on every pass. If this handle stayed open, the next EnterMutex
                    // would find the mutex already existing and always report createdNew as false.
                    _platformService.ExitMutex(mutex);
                }
            }
        }

        /// <summary>
        /// Reads UpgradeInfo from details. Without AutoUpgrade it only announces the version and
        /// URL. With AutoUpgrade it downloads the setup to the temp folder, announces the automatic
        /// update, waits for the install mutex and starts the setup without waiting for it to
        /// finish. Any failure throws before the setup is started.
        /// </summary>
        private void Upgrade(string details)
        {
            lock (_lock)
            {
                var upgradeInfo = JsonConvert.DeserializeObject<UpgradeInfo>(details);
                if (string.IsNullOrEmpty(upgradeInfo.DownloadUrl))
                {
                    throw new ApplicationException("Download URL is empty");
                }

                _logger.InfoFormat("Update found: version - {0}, location - {1}", upgradeInfo.UpgradeVersion, upgradeInfo.DownloadUrl);

                if (!_appSettings.AutoUpgrade)
                {
                    if (_eventTransportService.IsConnected)
                    {
                        _eventTransportService.Send(new Entities.Event(EventType.Information, EventAction.Notification, $"RD Service {upgradeInfo.UpgradeVersion} update is available. Update can be downloaded from: {upgradeInfo.DownloadUrl}"));
                    }
                }
                else
                {
                    var setupLocation = Path.Combine(_platformService.GetTempFolder(), "NBRDServiceSetup.exe");
                    if (File.Exists(setupLocation))
                    {
                        File.Delete(setupLocation);
                    }

                    DownloadFile(upgradeInfo.DownloadUrl, setupLocation);

                    if (_eventTransportService.IsConnected)
                    {
                        _eventTransportService.Send(new Entities.Event(EventType.Information, EventAction.Notification, $"RD Service {upgradeInfo.UpgradeVersion} update is available. Updating RD Service automatically ..."));
                    }

                    // Waits up to 30 s. A timeout throws, so the downloaded setup stays unused.
                    WaitExternalSetup(TimeSpan.FromSeconds(30));

                    // Started with these arguments and not awaited. Disposing the Process object
                    // only releases its handle and does not stop the setup.
                    var processInfo = new ProcessStartInfo(setupLocation, "/S /PRESERVE=1")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    using (var process = new Process
                    {
                        StartInfo = processInfo
                    })
                    {
                        process.Start();
                    }
                }

                _logger.InfoFormat("Upgrade command executed");
            }
        }

        /// <summary>
        /// Runs Uninstall.exe from the application folder with /S after the same 30-second
        /// install-mutex wait. The details are not used, and the uninstaller is not awaited.
        /// </summary>
        private void Destroy(string details)
        {
            lock (_lock)
            {
                var uninstallPath = Path.Combine(_platformService.GetAppFolder(), "Uninstall.exe");

                WaitExternalSetup(TimeSpan.FromSeconds(30));

                var processInfo = new ProcessStartInfo(uninstallPath, "/S")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var process = new Process
                {
                    StartInfo = processInfo
                })
                {
                    process.Start();
                }

                _logger.InfoFormat("Destroy command executed");
            }
        }

        /// <summary>
        /// Handles requests from the transport. A new connection or a status request gets a status
        /// message. Re-init and key rotation run on the RD service, and their results go back as
        /// JSON under the matching action. Exceptions are logged.
        /// </summary>
        private void EventReceived(object sender, EventReceivedEventArgs args)
        {
            if (!IsRunning)
            {
                return;
            }

            try
            {
                switch (args.Event.Action)
                {
                    // Connected is raised by the transport itself when a client attaches, so each
                    // new client gets a status at once.
                    case EventAction.Connected:
                    case EventAction.RequestStatus:
                        SendStatus();
                        break;

                    case EventAction.RequestReInit:
                        var reinitEventMessage = JsonConvert.SerializeObject(_rdService.ReInitialize());
                        if (_eventTransportService.IsConnected)
                        {
                            _eventTransportService.Send(new Entities.Event(EventType.Information, EventAction.ReInit, reinitEventMessage));
                        }
                        break;

                    case EventAction.RequestRotateKeys:
                        var rotateKeysMessage = JsonConvert.SerializeObject(_rdService.RotateKeys());
                        if (_eventTransportService.IsConnected)
                        {
                            _eventTransportService.Send(new Entities.Event(EventType.Information, EventAction.RotateKeys, rotateKeysMessage));
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message, ex);
            }
        }

        #endregion

        #region IRDServiceEventService implementation

        /// <summary>
        /// Set only after the thread and timers are started, and cleared only after they stop. Both
        /// event handlers drop events while it is false.
        /// </summary>
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Throws if the service is already running.
        /// </summary>
        public void Start()
        {
            if (IsRunning)
            {
                throw new InvalidOperationException("Already running");
            }

            StartKeepAlive();
            StartSendAlive();
            // Signals once straight away, so the first keep-alive does not wait a full
            // KeepAliveSleep period.
            KeepAlive();

            IsRunning = true;
        }

        /// <summary>
        /// Does nothing when not running. Otherwise it disarms the status timer, then stops the
        /// keep-alive timer and joins the worker thread.
        /// </summary>
        public void Stop()
        {
            if (!IsRunning)
            {
                return;
            }

            StopSendAlive();
            StopKeepAlive();

            IsRunning = false;
        }

        #endregion

        #region IDisposable implementation

        public void Dispose()
        {
            // Stops first so the keep-alive thread has exited before the event it waits on is
            // disposed.
            Stop();
            _sendAliveTimer.Dispose();
            _keepAliveTimer.Dispose();
            _keepAliveEvent.Dispose();
        }

        #endregion
    }
}
