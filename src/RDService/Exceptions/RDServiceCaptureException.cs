/*
 * Wraps a capture failure code in an exception. Its message is errInfo, or else the text
 * PidData.GetErrInfo gives for the code, and the code is kept as PidData.
 */
using System;
using QuasaVo.RDService.Entities;

namespace QuasaVo.RDService.Exceptions
{
    internal class RDServiceCaptureException : Exception
    {
        public RDServiceCaptureException(int errCode, Exception innerException)
            : this(errCode, null, innerException)
        {
        }

        public RDServiceCaptureException(int errCode, string errInfo = null, Exception innerException = null)
            : base(errInfo ?? PidData.GetErrInfo(errCode), innerException)
        {
            // Keeps the caller's errInfo as given, even when null, alongside the code.
            PidData = new PidData(errCode, errInfo);
        }

        public PidData PidData { get; }
    }
}
