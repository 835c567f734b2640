using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using log4net.Appender;
using log4net.Config;
using Newtonsoft.Json;
using QuasaVo.RDService.Entities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuasaVo.RDService.Tests
{
    /// <summary>
    /// The started program (Program's own wiring over the device stand-in), a management server
    /// that serves the heartbeat and other files, and the log.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>
        /// The address that Send puts in front of each path.
        /// </summary>
        public const string Url = "http://127.0.0.1:11100";

        public readonly MemoryAppender Log = new MemoryAppender();
        public readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
        public readonly string ManagementServer;
        /// <summary>
        /// Raised from the serving thread with Interlocked.
        /// </summary>
        public int HeartbeatRequests;

        private readonly HttpListener _management = new HttpListener();
        private readonly Program _program;

        public ServiceFixture()
        {
            // Every log event is kept in memory, so Logged can search the rendered messages.
            BasicConfigurator.Configure(Log);
            ManagementServer = $"http://127.0.0.1:{FreePort()}";
            _management.Prefixes.Add(ManagementServer + "/");
            _management.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            // The heartbeat exists, empty, before Program starts, so its first fetch gets 200 with
            // no lines.
            Heartbeat(string.Empty);
            // These are set before Program is constructed, so the program has them from its start.
            Environment.SetEnvironmentVariable("VALVIVIO_SERVER", ManagementServer);
            SetSetting("KeepAliveSleep", "1");
            _program = new Program();
        }

        public void Dispose()
        {
            // The program stops before the management server it talks to closes.
            _program.Dispose();
            _management.Close();
        }

        public void Heartbeat(string lines) => Files["/heartbeat"] = Encoding.UTF8.GetBytes(lines);

        private void Serve()
        {
            while (_management.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Closing the listener makes GetContext throw, which ends this thread.
                    context = _management.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
                {
                    return;
                }
                var path = context.Request.Url.AbsolutePath;
                // The status and file are taken before the heartbeat is cleared. This answer still
                // carries the lines, and the next one is empty.
                context.Response.StatusCode = Files.TryGetValue(path, out var file) ? 200 : 404;
                if (path == "/heartbeat")
                {
                    // The device raises each heartbeat's lines once.
                    Interlocked.Increment(ref HeartbeatRequests);
                    Heartbeat(string.Empty);
                }
                // An unknown path answers 404 with an empty body.
                context.Response.OutputStream.Write(file ?? new byte[0], 0, file?.Length ?? 0);
                context.Response.Close();
            }
        }

        public bool Logged(string text, int seconds = 10) =>
            Until(() => Log.GetEvents().Any(e => e.RenderedMessage.Contains(text)), seconds);

        public static bool Until(Func<bool> condition, int seconds = 10)
        {
            // Polls every 100 ms until the deadline.
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            {
                if (condition())
                {
                    return true;
                }
            }
            // One last check after the deadline, so a condition met during the final sleep still
            // counts.
            return condition();
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port. It is released again before returning, so
            // the caller can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Changes an appSettings value of the running process (Mono's cached configuration).
        /// </summary>
        public static void SetSetting(string key, string value)
        {
            // Reading AppSettings first makes the configuration system load. The field and
            // property reached by reflection are private to Mono's System.Configuration.
            _ = ConfigurationManager.AppSettings;
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var configuration = (Configuration)system.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
            // The key is removed first, so it ends up holding only the new value.
            configuration.AppSettings.Settings.Remove(key);
            configuration.AppSettings.Settings.Add(key, value);
        }

        public static HttpResponseMessage Send(string verb, string path, string body = null)
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(new HttpMethod(verb), Url + path);
                if (body != null)
                {
                    request.Content = new StringContent(body);
                }
                // Blocks until the answer arrives.
                var response = client.SendAsync(request).Result;
                // Buffered so the body stays readable after the HttpClient is disposed.
                response.Content.LoadIntoBufferAsync().Wait();
                return response;
            }
        }

        /// <summary>
        /// Builds a managed program that writes its arguments to argsFile.
        /// </summary>
        public static void BuildProbe(string exe, string argsFile)
        {
            // argsFile is placed inside a verbatim string literal. The probe writes its arguments,
            // joined by single spaces, to that path.
            Compile(exe, "class P { static void Main(string[] a) { System.IO.File.WriteAllText(@\"" + argsFile + "\", string.Join(\" \", a)); } }");
        }

        public static void Compile(string exe, string source)
        {
            var result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe }, source);
            // Any compiler error or warning in the collection fails the test.
            Assert.Empty(result.Errors);
        }
    }

    /// <summary>
    /// Serves one file over HTTPS on 127.0.0.1 with a new self-signed certificate (openssl), which
    /// Mono trusts, through its user trust folder, until this is disposed.
    /// </summary>
    internal sealed class HttpsFile : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly string _trusted;
        public readonly string Url;

        public HttpsFile(byte[] file)
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "https-file")).FullName;
            string hash;
            // The commands run in order and stop at the first failure: an unencrypted key and
            // certificate, then a pfx using SHA1/3DES with an empty password (matching
            // string.Empty below), then the certificate's subject hash on standard output.
            using (var openssl = Process.Start(new ProcessStartInfo("sh", "-c \"" +
                "openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=127.0.0.1 -days 1 -keyout key.pem -out cert.pem 2>/dev/null && " +
                "openssl pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -passout pass: -in cert.pem -inkey key.pem -out cert.pfx && " +
                "openssl x509 -in cert.pem -noout -subject_hash\"") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true }))
            {
                hash = openssl.StandardOutput.ReadToEnd().Trim();
                openssl.WaitForExit();
            }
            var trust = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust"));
            // Named as the subject hash plus ".0", the hashed-name form used in OpenSSL trust
            // directories.
            _trusted = Path.Combine(trust.FullName, hash + ".0");
            File.Copy(Path.Combine(dir, "cert.pem"), _trusted, true);
            var certificate = new X509Certificate2(Path.Combine(dir, "cert.pfx"), string.Empty);
            _listener.Start();
            Url = $"https://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/setup.exe";
            new Thread(() => Serve(certificate, file)) { IsBackground = true }.Start();
        }

        private void Serve(X509Certificate2 certificate, byte[] file)
        {
            while (true)
            {
                try
                {
                    using (var client = _listener.AcceptTcpClient())
                    using (var ssl = new SslStream(client.GetStream()))
                    {
                        ssl.AuthenticateAsServer(certificate);
                        var request = new StreamReader(ssl);
                        // Request headers are read up to the blank line and ignored, so every
                        // request gets the same file.
                        while (request.ReadLine()?.Length > 0)
                        {
                        }
                        // Content-Length and Connection: close tell the client where the body
                        // ends.
                        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {file.Length}\r\nConnection: close\r\n\r\n");
                        ssl.Write(head, 0, head.Length);
                        ssl.Write(file, 0, file.Length);
                    }
                }
                catch (Exception e) when (e is IOException || e is AuthenticationException)
                {
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    // A stopped listener ends the loop. A failed handshake or a dropped client
                    // ends only that connection.
                    return;
                }
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            // Deleting the copied certificate withdraws the trust.
            File.Delete(_trusted);
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// A monitor on the service's named pipe: JSON events, each framed as BasePipe frames them.
    /// </summary>
    internal sealed class Monitor : IDisposable
    {
        private NamedPipeClientStream _pipe;
        private readonly BlockingCollection<string> _texts = new BlockingCollection<string>();

        /// <summary>
        /// Connects; with greeted, until the service greets with an event (a client that comes
        /// while the service opens the pipe again for the next monitor may be dropped).
        /// </summary>
        public Monitor(string pipeName = Program.PipeName, bool greeted = true)
        {
            // Up to four connections are made (attempts 0 to 3), each given 3 s to be greeted and
            // 0.5 s apart. The last one is kept whether or not it was greeted.
            for (var attempt = 0; ; attempt++)
            {
                _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
                _pipe.Connect(10000);
                new Thread(Read) { IsBackground = true }.Start();
                if (!greeted || ServiceFixture.Until(() => _texts.Count > 0, 3) || attempt == 3)
                {
                    return;
                }
                _pipe.Dispose();
                Thread.Sleep(500);
            }
        }

        private void Read()
        {
            // Each reader keeps the pipe it started with, so an old thread does not read the pipe
            // of a retry.
            var pipe = _pipe;
            try
            {
                var length = new byte[4];
                // A frame is a 4-byte length in BitConverter's byte order, then that many UTF-8
                // bytes. Getting fewer than 4 length bytes ends the reading.
                while (pipe.Read(length, 0, 4) == 4)
                {
                    var data = new byte[BitConverter.ToInt32(length, 0)];
                    for (var read = 0; read < data.Length;)
                    {
                        read += pipe.Read(data, read, data.Length - read);
                    }
                    _texts.Add(Encoding.UTF8.GetString(data));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
        }

        public void Send(EventAction action) => Write(JsonConvert.SerializeObject(new Event(EventType.Information, action)));

        public void Write(string text)
        {
            var data = Encoding.UTF8.GetBytes(text);
            // Framed the same way Read expects.
            _pipe.Write(BitConverter.GetBytes(data.Length), 0, 4);
            _pipe.Write(data, 0, data.Length);
            _pipe.Flush();
        }

        /// <summary>
        /// The next event with this action, passing over others.
        /// </summary>
        public Event Next(EventAction action, int seconds = 10)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            // The remaining wait is recomputed on each pass and never goes negative. Events with
            // other actions taken on the way are dropped.
            while (_texts.TryTake(out var text, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                var e = JsonConvert.DeserializeObject<Event>(text);
                if (e.Action == action)
                {
                    return e;
                }
            }
            throw new TimeoutException($"No {action} event");
        }

        /// <summary>
        /// Waits up to 10 s for the next framed text of any kind.
        /// </summary>
        public string NextText() => _texts.TryTake(out var text, 10000) ? text : throw new TimeoutException("No message");

        public void Dispose() => _pipe.Dispose();
    }
}
