/*
 * Models the PidData XML reply: a Resp element with error code, error text and capture figures,
 * plus DeviceInfo, Skey, Hmac and Data elements. There are two ways to build one. The
 * parameterless constructor builds every child so a capture result can be filled in place. The
 * error constructor sets only Resp, leaving the others null so the serializer omits them.
 * GetErrInfo maps the numeric codes to fixed messages and supplies the text whenever an error
 * reply is built without one.
 */
using System.Xml.Serialization;

namespace QuasaVo.RDService.Entities
{
    [XmlType(TypeName = "PidData")]
    public sealed class PidData
    {
        /// <summary>
        /// Codes written as text into Resp's errCode. 0 is success; 100 to 240 concern the request
        /// options and setup, 700 to 770 capture and device state, and 914 face used alone. 999 and
        /// any unlisted value report an internal error.
        /// </summary>
        public const int ErrorOk = 0;
        public const int ErrorInvalidPidOptions = 100;
        public const int ErrorInvalidFingerType = 110;
        public const int ErrorInvalidFingerCount = 120;
        public const int ErrorInvalidIrisType = 130;
        public const int ErrorInvalidIrisCount = 140;
        public const int ErrorInvalidPidVersion = 150;
        public const int ErrorInvalidTimeout = 160;
        public const int ErrorInvalidPosh = 170;
        public const int ErrorFaceMatchingNotSupported = 180;
        public const int ErrorInvalidFormat = 190;
        public const int ErrorInvalidDemo = 200;
        public const int ErrorProtobufNotSupported = 210;
        public const int ErrorNotMatchingPinnedCertificate = 240;
        public const int ErrorCaptureTimeout = 700;
        public const int ErrorCaptureInUse = 710;
        public const int ErrorDeviceNotReady = 720;
        public const int ErrorCaptureFailed = 730;
        public const int ErrorNeedsToReInitialize = 740;
        public const int ErrorFingersNotSupported = 750;
        public const int ErrorIrisNotSupported = 760;
        public const int ErrorInvalidUrl = 770;
        public const int ErrorFaceAlone = 914;
        public const int ErrorInternalError = 999;
        
        [XmlElement(ElementName = "Resp")]
        public Resp Resp { get; set; }
        [XmlElement(ElementName = "DeviceInfo")]
        public DeviceInfo DeviceInfo { get; set; }
        [XmlElement(ElementName = "Skey")]
        public Skey Skey { get; set; }
        [XmlElement(ElementName = "Hmac")]
        public Hmac Hmac { get; set; }
        [XmlElement(ElementName = "Data")]
        public Data Data { get; set; }

        /// <summary>
        /// Every child exists up front, so callers can assign fields without null checks;
        /// DeviceInfo starts with its own default identifiers.
        /// </summary>
        internal PidData()
        {
            Resp = new Resp();
            Skey = new Skey();
            Data = new Data();
            Hmac = new Hmac();
            DeviceInfo = new DeviceInfo();
        }

        /// <summary>
        /// Error reply: errCode gets the number as text and errInfo the given message, or
        /// GetErrInfo's text when it is null. For example, PidData(720) gives errCode "720" and
        /// errInfo "Device not ready". An empty string is kept as is, because only null falls back.
        /// </summary>
        internal PidData(int errCode, string errInfo = null) => Resp = new Resp(errCode, errInfo ?? GetErrInfo(errCode));


        /// <summary>
        /// Returns the fixed message for a known code; codes with no case, among them 0 and 999,
        /// fall through to the default text.
        /// </summary>
        internal static string GetErrInfo(int errCode)
        {
            switch (errCode)
            {
                case ErrorInvalidPidOptions: return "Invalid PidOptions input. XML should strictly adhere to spec.";
                case ErrorInvalidFingerType: return "Invalid value for fType";
                case ErrorInvalidFingerCount: return "Invalid value for fCount";
                case ErrorInvalidIrisType: return "Invalid value for iType";
                case ErrorInvalidIrisCount: return "Invalid value for iCount";
                case ErrorInvalidPidVersion: return "Invalid value for pidVer";
                case ErrorInvalidTimeout: return "Invalid value for timeout";
                case ErrorInvalidPosh: return "Invalid value for posh";
                case ErrorFaceMatchingNotSupported: return "Face matching is not supported";
                case ErrorInvalidFormat: return "Invalid value for format";
                case ErrorInvalidDemo: return "Invalid Demo structure";
                case ErrorProtobufNotSupported: return "Protobuf format not supported";
                case ErrorNotMatchingPinnedCertificate: return "UIDAI certificate from management server is invalid";
                case ErrorCaptureTimeout: return "Capture timed out";
                case ErrorCaptureInUse: return "Being used by another application";
                case ErrorDeviceNotReady: return "Device not ready";
                case ErrorCaptureFailed: return "Capture Failed";
                case ErrorNeedsToReInitialize: return "Device needs to be re-initialized";
                case ErrorFingersNotSupported: return "RD Service does not support fingerprints";
                case ErrorIrisNotSupported: return "RD Service does not support Iris";
                case ErrorInvalidUrl: return "Invalid URL";
                case ErrorFaceAlone: return "Face authentication must be used with other biometric modality or OTP";
                default: return "Internal error";
            }
        }
    }

    /// <summary>
    /// Every attribute is a string, so counts and scores are written exactly as assigned, and null
    /// ones are omitted from the element. FingerType is a public field rather than a property,
    /// which XmlSerializer serializes the same way.
    /// </summary>
    [XmlType(TypeName = "Resp")]
    public sealed class Resp
    {
        [XmlAttribute(AttributeName = "fType")]
        public string FingerType;

        [XmlAttribute(AttributeName = "errCode")]
        public string ErrorCode { get; set; }
        [XmlAttribute(AttributeName = "errInfo")]
        public string ErrorInfo { get; set; }
        [XmlAttribute(AttributeName = "ts")]
        public string Timestamp { get; set; }
        [XmlAttribute(AttributeName = "fCount")]
        public string FingerCount { get; set; }
        [XmlAttribute(AttributeName = "nmPoints")]
        public string MinutiaePoints { get; set; }
        [XmlAttribute(AttributeName = "qScore")]
        public string QualityScore { get; set; }

        internal Resp() { }
        internal Resp(int errCode, string errInfo)
        {
            ErrorCode = errCode.ToString();
            ErrorInfo = errInfo;
        }
    }

    /// <summary>
    /// Skey, Hmac and Data each carry their payload as the element's text; Skey adds a ci attribute
    /// and Data a type attribute.
    /// </summary>
    [XmlType(TypeName = "Skey")]
    public sealed class Skey
    {
        [XmlAttribute(AttributeName = "ci")]
        public string Ci { get; set; }
        [XmlText]
        public string Value { get; set; }

        internal Skey() { }
    }

    [XmlType(TypeName = "Hmac")]
    public sealed class Hmac
    {
        [XmlText]
        public string Value { get; set; }

        internal Hmac() { }
    }

    [XmlType(TypeName = "Data")]
    public sealed class Data
    {
        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; }
        [XmlText]
        public string Value { get; set; }

        internal Data() { }
    }
}
