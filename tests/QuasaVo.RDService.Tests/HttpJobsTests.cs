/*
 * Tests of the running service's HTTP interface, made with raw verbs such as RDSERVICE, DEVICEINFO
 * and CAPTURE through ServiceFixture.Send, whose XML answers are parsed and checked. Several tests
 * switch a setting to show that a feature follows it. They restore the setting in a finally block,
 * since the service and its settings are shared by the "service" collection.
 */
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Xunit;

namespace QuasaVo.RDService.Tests
{
    [Collection("service")]
    public class HttpJobsTests
    {
        /// <summary>
        /// Two fingers at LEFT_INDEX and RIGHT_THUMB, a 15-second timeout, the PP environment and a
        /// wadh value; the capture test traces these into the answer.
        /// </summary>
        private const string Options =
            "<PidOptions ver=\"1.0\"><Opts fCount=\"2\" fType=\"1\" format=\"0\" pidVer=\"2.0\" timeout=\"15000\" " +
            "posh=\"LEFT_INDEX,RIGHT_THUMB\" env=\"PP\" wadh=\"w4dh\" /></PidOptions>";

        /// <summary>
        /// Blocks on the body and parses it, so a body that is not XML fails the test.
        /// </summary>
        private static XElement Xml(global::System.Net.Http.HttpResponseMessage response) =>
            XElement.Parse(response.Content.ReadAsStringAsync().Result);

        [Fact]
        public void RdServiceAnswersStatusAndInterfacesAndRefusesOtherVerbs()
        {
            var info = Xml(ServiceFixture.Send("RDSERVICE", "/"));
            Assert.Equal("READY", (string)info.Attribute("status"));
            // The interface list is compared in order; another verb such as GET at the root gets
            // 405.
            Assert.Equal(new[] { "CAPTURE /rd/capture", "DEVICEINFO /rd/info" },
                info.Elements("Interface").Select(i => $"{i.Attribute("id").Value} {i.Attribute("path").Value}"));
            Assert.Equal(HttpStatusCode.MethodNotAllowed, ServiceFixture.Send("GET", "/").StatusCode);
        }

        [Fact]
        public void DeviceInfoComesFromTheDeviceWithAdditionalInfoOnlyWhileAllowed()
        {
            var info = Xml(ServiceFixture.Send("DEVICEINFO", "/rd/info"));
            Assert.Equal("EXAMPLEDP.DEV", (string)info.Attribute("dpId"));
            Assert.Equal("VV-L0", (string)info.Attribute("mi"));
            // The first additional_info parameter holds a value starting with VV, like the device
            // serial number.
            Assert.StartsWith("VV", (string)info.Element("additional_info").Element("Param").Attribute("value"));

            ServiceFixture.SetSetting("AllowAdditionalInfo", "false");
            try
            {
                // With the setting off, additional_info is left out of both the device info and
                // the DeviceInfo inside a capture answer.
                Assert.Null(Xml(ServiceFixture.Send("DEVICEINFO", "/rd/info")).Element("additional_info"));
                Assert.Null(Xml(ServiceFixture.Send("CAPTURE", "/rd/capture", Options)).Element("DeviceInfo").Element("additional_info"));
            }
            finally
            {
                ServiceFixture.SetSetting("AllowAdditionalInfo", "true");
            }
        }

        [Fact]
        public void CaptureAnswersPidDataMadeFromTheRequest()
        {
            var pid = Xml(ServiceFixture.Send("CAPTURE", "/rd/capture", Options));
            // fCount and fType from the request come back in Resp, with error code 0 for success.
            Assert.Equal("0", (string)pid.Element("Resp").Attribute("errCode"));
            Assert.Equal("2", (string)pid.Element("Resp").Attribute("fCount"));
            Assert.Equal("1", (string)pid.Element("Resp").Attribute("fType"));
            Assert.Equal("X", (string)pid.Element("Data").Attribute("type"));
            // PreProduction is 1; LeftIndex 7 and RightThumb 1.
            Assert.Equal("pidVer=2.0;env=1;timeout=15000;pos=7,1;wadh=w4dh", pid.Element("Data").Value);
            Assert.NotNull(pid.Element("DeviceInfo"));
        }

        [Fact]
        public void CaptureWithBadPidOptionsAnswersTheParsersCode()
        {
            // A timeout of -5 fails the parser with 160, the code RulesTests gets for timeout=0,
            // and the answer has no Data.
            var pid = Xml(ServiceFixture.Send("CAPTURE", "/rd/capture", Options.Replace("timeout=\"15000\"", "timeout=\"-5\"")));
            Assert.Equal("160", (string)pid.Element("Resp").Attribute("errCode"));
            Assert.Null(pid.Element("Data"));
        }

        [Fact]
        public void OptionsAnswersCorsHeadersOnlyWhileAllowed()
        {
            var response = ServiceFixture.Send("OPTIONS", "/rd/capture");
            // OPTIONS gets 200 with the allowed verbs and headers for CORS; with
            // AllowOptionsHeader off it gets 405 and no such header.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("OPTIONS,RDSERVICE,DEVICEINFO,CAPTURE", response.Headers.GetValues("ACCESS-CONTROL-ALLOW-METHODS").Single());
            Assert.Equal("Content-Type", response.Headers.GetValues("ACCESS-CONTROL-ALLOW-HEADERS").Single());

            ServiceFixture.SetSetting("AllowOptionsHeader", "false");
            try
            {
                response = ServiceFixture.Send("OPTIONS", "/rd/capture");
                Assert.Equal(HttpStatusCode.MethodNotAllowed, response.StatusCode);
                Assert.False(response.Headers.Contains("ACCESS-CONTROL-ALLOW-METHODS"));
            }
            finally
            {
                ServiceFixture.SetSetting("AllowOptionsHeader", "true");
            }
        }

        [Theory]
        [InlineData("/rd/keepalive", "KeepAliveInfo", "")]
        [InlineData("/rd/reset", "ResetInfo", "")]
        [InlineData("/rd/rotatekeys", "RotateKeysInfo", "")]
        [InlineData("/rd/reinit", "ReInitInfo", "ResetInfo KeepAliveInfo")]
        public void DeviceCommandsRunOnlyWhileAllowed(string path, string answer, string parts)
        {
            // Before AllowHttpCommands is turned on, GET on a command path gets 405.
            Assert.Equal(HttpStatusCode.MethodNotAllowed, ServiceFixture.Send("GET", path).StatusCode);

            ServiceFixture.SetSetting("AllowHttpCommands", "true");
            try
            {
                // Turned on, GET returns XML whose root is named after the result. Only ReInitInfo
                // has children, its ResetInfo and KeepAliveInfo, and POST still gets 405.
                var xml = Xml(ServiceFixture.Send("GET", path));
                Assert.Equal(answer, xml.Name.LocalName);
                Assert.Equal(parts, string.Join(" ", xml.Elements().Select(e => e.Name.LocalName)));
                Assert.Equal(HttpStatusCode.MethodNotAllowed, ServiceFixture.Send("POST", path).StatusCode);
            }
            finally
            {
                ServiceFixture.SetSetting("AllowHttpCommands", "false");
            }
        }
    }
}
