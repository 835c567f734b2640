/*
 * Plain data types exchanged with the native ValviVio library. ValviVioRDService.Initialize fills
 * ValviVioServiceInfo. ValviVioCaptureInfo and its demographic classes are built for each capture
 * from PidOptions. The send and receive packets carry one management-server exchange through the
 * OnSendReceive callback. The setup and capture types are mutable property bags, while the packet
 * types fix their values in the constructor and expose them read-only.
 */
namespace QuasaVo.Uidai
{
    /// <summary>
    /// What ValviVio.Initialize hands to the native library about this service and its platform.
    /// </summary>
    public class ValviVioServiceInfo
    {
        public ValviVioEnvironment Environment { get; set; }
        public string PlatformId { get; set; }
        public string PlatformName { get; set; }
        public string PlatformVersion { get; set; }
        public string DpId { get; set; }
        public string RdsId { get; set; }
        public string RdsVer { get; set; }
        public string PublicKeyFolder { get; set; }
        public string PrivateKeyFolder { get; set; }
        /// <summary>
        /// Initialize sets none of the SPI fields, nor HasBluetooth or BluetoothAddress, so they
        /// stay false, zero or null.
        /// </summary>
        public bool HasSpi { get; set; }
        public string DeviceSpiName { get; set; }
        public int DeviceSpiAwakePin { get; set; }
        public int DeviceSpiResetPin { get; set; }
        public int DeviceSpiChipSelectPin { get; set; }
        public uint DeviceSpiFlags { get; set; }
        public bool EnableAntilatent { get; set; }
        public bool EnableAntispoofing { get; set; }
        /// <summary>
        /// Passed through from the AntispoofingThreshold setting without any range check.
        /// </summary>
        public int AntispoofingThreshold { get; set; }
        public bool HasUart { get; set; }
        public int UartPort { get; set; }
        public bool HasBluetooth { get; set; }
        public byte[] BluetoothAddress { get; set; }
    }

    /// <summary>
    /// One capture request for ValviVio.Capture.
    /// </summary>
    public class ValviVioCaptureInfo
    {
        public ValviVioEnvironment Environment { get; set; }
        /// <summary>
        /// Copied unchanged from the PidOptions pid version.
        /// </summary>
        public string PidVersion { get; set; }
        public ValviVioDemographics Demographics { get; set; }
        /// <summary>
        /// Parsed with int.Parse from the PidOptions timeout text.
        /// </summary>
        public int Timeout { get; set; }
        /// <summary>
        /// Defaults to an empty array rather than null. ToCaptureInfo replaces it with one entry
        /// per requested finger, padded with Unknown.
        /// </summary>
        public ValviVioBiometricPosition[] FingerPositions { get; set; } = new ValviVioBiometricPosition[0];
        public ValviVioBiometricTemplateFormat FingerTemplateFormat { get; set; }
        /// <summary>
        /// Taken from PhotoCount by uint.Parse.
        /// </summary>
        public uint FaceCount { get; set; }
        /// <summary>
        /// ToCaptureInfo never sets this, so it keeps the enum's default value.
        /// </summary>
        public ValviVioBiometricTemplateFormat FaceTemplateFormat { get; set; }
        public ValviVioPidFormat PidFormat { get; set; }
        public string Otp { get; set; }
        public string Wadh { get; set; }
    }

    /// <summary>
    /// Groups the three demographic blocks of the PidOptions; ToCaptureInfo creates all three every
    /// time.
    /// </summary>
    public class ValviVioDemographics
    {
        public string Language { get; set; }
        public ValviVioPersonalInformation Pi { get; set; }
        public ValviVioPersonalAddress Pa { get; set; }
        public ValviVioPersonalFullAddress Pfa { get; set; }
    }

    public class ValviVioPersonalInformation
    {
        public string MatchStrategy { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The match percentages stay strings, copied from PidOptions without being parsed or
        /// range-checked.
        /// </summary>
        public string MatchNamePercentage { get; set; }
        public string LocalName { get; set; }
        public string MatchLocalNamePercentage { get; set; }
        public string Gender { get; set; }
        public string Dob { get; set; }
        public string Dobt { get; set; }
        public string Age { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
    }

    public class ValviVioPersonalAddress
    {
        public string MatchStrategy { get; set; }
        public string CareOf { get; set; }
        public string House { get; set; }
        public string Street { get; set; }
        public string Landmark { get; set; }
        public string Locality { get; set; }
        public string City { get; set; }
        public string PoName { get; set; }
        public string SubDistrict { get; set; }
        public string District { get; set; }
        public string State { get; set; }
        public string PinCode { get; set; }
        public string Country { get; set; }
    }

    public class ValviVioPersonalFullAddress
    {
        public string MatchStrategy { get; set; }
        public string Address { get; set; }
        public string MatchAddressPercentage { get; set; }
        public string LocalAddress { get; set; }
        public string MatchLocalAddressPercentage { get; set; }
    }

    /// <summary>
    /// A request the native library asks the service to send to the management server.
    /// </summary>
    public class ValviVioSendPacket
    {
        /// <summary>
        /// Stores the arrays as given, without copying, so later changes to the caller's headers or
        /// data show through.
        /// </summary>
        public ValviVioSendPacket(ValviVioSendPacketProtocol protocol, string host, string path,
            ValviVioSendPacketMethod method, string contentType, ValviVioSendPacketHeader[] headers, byte[] data)
        {
            Protocol = protocol;
            Host = host;
            Path = path;
            Method = method;
            ContentType = contentType;
            Headers = headers;
            Data = data;
        }

        public ValviVioSendPacketProtocol Protocol { get; }
        public string Host { get; }
        public string Path { get; }
        public ValviVioSendPacketMethod Method { get; }
        public string ContentType { get; }
        /// <summary>
        /// OnSendReceive loops over every header, so this must not be null; an empty array sends no
        /// headers.
        /// </summary>
        public ValviVioSendPacketHeader[] Headers { get; }
        /// <summary>
        /// Written as the request body for every method except GET.
        /// </summary>
        public byte[] Data { get; }
    }

    public class ValviVioSendPacketHeader
    {
        public ValviVioSendPacketHeader(string header, string value)
        {
            Header = header;
            Value = value;
        }

        public string Header { get; }
        public string Value { get; }
    }

    /// <summary>
    /// The management server's answer, handed back to the native library. Data must not be null.
    /// </summary>
    public class ValviVioReceivePacket
    {
        /// <summary>
        /// When no HTTP response exists, OnSendReceive passes status 0 and an empty array here.
        /// </summary>
        public ValviVioReceivePacket(uint statusCode, string statusReason, string contentType, byte[] data)
        {
            StatusCode = statusCode;
            StatusReason = statusReason;
            ContentType = contentType;
            Data = data;
        }

        public uint StatusCode { get; }
        public string StatusReason { get; }
        public string ContentType { get; }
        public byte[] Data { get; }
    }

    /// <summary>
    /// Shaped like ValviVioReceivePacket, but with settable properties and face bytes in place of a
    /// response body.
    /// </summary>
    public class ValviVioCaptureFaceResponse
    {
        public uint StatusCode { get; set; }
        public string StatusReason { get; set; }
        public byte[] FaceData { get; set; }
    }
}
