/*
 * Unit tests of RDServiceEventService on its own. A fake device and a fake transport stand in for
 * the hardware and the monitor connection, and they keep the handlers the service subscribes. The
 * tests use those handlers to raise device events and monitor requests directly, then read back
 * every event the service sends. They check how the status message is made from device info, and
 * that events count only between Start and Stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using QuasaVo.RDService.Entities;
using QuasaVo.RDService.Services;
using QuasaVo.RDService.Settings;
using QuasaVo.Uidai;
using Xunit;

namespace QuasaVo.RDService.Tests
{
    public class EventRulesTests
    {
        /// <summary>
        /// Test device: every command returns an empty result, Capture throws, GetDeviceInfo runs
        /// the replaceable Info delegate, and Raise holds the handler the service subscribed.
        /// </summary>
        private sealed class Device : IRDService
        {
            public ValviVioEventEventHandler Raise;
            public Func<DeviceInfo> Info = () => new DeviceInfo();
            public ValviVioStatus Status { get; set; } = ValviVioStatus.Ready;
            public void Initialize() { }
            public void Terminate() { }
            public void Subscribe(ValviVioEventEventHandler eventHandler) => Raise += eventHandler;
            public ReInitInfo ReInitialize() => new ReInitInfo();
            public ResetInfo Reset() => new ResetInfo();
            public RotateKeysInfo RotateKeys() => new RotateKeysInfo();
            public KeepAliveInfo KeepAlive() => new KeepAliveInfo();
            public DeviceInfo GetDeviceInfo() => Info();
            public PidData Capture(string pidOptions) => throw new NotSupportedException();
        }

        /// <summary>
        /// Test transport: always connected, it records each sent event, and Receive calls the
        /// service's subscribed handler.
        /// </summary>
        private sealed class Transport : IEventTransportService
        {
            public EventReceived Receive;
            public readonly List<Event> Sent = new List<Event>();
            public bool IsConnected => true;
            public void Subscribe(EventReceived eventReceived) => Receive += eventReceived;
            public void Send(Event e) => Sent.Add(e);
        }

        /// <summary>
        /// Starts a service, delivers one RequestStatus and disposes it; Single then demands
        /// exactly one Status among the sent events.
        /// </summary>
        private static JObject StatusSentFor(Device device)
        {
            var transport = new Transport();
            using (var service = new RDServiceEventService(device, transport, null, null, new AppSettings(new WindowsPlatformService())))
            {
                service.Start();
                transport.Receive(transport, new EventReceivedEventArgs(new Event(EventType.Information, EventAction.RequestStatus)));
            }
            return JObject.Parse(transport.Sent.Single(e => e.Action == EventAction.Status).Message);
        }

        [Theory]
        [InlineData(null, "VV-L0", "S1", "DC1", true, "Ready")]
        [InlineData("Sensor dirty", "", null, "", true, "Sensor dirty")]
        [InlineData("na", "VV-L0", "S1", "DC1", false, "na")]
        [InlineData("No device is connected", null, null, null, false, "No device is connected")]
        public void StatusTellsWhetherADeviceIsConnectedAndFillsWhatIsMissingWithNA(
            string error, string model, string serial, string code, bool connected, string deviceStatus)
        {
            // The rows show the rules. HasDevice is false when the error is "na" or "No device is
            // connected". DeviceStatus is the error, or Ready when there is none. A null or empty
            // model or code, or a missing serial parameter, reads NA.
            var info = new DeviceInfo { Error = error, Mi = model, Dc = code };
            if (serial != null)
            {
                info.AdditionalInfo = new AdditionalInfo { Parameters = new List<DeviceInfoParam> { new DeviceInfoParam { Name = "serialNo", Value = serial } } };
            }
            var status = StatusSentFor(new Device { Info = () => info });
            Assert.Equal(("Ready", connected, deviceStatus), ((string)status["Status"], (bool)status["HasDevice"], (string)status["DeviceStatus"]));
            Assert.Equal((string.IsNullOrEmpty(model) ? "NA" : model, serial ?? "NA", string.IsNullOrEmpty(code) ? "NA" : code),
                ((string)status["DeviceModel"], (string)status["DeviceSerialNumber"], (string)status["DeviceCode"]));
        }

        [Fact]
        public void StatusFallsBackToNotReadyWhenTheDeviceInfoFails()
        {
            var status = StatusSentFor(new Device { Status = ValviVioStatus.Used, Info = () => throw new InvalidOperationException() });
            // When GetDeviceInfo throws, the status still goes out: the device's Used state reads
            // "Is in use", every device field is NA, and DeviceStatus is "Not ready".
            Assert.Equal("{\"Status\":\"Is in use\",\"HasDevice\":false,\"DeviceSerialNumber\":\"NA\",\"DeviceModel\":\"NA\",\"DeviceCode\":\"NA\",\"DeviceStatus\":\"Not ready\"}",
                status.ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void EventsAreIgnoredWhileTheServiceIsStopped()
        {
            var device = new Device();
            var transport = new Transport();
            var service = new RDServiceEventService(device, transport, null, null, new AppSettings(new WindowsPlatformService()));
            void RaiseBoth()
            {
                device.Raise(device, new ValviVioEventEventArgs(ValviVioEventType.DeviceRotateKeysFinish, "{\"serialNo\":\"S1\"}"));
                transport.Receive(transport, new EventReceivedEventArgs(new Event(EventType.Information, EventAction.RequestRotateKeys)));
            }

            // Before Start nothing is sent. After Start, the rotate-keys-finished device event
            // gives a Notification and the request gives a RotateKeys reply. After Stop, the count
            // stays at those two.
            RaiseBoth();
            Assert.Empty(transport.Sent);

            service.Start();
            RaiseBoth();
            Assert.Equal(new[] { EventAction.Notification, EventAction.RotateKeys }, transport.Sent.Select(e => e.Action).ToArray());

            service.Stop();
            RaiseBoth();
            Assert.Equal(2, transport.Sent.Count);
        }
    }
}
