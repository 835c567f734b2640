/*
 * Implements the RD service on top of the static ValviVio SDK. Initialize hands the SDK the
 * service settings and three callbacks. Device events go on to subscribers, SDK log lines go to
 * log4net, and OnSendReceive carries out management-server requests over HTTP. Capture parses the
 * PidOptions text, checks the device status, converts the options into a ValviVioCaptureInfo and
 * deserializes the SDK's result into PidData. Device info, whether returned alone or inside
 * PidData, has its AdditionalInfo cleared unless settings allow it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using log4net;
using QuasaVo.RDService.Entities;
using QuasaVo.RDService.Exceptions;
using QuasaVo.RDService.Extensions;
using QuasaVo.RDService.Settings;
using QuasaVo.Uidai;

namespace QuasaVo.RDService.Services
{
    /// <summary>
    /// The RD service over the reader's native SDK, the static ValviVio class.
    /// </summary>
    internal class ValviVioRDService : IRDService
    {
        private readonly IAppSettings _appSettings;
        private readonly IPlatformService _platformService;
        private readonly IPidOptionsParser _pidOptionsParser;
        private readonly ICertificateValidationService _certificateValidationService;
        private readonly ILog _log = LogManager.GetLogger(typeof(ValviVioRDService));

        /// <summary>
        /// The event is private, so outside code can add handlers only through Subscribe; OnEvent
        /// raises it.
        /// </summary>
        private event ValviVioEventEventHandler DeviceEvent;

        public ValviVioRDService(IAppSettings appSettings, IPlatformService platformService,
            IPidOptionsParser pidOptionsParser, ICertificateValidationService certificateValidationService)
        {
            _appSettings = appSettings;
            _platformService = platformService;
            _pidOptionsParser = pidOptionsParser;
            _certificateValidationService = certificateValidationService;
        }

        public void Initialize()
        {
            var identity = new DeviceInfo();
            var serviceInfo = new ValviVioServiceInfo
            {
                Environment = _appSettings.Environment,
                PlatformId = _platformService.GetId(),
                PlatformName = _platformService.GetName(),
                PlatformVersion = _platformService.GetVersion().ToString(),
                DpId = identity.DpId,
                RdsId = identity.RdsId,
                RdsVer = identity.RdsVer,
                PublicKeyFolder = _appSettings.PublicKeyDirectory,
                PrivateKeyFolder = _appSettings.PrivateKeyDirectory,
                EnableAntilatent = _appSettings.EnableAntilatent,
                EnableAntispoofing = _appSettings.EnableAntispoofing,
                AntispoofingThreshold = _appSettings.AntispoofingThreshold,
                HasUart = _appSettings.EnableUart,
                UartPort = _appSettings.UartPort
            };
            // Events, log lines and send-receive requests from the SDK reach this class only
            // through the callbacks passed here; the last two arguments are left null.
            ValviVio.Initialize(serviceInfo, OnEvent, OnSendReceive, OnLog, null, null);
        }

        public ValviVioStatus Status => ValviVio.Status;

        public void Terminate() => ValviVio.Terminate();

        public void Subscribe(ValviVioEventEventHandler eventHandler) => DeviceEvent += eventHandler;

        /// <summary>
        /// Resets the SDK first, then sends a keep-alive with true. Both info objects are built
        /// fresh here, not filled from the SDK.
        /// </summary>
        public ReInitInfo ReInitialize()
        {
            var resetInfo = Reset();
            ValviVio.KeepAlive(true);
            return new ReInitInfo(resetInfo, new KeepAliveInfo());
        }

        public ResetInfo Reset()
        {
            ValviVio.Reset();
            return new ResetInfo();
        }

        public RotateKeysInfo RotateKeys()
        {
            ValviVio.RotateKeys();
            return new RotateKeysInfo();
        }

        public KeepAliveInfo KeepAlive()
        {
            ValviVio.KeepAlive();
            return new KeepAliveInfo();
        }

        /// <summary>
        /// The SDK's result is deserialized into DeviceInfo, and its AdditionalInfo is then cleared
        /// when settings forbid it.
        /// </summary>
        public DeviceInfo GetDeviceInfo() => WithoutHiddenInfo(ValviVio.GetDeviceInfo().Deserialize<DeviceInfo>());

        public PidData Capture(string pidOptions)
        {
            // Options are parsed before the status check, so malformed PidOptions report their own
            // error even when the device is busy or not ready.
            var options = _pidOptionsParser.Parse(pidOptions);
            // Only Ready goes on; Used maps to ErrorCaptureInUse, and every other status maps to
            // ErrorDeviceNotReady.
            switch (ValviVio.Status)
            {
                case ValviVioStatus.Ready:
                    break;
                case ValviVioStatus.Used:
                    throw new RDServiceCaptureException(PidData.ErrorCaptureInUse);
                default:
                    throw new RDServiceCaptureException(PidData.ErrorDeviceNotReady);
            }

            var pidData = ValviVio.Capture(ToCaptureInfo(options)).Deserialize<PidData>();
            // The return value is not needed, because WithoutHiddenInfo clears AdditionalInfo on
            // the same object that pidData holds.
            WithoutHiddenInfo(pidData.DeviceInfo);
            return pidData;
        }

        private DeviceInfo WithoutHiddenInfo(DeviceInfo deviceInfo)
        {
            // A null DeviceInfo passes through unchanged.
            if (deviceInfo != null && !_appSettings.AllowAdditionalInfo)
            {
                deviceInfo.AdditionalInfo = null;
            }
            return deviceInfo;
        }

        internal static ValviVioCaptureInfo ToCaptureInfo(PidOptions options)
        {
            var opts = options.Opts;
            // Posh is split on commas with empty entries dropped, and finger position i takes
            // entry i, or Unknown once the entries run out. For example, with FingerCount "3" and
            // "LEFT_INDEX,,RIGHT_THUMB", the positions are the two parsed names followed by
            // Unknown. Entries past FingerCount are never parsed, so they raise no
            // ErrorInvalidPosh. A negative FingerCount makes Enumerable.Range throw.
            var posh = (opts.Posh ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // Environment "PP" selects pre-production and "S" selects staging; any other value,
            // including null, selects production. FingerType and Format pick Fir and Protobuf only
            // for exactly "1", and Fmr and Xml otherwise. Timeout, FingerCount and PhotoCount go
            // through int.Parse or uint.Parse, which throw FormatException, OverflowException or
            // ArgumentNullException rather than an RDServiceCaptureException; a negative
            // PhotoCount overflows uint. FaceTemplateFormat keeps its default, and Demo with its
            // Pi, Pa and Pfa must be non-null.
            return new ValviVioCaptureInfo
            {
                Environment = opts.Environment == "PP" ? ValviVioEnvironment.PreProduction
                    : opts.Environment == "S" ? ValviVioEnvironment.Staging : ValviVioEnvironment.Production,
                PidVersion = opts.PidVersion,
                Timeout = int.Parse(opts.Timeout),
                FingerPositions = Enumerable.Range(0, int.Parse(opts.FingerCount))
                    .Select(i => i < posh.Length ? ToPosition(posh[i]) : ValviVioBiometricPosition.Unknown).ToArray(),
                FingerTemplateFormat = opts.FingerType == "1" ? ValviVioBiometricTemplateFormat.Fir : ValviVioBiometricTemplateFormat.Fmr,
                FaceCount = uint.Parse(opts.PhotoCount),
                PidFormat = opts.Format == "1" ? ValviVioPidFormat.Protobuf : ValviVioPidFormat.Xml,
                Otp = opts.Otp,
                Wadh = opts.Wadh,
                Demographics = new ValviVioDemographics
                {
                    Language = options.Demo.Lang,
                    Pi = new ValviVioPersonalInformation
                    {
                        MatchStrategy = options.Demo.Pi.MatchStrategy,
                        Name = options.Demo.Pi.Name,
                        MatchNamePercentage = options.Demo.Pi.MatchNamePercentage,
                        LocalName = options.Demo.Pi.LocalName,
                        MatchLocalNamePercentage = options.Demo.Pi.MatchLocalNamePercentage,
                        Gender = options.Demo.Pi.Gender,
                        Dob = options.Demo.Pi.Dob,
                        Dobt = options.Demo.Pi.Dobt,
                        Age = options.Demo.Pi.Age,
                        Phone = options.Demo.Pi.Phone,
                        Email = options.Demo.Pi.Email
                    },
                    Pa = new ValviVioPersonalAddress
                    {
                        MatchStrategy = options.Demo.Pa.MatchStrategy,
                        CareOf = options.Demo.Pa.CareOf,
                        House = options.Demo.Pa.House,
                        Street = options.Demo.Pa.Street,
                        Landmark = options.Demo.Pa.Landmark,
                        Locality = options.Demo.Pa.Locality,
                        City = options.Demo.Pa.City,
                        PoName = options.Demo.Pa.PoName,
                        SubDistrict = options.Demo.Pa.SubDistrict,
                        District = options.Demo.Pa.District,
                        State = options.Demo.Pa.State,
                        PinCode = options.Demo.Pa.PinCode,
                        Country = options.Demo.Pa.Country
                    },
                    Pfa = new ValviVioPersonalFullAddress
                    {
                        MatchStrategy = options.Demo.Pfa.MatchStrategy,
                        Address = options.Demo.Pfa.Address,
                        MatchAddressPercentage = options.Demo.Pfa.MatchAddressPercentage,
                        LocalAddress = options.Demo.Pfa.LocalAddress,
                        MatchLocalAddressPercentage = options.Demo.Pfa.MatchLocalAddressPercentage
                    }
                }
            };
        }

        /// <summary>
        /// A posh name such as LEFT_INDEX or UNKNOWN; anything else is an invalid posh.
        /// </summary>
        private static ValviVioBiometricPosition ToPosition(string name)
        {
            // Trimming and dropping underscores turns " left_index " into "leftindex".
            // Enum.TryParse then compares that key with the member names, ignoring case.
            var key = name.Trim().Replace("_", string.Empty);
            // The letters-only check stops Enum.TryParse from accepting numeric text such as "7"
            // or comma-joined names, which it would otherwise turn into values. A blank entry
            // trims to an empty key, which TryParse rejects. Face is refused even though it
            // parses.
            if (key.All(char.IsLetter) &&
                Enum.TryParse(key, true, out ValviVioBiometricPosition position) &&
                position != ValviVioBiometricPosition.Face)
            {
                return position;
            }
            throw new RDServiceCaptureException(PidData.ErrorInvalidPosh);
        }

        /// <summary>
        /// Raises DeviceEvent with this service as sender instead of the SDK's sender; with no
        /// subscribers, the event is dropped.
        /// </summary>
        private void OnEvent(object sender, ValviVioEventEventArgs args) => DeviceEvent?.Invoke(this, args);

        private void OnLog(object sender, ValviVioLogEventArgs args)
        {
            switch (args.Type)
            {
                case ValviVioLogType.Error:
                    _log.Error(args.Message);
                    break;
                case ValviVioLogType.Warning:
                    _log.Warn(args.Message);
                    break;
                case ValviVioLogType.Debug:
                    _log.Debug(args.Message);
                    break;
                // Any other log type is logged at Info level.
                default:
                    _log.Info(args.Message);
                    break;
            }
        }

        /// <summary>
        /// Sends the management-server request the SDK hands over and hands back the answer.
        /// </summary>
        internal void OnSendReceive(object sender, ValviVioSendReceiveEventArgs args)
        {
            var packet = args.SendPacket;
            var https = packet.Protocol == ValviVioSendPacketProtocol.Https;
            try
            {
                // The URL is protocol, host and path joined as given, so Path needs its leading
                // slash, or it merges into the host.
                var request = (HttpWebRequest)WebRequest.Create($"{(https ? "https" : "http")}://{packet.Host}{packet.Path}");
                // The method enum's name, upper-cased, becomes the HTTP verb; for example, Get
                // becomes GET.
                request.Method = packet.Method.ToString().ToUpperInvariant();
                // A null Proxy makes the request bypass any system proxy. Otherwise the configured
                // proxy is used with the configured user name and password.
                request.Proxy = _appSettings.UseProxy
                    ? new WebProxy(_appSettings.ProxyAddress) { Credentials = new NetworkCredential(_appSettings.ProxyUserName, _appSettings.ProxyPassword) }
                    : null;
                // The validation service's callback applies only to HTTPS with VerifyCertificates
                // on; otherwise the request keeps its default validation.
                if (https && _appSettings.VerifyCertificates)
                {
                    request.ServerCertificateValidationCallback = _certificateValidationService.Valid;
                }
                foreach (var header in packet.Headers)
                {
                    request.Headers[header.Header] = header.Value;
                }
                request.ContentType = packet.ContentType;
                // Only GET goes without a body; every other method writes all of Data, which
                // therefore must not be null.
                if (packet.Method != ValviVioSendPacketMethod.Get)
                {
                    using (var body = request.GetRequestStream())
                    {
                        body.Write(packet.Data, 0, packet.Data.Length);
                    }
                }
                // GetResponse throws WebException for error statuses such as 404 as well as for
                // network failures, so both kinds land in the catch below.
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    args.ReceivePacket = ToReceivePacket(response);
                }
            }
            catch (WebException e)
            {
                _log.Error($"{packet.Method} {packet.Host}{packet.Path} failed: {e.Message}", e);
                // e.Response is null when no HTTP answer came, for example on a refused connection
                // or a timeout. The SDK then gets status 0, the exception message as the reason
                // and an empty body. Other exception types are not caught here.
                using (var response = (HttpWebResponse)e.Response)
                {
                    args.ReceivePacket = response != null
                        ? ToReceivePacket(response)
                        : new ValviVioReceivePacket(0, e.Message, null, new byte[0]);
                }
            }
        }

        private static ValviVioReceivePacket ToReceivePacket(HttpWebResponse response)
        {
            using (var body = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(body);
                // Reads the whole body into memory, and the numeric status code becomes the uint
                // that the SDK packet holds.
                return new ValviVioReceivePacket((uint)response.StatusCode, response.StatusDescription, response.ContentType, body.ToArray());
            }
        }
    }
}
