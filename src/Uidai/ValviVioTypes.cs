/*
 * Declares the shared enums and event handler delegates of the Uidai layer. The enums cover packet
 * method and protocol, PID and template formats, biometric positions, service status, log levels,
 * event types and target environment. Each of the five delegates takes a sender and one of the
 * matching EventArgs classes.
 */
namespace QuasaVo.Uidai
{
    public enum ValviVioSendPacketMethod
    {
        Get,
        Post,
        Put
    }

    public enum ValviVioSendPacketProtocol
    {
        Http,
        Https
    }

    public enum ValviVioPidFormat
    {
        Xml,
        Protobuf
    }

    public enum ValviVioBiometricTemplateFormat
    {
        Fmr,
        Fir,
        Fid
    }

    public enum ValviVioBiometricPosition
    {
        Unknown,
        RightThumb,
        RightIndex,
        RightMiddle,
        RightRing,
        RightLittle,
        LeftThumb,
        LeftIndex,
        LeftMiddle,
        LeftRing,
        LeftLittle,
        Face
    }

    /// <summary>
    /// NotInitialized is declared first and so has the value 0. A default field of this type
    /// therefore reads NotInitialized, which RDService.SetStatus reports as NOTREADY.
    /// </summary>
    public enum ValviVioStatus
    {
        NotInitialized,
        Ready,
        NotReady,
        Used
    }

    public enum ValviVioLogType
    {
        Unknown,

        Error,
        Warning,
        Information,

        Debug
    }

    /// <summary>
    /// Codes are grouped by block: 100s for device presence, 110s for registration, 120s for key
    /// rotation and 200s for service events. A member without a number takes the previous value
    /// plus one, so DeviceRemoved is 101 and DeviceRegistrationError is 112.
    /// </summary>
    public enum ValviVioEventType
    {
        Unknown,

        DeviceAdded = 100,
        DeviceRemoved,

        DeviceRegistrationStart = 110,
        DeviceRegistrationFinish,
        DeviceRegistrationError,

        DeviceRotateKeysStart = 120,
        DeviceRotateKeysFinish,
        DeviceRotateKeysError,

        DeviceValidationError = 123,

        ServiceUpgrade = 200,
        ServiceDestroy = 201,
        ServiceSyncTime = 202,
        ServiceStatusChanged = 203
    }

    /// <summary>
    /// Staging is 0. It is also the fallback ExeConfigurationAppSettings returns for unrecognised text.
    /// </summary>
    public enum ValviVioEnvironment
    {
        Staging,
        PreProduction,
        Production,
    }

    public delegate void ValviVioCaptureFaceEventHandler(object sender, ValviVioCaptureFaceEventArgs args);

    public delegate void ValviVioEventEventHandler(object sender, ValviVioEventEventArgs args);

    public delegate void ValviVioLogEventHandler(object sender, ValviVioLogEventArgs args);

    public delegate void ValviVioPreviewEventHandler(object sender, ValviVioPreviewEventArgs args);

    public delegate void ValviVioSendReceiveEventHandler(object sender, ValviVioSendReceiveEventArgs args);
}
