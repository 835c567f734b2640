/*
 * Unit tests of single parts of the service, each built directly rather than through the shared
 * fixture. They cover the PidOptions parser and its error codes, the conversion of options to
 * capture info, the send-receive handler against a local HttpListener, and the SNTP client against
 * a local UDP server. They also cover the named pipe with a Monitor as client, and the mapping of
 * native error codes to exceptions. Some tests still change ServiceFixture settings and restore
 * them in finally.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using QuasaVo.RDService.Exceptions;
using QuasaVo.RDService.IO;
using QuasaVo.RDService.Misc;
using QuasaVo.RDService.Misc.Ntp;
using QuasaVo.RDService.Services;
using QuasaVo.RDService.Settings;
using QuasaVo.System;
using QuasaVo.Uidai;
using Xunit;

namespace QuasaVo.RDService.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// A PidOptions document: a valid one, with the given "name=value" attributes of Opts put in.
        /// </summary>
        internal static string PidOptions(string changes, string demo = "")
        {
            var opts = new Dictionary<string, string>
            {
                ["fCount"] = "1", ["fType"] = "0", ["format"] = "0", ["pidVer"] = "2.0", ["timeout"] = "10000"
            };
            // Each space-separated "name=value" overrides a default or adds an attribute:
            // "fCount=11 fType=2" gives fCount="11" and fType="2" with the other defaults.
            // "pidVer=" sets an empty value, and a change with no "=" throws at pair[1].
            foreach (var change in changes.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = change.Split('=');
                opts[pair[0]] = pair[1];
            }
            var attributes = string.Join(" ", opts.Select(o => $"{o.Key}=\"{o.Value}\""));
            // The demo text goes in unescaped after Opts, as raw XML.
            return $"<PidOptions ver=\"1.0\"><Opts {attributes} />{demo}</PidOptions>";
        }

        [Theory]
        [InlineData("", "not xml", 100)]
        [InlineData("", "<PidOptions ver=\"2.0\"><Opts /></PidOptions>", 100)]
        [InlineData("pidVer= format=x timeout=0", null, 150)]
        [InlineData("format=x timeout=0", null, 190)]
        [InlineData("timeout=0 fCount=11", null, 160)]
        [InlineData("fCount=11 fType=2", null, 120)]
        [InlineData("fType=2 iCount=3", null, 110)]
        [InlineData("iCount=3 iType=1", null, 140)]
        [InlineData("iType=1 pCount=2", null, 130)]
        [InlineData("iCount=1 pCount=2", null, 760)]
        [InlineData("pCount=2", null, 100)]
        [InlineData("pType=1", null, 100)]
        public void PidOptionsParserAnswersTheFirstFailingChecksCode(string changes, string document, int code)
        {
            // Each row breaks two checks, so the code shows which check runs first. From the rows
            // the order is pidVer 150, format 190, timeout 160, fCount 120, fType 110, iCount 140,
            // iType 130. A non-XML document, the ver 2.0 document, and pCount or pType alone give
            // 100, and iCount=1 with pCount=2 gives 760. The code comes as a string in the PidData
            // carried by the exception.
            var e = Assert.Throws<RDServiceCaptureException>(() => new PidOptionsParser().Parse(document ?? PidOptions(changes)));
            Assert.Equal(code.ToString(), e.PidData.Resp.ErrorCode);
        }

        [Fact]
        public void CaptureInfoIsMadeFromThePidOptions()
        {
            var options = new PidOptionsParser().Parse(PidOptions("fCount=3 fType=1 format=1 pCount=1 env=S posh=left_index,UNKNOWN otp=123 wadh=w",
                "<Demo lang=\"06\"><Pi name=\"Asha\" gender=\"F\" /><Pa pc=\"560001\" /><Pfa av=\"Street 1\" /></Demo>"));
            // From these options, env S gives Staging and posh is matched regardless of case.
            // Unknown names map to Unknown, and the third of the fCount=3 fingers, given no
            // position, is Unknown too. fType 1 gives Fir, format 1 Protobuf, pCount 1 one face,
            // and the demo fields carry over.
            var info = ValviVioRDService.ToCaptureInfo(options);

            Assert.Equal(ValviVioEnvironment.Staging, info.Environment);
            Assert.Equal(new[] { ValviVioBiometricPosition.LeftIndex, ValviVioBiometricPosition.Unknown, ValviVioBiometricPosition.Unknown }, info.FingerPositions);
            Assert.Equal(ValviVioBiometricTemplateFormat.Fir, info.FingerTemplateFormat);
            Assert.Equal(ValviVioPidFormat.Protobuf, info.PidFormat);
            Assert.Equal(1u, info.FaceCount);
            Assert.Equal(("2.0", 10000, "123", "w"), (info.PidVersion, info.Timeout, info.Otp, info.Wadh));
            Assert.Equal(("06", "Asha", "F", "560001", "Street 1"),
                (info.Demographics.Language, info.Demographics.Pi.Name, info.Demographics.Pi.Gender, info.Demographics.Pa.PinCode, info.Demographics.Pfa.Address));

            // With no changes the defaults are Production, Fmr and Xml.
            var defaults = ValviVioRDService.ToCaptureInfo(new PidOptionsParser().Parse(PidOptions("")));
            Assert.Equal((ValviVioEnvironment.Production, ValviVioBiometricTemplateFormat.Fmr, ValviVioPidFormat.Xml),
                (defaults.Environment, defaults.FingerTemplateFormat, defaults.PidFormat));

            var e = Assert.Throws<RDServiceCaptureException>(() =>
                ValviVioRDService.ToCaptureInfo(new PidOptionsParser().Parse(PidOptions("posh=LEFT_ELBOW"))));
            // A posh name that is no finger position, such as LEFT_ELBOW, fails with 170.
            Assert.Equal("170", e.PidData.Resp.ErrorCode);
        }

        [Fact]
        public void SendReceiveHandlerMakesTheRequestAndHandsBackTheAnswer()
        {
            var port = ServiceFixture.FreePort();
            using (var server = new HttpListener())
            {
                server.Prefixes.Add($"http://127.0.0.1:{port}/");
                server.Start();
                string seen = null;
                // The server thread answers exactly two requests and keeps a description of only
                // the first. It answers 201 for /register and 404 otherwise, and echoes the body.
                var serving = new Thread(() =>
                {
                    for (var i = 0; i < 2; i++)
                    {
                        var context = server.GetContext();
                        var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                        seen = seen ?? $"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {context.Request.ContentType} {context.Request.Headers["X-Device"]} {body}";
                        context.Response.StatusCode = context.Request.Url.AbsolutePath == "/register" ? 201 : 404;
                        context.Response.ContentType = "text/plain";
                        var answer = Encoding.UTF8.GetBytes("answer to " + body);
                        context.Response.OutputStream.Write(answer, 0, answer.Length);
                        context.Response.Close();
                    }
                });
                serving.Start();

                var rdService = new ValviVioRDService(new AppSettings(new WindowsPlatformService()), null, null, null);
                ValviVioSendReceiveEventArgs Send(string path)
                {
                    var args = new ValviVioSendReceiveEventArgs(new ValviVioSendPacket(ValviVioSendPacketProtocol.Http, $"127.0.0.1:{port}", path,
                        ValviVioSendPacketMethod.Post, "application/xml", new[] { new ValviVioSendPacketHeader("X-Device", "VV1") }, Encoding.UTF8.GetBytes("<r/>")));
                    // OnSendReceive makes the request at once and fills ReceivePacket on the same
                    // arguments before returning.
                    rdService.OnSendReceive(null, args);
                    return args;
                }

                var created = Send("/register").ReceivePacket;
                Assert.Equal("POST /register application/xml VV1 <r/>", seen);
                Assert.Equal((201u, "text/plain", "answer to <r/>"), (created.StatusCode, created.ContentType, Encoding.UTF8.GetString(created.Data)));

                var missing = Send("/missing").ReceivePacket;
                // A 404 still gives a packet with its status and body rather than an exception.
                Assert.Equal((404u, "answer to <r/>"), (missing.StatusCode, Encoding.UTF8.GetString(missing.Data)));
                // Both requests have been served by now, so the thread ends.
                serving.Join();
            }
        }

        [Fact]
        public void SntpTimeIsTheLocalTimePlusTheServersOffset()
        {
            // An NTP server on this machine whose clock runs 90 s ahead, answering one request.
            var offset = TimeSpan.FromSeconds(90);
            using (var server = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 123)))
            {
                // The server answers one request, copying the client's transmit time as the
                // originate time and stamping receive and transmit times with its clock 90 s
                // ahead. With a near-zero round trip the client's offset, ((T2-T1)+(T3-T4))/2,
                // comes to about (90+90)/2 = 90 s, hence the one-second tolerance.
                var serving = new Thread(() =>
                {
                    IPEndPoint client = null;
                    var request = NtpPacket.FromBytes(server.Receive(ref client), default(NtpTimestamp));
                    var now = NtpTimestamp.FromDateTime(DateTime.UtcNow + offset);
                    var answer = new NtpPacket
                    {
                        VersionNumber = 4, Mode = NtpMode.Server, Stratum = 2,
                        OriginateTimestamp = request.TransmitTimestamp, ReceiveTimestamp = now, TransmitTimestamp = now
                    }.ToBytes();
                    server.Send(answer, answer.Length, client);
                });
                serving.Start();

                // Points the client at the test server; the finally block sets the host back to
                // 127.0.0.1.
                ServiceFixture.SetSetting("NtpHost", "127.0.0.2");
                try
                {
                    var time = new SntpTimeServer(new AppSettings(new WindowsPlatformService())).GetTime();
                    // GetTime is compared with local time, so it must return local time plus the
                    // server's offset.
                    Assert.InRange(time - DateTime.Now, offset - TimeSpan.FromSeconds(1), offset + TimeSpan.FromSeconds(1));
                }
                finally
                {
                    ServiceFixture.SetSetting("NtpHost", "127.0.0.1");
                }
                serving.Join();
            }
        }

        [Fact]
        public void PipeCarriesTextBothWaysAndTellsWhenTheClientGoes()
        {
            var received = new BlockingCollection<string>();
            var closed = new ManualResetEventSlim();
            // ServerPipe takes a name and a callback, here one that starts its string reader.
            var pipe = new ServerPipe("QuasaVoPipeTest", p => p.StartStringReaderAsync());
            pipe.DataReceived += (sender, args) => received.Add(args.String);
            pipe.PipeClosed += (sender, args) => closed.Set();
            using (pipe)
            {
                using (var client = new Monitor("QuasaVoPipeTest", false))
                {
                    client.Write("first");
                    client.Write("second, {\"ü\": 1}");
                    // Messages arrive whole and in order, including non-ASCII text and JSON.
                    Assert.True(received.TryTake(out var first, 10000));
                    Assert.Equal("first", first);
                    Assert.True(received.TryTake(out var second, 10000));
                    Assert.Equal("second, {\"ü\": 1}", second);

                    pipe.WriteString("answer");
                    // Text goes the other way too, read by the client with NextText.
                    Assert.Equal("answer", client.NextText());
                }
                // PipeClosed fires once the client is disposed.
                Assert.True(closed.Wait(10000));
            }

            // Closed while still waiting for a client, it leaves the process running. The test host
            // forgives exceptions on pool threads, so this runs in a process of its own.
            var exe = Path.Combine(Path.GetDirectoryName(typeof(ServerPipe).Assembly.Location), "pipe-closed-waiting.exe");
            // The compiled program makes a ServerPipe by reflection with a null callback and
            // disposes it after 300 ms, while no client has come, then lives one more second. Exit
            // code 0 within 10 s shows that no exception ended it.
            ServiceFixture.Compile(exe, "class P { static void Main() { var pipe = (System.IDisposable)System.Activator.CreateInstance(" +
                "System.Type.GetType(\"QuasaVo.RDService.IO.ServerPipe, QuasaVo.RDService\"), \"QuasaVoPipeWaiting\", null);" +
                " System.Threading.Thread.Sleep(300); pipe.Dispose(); System.Threading.Thread.Sleep(1000); } }");
            using (var run = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false }))
            {
                Assert.True(run.WaitForExit(10000));
                Assert.Equal(0, run.ExitCode);
            }
        }

        [Fact]
        public void NativeFailuresBecomeExceptionsAndAKeptCallbackExceptionIsRethrown()
        {
            // Zero passes; a nonzero native code becomes an NBException carrying that code.
            NBErrors.RequireNoErr(0);
            var failure = Assert.Throws<NBException>(() => NBErrors.RequireNoErr(7));
            Assert.Equal(7, ((IQuasaVoException)failure).Code);

            var thrown = new InvalidOperationException("in a callback");
            // SetLast keeps a callback exception and returns a nonzero code. The next -1 then
            // rethrows that very exception, but only once: the following -1 gives an NBException.
            Assert.NotEqual(0, NBErrors.SetLast(thrown));
            Assert.Same(thrown, Assert.Throws<InvalidOperationException>(() => NBErrors.RequireNoErr(-1)));
            Assert.Throws<NBException>(() => NBErrors.RequireNoErr(-1));
        }
    }
}
