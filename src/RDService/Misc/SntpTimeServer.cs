/*
 * Returns local time corrected by an NTP-measured offset. If building the NTP client fails, the
 * constructor logs the error and leaves the client null, and GetTime then returns the uncorrected
 * local clock.
 */
using log4net;
using QuasaVo.RDService.Settings;
using System;
using System.Threading;

namespace QuasaVo.RDService.Misc
{
    internal class SntpTimeServer : ITimeServer
    {
        private readonly Ntp.Ntp _ntp;
        private readonly ILog _log = LogManager.GetLogger(typeof(SntpTimeServer));

        public SntpTimeServer(IAppSettings appSettings)
        {
            try
            {
                this._ntp = new Ntp.Ntp(appSettings.NtpHost)
                {
                    VersionNumber = 4,
                    Timeout = (int)appSettings.NtpTimeout.TotalMilliseconds,
                };
            }
            catch (Exception e)
            {
                _log.Error($"Error initializing NTP {appSettings.NtpHost}, message: {e.Message}", e);
            }
        }

        public DateTime GetTime()
        {
            if (this._ntp == null)
            {
                return DateTime.Now;
            }

            // Makes up to three attempts one second apart; the third failure rethrows the last
            // exception to the caller.
            var retries = 0;
            while (true)
            {
                try
                {
                    var packet = this._ntp.GetTime();
                    // The server's time is not used directly; the measured offset is added to the
                    // local clock.
                    return DateTime.Now.AddTicks(packet.TimeOffset.ToTicks());
                }
                catch (Exception)
                {
                    retries += 1;
                    if (retries >= 3)
                    {
                        throw;
                    }

                    Thread.Sleep(1000);
                }
            }
        }
    }
}
