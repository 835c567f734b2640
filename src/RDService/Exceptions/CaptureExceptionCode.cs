/*
 * Lists the capture errors raised while checking PidOptions and device modality, and gives each
 * name the numeric code that PidData reports. Several names share one value: the empty-root and
 * unsupported-version errors are both ErrorInvalidPidOptions. Turning a value back into a name
 * therefore yields only one of them.
 */
namespace QuasaVo.RDService.Exceptions
{
    /// <summary>
    /// The PidOptions parser's error codes, valued with PidData's codes.
    /// </summary>
    internal enum CaptureExceptionCode
    {
        Pid_PidOptions_Empty_or_Invalid_PidOptions_root = Entities.PidData.ErrorInvalidPidOptions,
        Pid_PidOptions_version_not_supported = Entities.PidData.ErrorInvalidPidOptions,
        Pid_PidOptions_Invalid_value_for_FingerType = Entities.PidData.ErrorInvalidFingerType,
        Pid_PidOptions_Invalid_value_for_FingerCount = Entities.PidData.ErrorInvalidFingerCount,
        Pid_PidOptions_Invalid_value_for_IrisType = Entities.PidData.ErrorInvalidIrisType,
        Pid_PidOptions_Invalid_value_for_IrisCount = Entities.PidData.ErrorInvalidIrisCount,
        Pid_PidOptions_version_empty = Entities.PidData.ErrorInvalidPidVersion,
        Pid_PidOptions_Invalid_value_for_Timeout = Entities.PidData.ErrorInvalidTimeout,
        Pid_PidOptions_format_empty = Entities.PidData.ErrorInvalidFormat,
        Device_Unsupported_Modality_To_Capture = Entities.PidData.ErrorIrisNotSupported
    }
}
