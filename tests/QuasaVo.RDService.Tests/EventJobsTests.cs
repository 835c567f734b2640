/*
 * Integration tests that drive the running service from the outside. A Monitor connects as an
 * event client, sends requests with Send and waits with Next for an event of one action. Device
 * events are injected by having the fixture serve heartbeat lines, each a numeric code and a JSON
 * body, and then forcing the device to read them. Results are checked through the monitor's
 * events, the fixture's log, HTTP requests, and files that probe programs leave behind when the
 * service starts them. Tests that change settings put them back in a finally block, since the
 * fixture is shared.
 */
using System.IO;
using System.Linq;
using System.Threading;
using log4net.Core;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using QuasaVo.RDService.Entities;
using Xunit;

namespace QuasaVo.RDService.Tests
{
    /// <summary>
    /// Every test class in the "service" collection shares one ServiceFixture, and xUnit runs them
    /// one after another, so settings and heartbeat lines changed here are seen by the others until
    /// reset.
    /// </summary>
    [Collection("service")]
    public class EventJobsTests
    {
        private readonly ServiceFixture _service;

        public EventJobsTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// Waits up to the given seconds for the next Status event and parses its message as JSON.
        /// </summary>
        private static JObject Status(Monitor monitor, int seconds = 10) => JObject.Parse(monitor.Next(EventAction.Status, seconds).Message);

        /// <summary>
        /// Serves these heartbeat lines and has the device read them (a re-initialize forces a heartbeat).
        /// </summary>
        private void RaiseDeviceEvents(Monitor monitor, params string[] lines)
        {
            _service.Heartbeat(string.Join("\n", lines));
            // The re-initialize request is what makes the device fetch the heartbeat lines just
            // set.
            monitor.Send(EventAction.RequestReInit);
        }

        [Fact]
        public void MonitorGetsTheStatusAndAnswersToItsRequests()
        {
            using (var monitor = new Monitor())
            {
                // The first Status is read without any request being sent; the tuple compares
                // service status, device presence and model at once.
                var status = Status(monitor);
                Assert.Equal(("Ready", true, "VV-L0"), ((string)status["Status"], (bool)status["HasDevice"], (string)status["DeviceModel"]));
                Assert.StartsWith("VV", (string)status["DeviceSerialNumber"]);

                monitor.Send(EventAction.RequestStatus);
                Assert.Equal("Ready", (string)Status(monitor)["DeviceStatus"]);

                monitor.Send(EventAction.RequestReInit);
                // ReInit answers with the reset and keep-alive results as JSON, both empty objects
                // here.
                Assert.Equal("{\"ResetInfo\":{},\"KeepAliveInfo\":{}}", monitor.Next(EventAction.ReInit).Message);

                monitor.Send(EventAction.RequestRotateKeys);
                // A key rotation gives a success Notification naming the serial number as well as
                // the RotateKeys reply.
                Assert.StartsWith("QuasaVo device key rotation finished successfully (serial number: VV", monitor.Next(EventAction.Notification).Message);
                Assert.Equal("{}", monitor.Next(EventAction.RotateKeys).Message);
            }
            using (var next = new Monitor())
            {
                // A second monitor, connected after the first is disposed, again gets a Ready
                // status, so the service keeps serving after a client leaves.
                Assert.Equal("Ready", (string)Status(next)["Status"]);
            }
        }

        [Fact]
        public void DeviceEventsReachTheMonitor()
        {
            using (var monitor = new Monitor())
            {
                Status(monitor);
                RaiseDeviceEvents(monitor,
                    "101 {\"serialNo\":\"S1\"}",
                    "111 {\"serialNo\":\"S1\"}",
                    "112 {\"serialNo\":\"S1\",\"error\":\"no key\"}",
                    "121 {\"serialNo\":\"S1\"}",
                    "122 {\"serialNo\":\"S1\",\"error\":\"expired\"}",
                    "123 {\"serialNo\":\"S1\",\"error\":\"bad signature\"}");
                // From the asserted messages: code 101 reports a disconnect, 111 and 112
                // registration success and failure, 121 and 122 key rotation success and failure,
                // and 123 a failure of either. The error field becomes the reason in the text.
                Assert.Equal("QuasaVo device disconnected (serial number: S1)", monitor.Next(EventAction.Notification).Message);
                // After the disconnect the status shows no device, with the serial number and
                // model set to NA.
                var removed = Status(monitor);
                Assert.Equal((false, "No device is connected", "NA", "NA"),
                    ((bool)removed["HasDevice"], (string)removed["DeviceStatus"], (string)removed["DeviceSerialNumber"], (string)removed["DeviceModel"]));
                Assert.Equal(new[]
                {
                    "QuasaVo device registration finished successfully (serial number: S1)",
                    "QuasaVo device registration failed, reason: no key (serial number: S1)",
                    "QuasaVo device key rotation finished successfully (serial number: S1)",
                    "QuasaVo device key rotation failed, reason: expired (serial number: S1)",
                    "QuasaVo device registration/key rotation failed, reason: bad signature (serial number: S1)"
                }, new[]
                {
                    monitor.Next(EventAction.Notification).Message, monitor.Next(EventAction.Notification).Message,
                    monitor.Next(EventAction.Notification).Message, monitor.Next(EventAction.Notification).Message,
                    monitor.Next(EventAction.Notification).Message
                });

                // Without a reader a capture answers 720 and the service NOTREADY.
                Assert.Equal("720", (string)XElement.Parse(ServiceFixture.Send("CAPTURE", "/rd/capture", RulesTests.PidOptions(""))
                    .Content.ReadAsStringAsync().Result).Element("Resp").Attribute("errCode"));
                // The RDSERVICE status at the root turns NOTREADY as well.
                Assert.Contains("status=\"NOTREADY\"", ServiceFixture.Send("RDSERVICE", "/").Content.ReadAsStringAsync().Result);

                RaiseDeviceEvents(monitor, "100 {\"serialNo\":\"S1\"}", "203 {}");
                // Code 100 reports the device connected again; after it the status shows a device
                // and Ready.
                Assert.Equal("QuasaVo device connected (serial number: S1)", monitor.Next(EventAction.Notification).Message);
                Assert.True((bool)Status(monitor)["HasDevice"]);
                Assert.Equal("Ready", (string)Status(monitor)["Status"]);
            }
        }

        [Fact]
        public void KeepAliveRunsEveryKeepAliveSleepAndTheStatusGoesOutEveryMinute()
        {
            // The fixture's KeepAliveSleep is one minute; the device read a heartbeat at start.
            Assert.True(_service.HeartbeatRequests > 0);
            using (var monitor = new Monitor())
            {
                Status(monitor);
                // Counted after the first status, so only heartbeats made later count.
                // Status(monitor, 65) waits up to 65 seconds for the next periodic status, and the
                // heartbeat count must then rise within another 65 seconds.
                var requests = _service.HeartbeatRequests;
                Status(monitor, 65);
                Assert.True(ServiceFixture.Until(() => _service.HeartbeatRequests > requests, 65));
            }
        }

        [Fact]
        public void SyncTimeSetsTheTimeFromTheNtpServer()
        {
            using (var monitor = new Monitor())
            {
                Status(monitor);
                // Marks how many events were logged before the time sync, so only the ones after
                // it are checked.
                var mark = _service.Log.GetEvents().Length;
                // Code 202 starts the time sync, which the log line proves.
                RaiseDeviceEvents(monitor, "202 {}");
                Assert.True(_service.Logged("Syncing time ... current time"));
                // Gives the sync time to finish and log any failure before the log is checked.
                Thread.Sleep(1000);
                // SetTime failing (no Kernel32 call) or the NTP server not answering is logged as an error.
                Assert.DoesNotContain(_service.Log.GetEvents().Skip(mark), e => e.Level >= Level.Error);
            }
        }

        [Fact]
        public void UpgradeNotifiesOrDownloadsAndStartsTheSetup()
        {
            // The fixture serves this URL from its management server address, which is not HTTPS,
            // as the logged message below shows.
            var url = _service.ManagementServer + "/setup.exe";
            using (var monitor = new Monitor())
            {
                Status(monitor);
                RaiseDeviceEvents(monitor, "200 {\"upgradeVersion\":\"1.2.3\",\"downloadUrl\":\"" + url + "\"}");
                // With AutoUpgrade off, an upgrade event only notifies, naming the version and the
                // download URL.
                Assert.Equal($"RD Service 1.2.3 update is available. Update can be downloaded from: {url}", monitor.Next(EventAction.Notification).Message);

                var started = Path.Combine(Path.GetTempPath(), "setup-started.txt");
                var probe = Path.Combine(Path.GetTempPath(), "setup-probe.exe");
                File.Delete(started);
                // BuildProbe is given the path of the started file; the test later reads from that
                // file whether the setup ran and with which arguments.
                ServiceFixture.BuildProbe(probe, started);
                // The plain-HTTP URL serves the probe too, so only the HTTPS rule keeps it from
                // being run.
                _service.Files["/setup.exe"] = File.ReadAllBytes(probe);
                // Turned on for this test only; the finally block puts it back for the shared
                // fixture.
                ServiceFixture.SetSetting("AutoUpgrade", "true");
                try
                {
                    // The setup is taken over HTTPS only.
                    RaiseDeviceEvents(monitor, "200 {\"upgradeVersion\":\"1.2.4\",\"downloadUrl\":\"" + url + "\"}");
                    Assert.True(_service.Logged("Download URL is not HTTPS"));
                    Assert.False(File.Exists(started));

                    using (var https = new HttpsFile(File.ReadAllBytes(probe)))
                    {
                        RaiseDeviceEvents(monitor, "200 {\"upgradeVersion\":\"1.2.4\",\"downloadUrl\":\"" + https.Url + "\"}");
                        // Over HTTPS and with AutoUpgrade on, the notification says the service
                        // updates itself.
                        Assert.Equal("RD Service 1.2.4 update is available. Updating RD Service automatically ...", monitor.Next(EventAction.Notification).Message);
                    }
                    Assert.True(ServiceFixture.Until(() => File.Exists(started)));
                    // The setup is started with /S /PRESERVE=1 and saved as NBRDServiceSetup.exe
                    // in the temp folder, byte for byte the served file.
                    Assert.Equal("/S /PRESERVE=1", File.ReadAllText(started));
                    Assert.Equal(File.ReadAllBytes(probe), File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "NBRDServiceSetup.exe")));

                    RaiseDeviceEvents(monitor, "200 {\"upgradeVersion\":\"1.2.5\",\"downloadUrl\":\"\"}");
                    // An empty download URL is refused and logged.
                    Assert.True(_service.Logged("Download URL is empty"));
                }
                finally
                {
                    ServiceFixture.SetSetting("AutoUpgrade", "false");
                }
            }
        }

        [Fact]
        public void DestroyStartsTheUninstallerOfTheProgramsFolder()
        {
            var started = Path.Combine(Path.GetTempPath(), "uninstall-started.txt");
            File.Delete(started);
            // The probe takes the place of Uninstall.exe in the folder of the service assembly.
            ServiceFixture.BuildProbe(Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "Uninstall.exe"), started);
            using (var monitor = new Monitor())
            {
                Status(monitor);
                // Code 201 makes the service run that uninstaller with /S.
                RaiseDeviceEvents(monitor, "201 {}");
                Assert.True(ServiceFixture.Until(() => File.Exists(started)));
                Assert.Equal("/S", File.ReadAllText(started));
            }
        }
    }
}
