/*
 * Turns a serialized PidOptions string into a PidOptions object and checks each capture option,
 * throwing RDServiceCaptureException with a specific code at the first rule that fails. The checks
 * run in a fixed order: root version, PID version, format, timeout, finger count and type, iris
 * count and type, then photo count and type. A request that breaks several rules therefore reports
 * only the earliest one. Any other exception raised while deserializing or reading the options,
 * such as a null Opts, is wrapped under the invalid-root code. A nonzero iris count is rejected as
 * an unsupported modality even though it passes its own range check.
 */
using System;
using System.Linq;
using QuasaVo.RDService.Entities;
using QuasaVo.RDService.Exceptions;
using QuasaVo.RDService.Extensions;

namespace QuasaVo.RDService.Services
{
    internal class PidOptionsParser : IPidOptionsParser
    {
        /// <summary>
        /// The root Version must match an entry here exactly: "1.0" passes, while "1.1", "1.00" or
        /// a missing value fail.
        /// </summary>
        private static readonly string[] PidOptionsVersionsSupported = {"1.0"};

        public PidOptions Parse(string pidOptions)
        {
            try
            {
                var po = pidOptions.Deserialize<PidOptions>();
                if (string.IsNullOrEmpty(po.Version) ||
                    !PidOptionsVersionsSupported.Contains(po.Version))
                {
                    throw new RDServiceCaptureException(errCode: (int) CaptureExceptionCode.Pid_PidOptions_version_not_supported,
                        errInfo: "PidOptions version is either not specified or not supported");
                }

                if (string.IsNullOrEmpty(po.Opts.PidVersion))
                {
                    throw new RDServiceCaptureException(errCode: (int) CaptureExceptionCode.Pid_PidOptions_version_empty);
                }

                // Format only has to parse as an integer and its value is not range-checked, so
                // "-5" is accepted.
                int fmt;
                if (string.IsNullOrEmpty(po.Opts.Format) ||
                    !int.TryParse(po.Opts.Format, out fmt))
                {
                    throw new RDServiceCaptureException(errCode: (int) CaptureExceptionCode.Pid_PidOptions_format_empty);
                }

                int to;
                // Timeout must be a positive integer: "0", "-1" or "abc" all fail with the timeout
                // code.
                if (string.IsNullOrEmpty(po.Opts.Timeout) ||
                    !int.TryParse(po.Opts.Timeout, out to) || to <= 0)
                {
                    throw new RDServiceCaptureException(errCode: (int) CaptureExceptionCode.Pid_PidOptions_Invalid_value_for_Timeout);
                }

                int fc;
                // FingerCount must lie in 0..10, so "11" fails.
                if (string.IsNullOrEmpty(po.Opts.FingerCount) ||
                    !int.TryParse(po.Opts.FingerCount, out fc) || fc < 0 || fc > 10)
                {
                    throw new RDServiceCaptureException(errCode: (int) CaptureExceptionCode.Pid_PidOptions_Invalid_value_for_FingerCount);
                }

                int ft;
                // FingerType must be 0 or 1.
                if (string.IsNullOrEmpty(po.Opts.FingerType) ||
                    !int.TryParse(po.Opts.FingerType, out ft) || ft < 0 || ft > 1)
                {
                    throw new RDServiceCaptureException(errCode: (int) CaptureExceptionCode.Pid_PidOptions_Invalid_value_for_FingerType);
                }

                int ic;
                if (string.IsNullOrEmpty(po.Opts.IrisCount) ||
                    !int.TryParse(po.Opts.IrisCount, out ic) || ic < 0 || ic > 2)
                {
                    throw new RDServiceCaptureException(errCode: (int) CaptureExceptionCode.Pid_PidOptions_Invalid_value_for_IrisCount);
                }

                int it;
                // IrisType must be exactly 0.
                if (string.IsNullOrEmpty(po.Opts.IrisType) ||
                    !int.TryParse(po.Opts.IrisType, out it) || it != 0)
                {
                    throw new RDServiceCaptureException(errCode: (int) CaptureExceptionCode.Pid_PidOptions_Invalid_value_for_IrisType);
                }

                // IrisCount values 1 or 2 pass the range check above but end here, so a request
                // with IrisCount "1" gets the unsupported-modality code rather than the
                // invalid-count code.
                if (ic > 0)
                {
                    throw new RDServiceCaptureException(errCode: (int) CaptureExceptionCode.Device_Unsupported_Modality_To_Capture,
                        errInfo: null);
                }

                int pc;
                // Photo count and photo type failures reuse the invalid-root code instead of
                // having codes of their own.
                if (string.IsNullOrEmpty(po.Opts.PhotoCount) ||
                    !int.TryParse(po.Opts.PhotoCount, out pc) || pc < 0 || pc > 1)
                {
                    throw new RDServiceCaptureException(errCode: (int) CaptureExceptionCode.Pid_PidOptions_Empty_or_Invalid_PidOptions_root);
                }

                int pt;
                if (string.IsNullOrEmpty(po.Opts.PhotoType) ||
                    !int.TryParse(po.Opts.PhotoType, out pt) || pt != 0)
                {
                    throw new RDServiceCaptureException(errCode: (int) CaptureExceptionCode.Pid_PidOptions_Empty_or_Invalid_PidOptions_root);
                }

                return po;
            }
            catch (RDServiceCaptureException)
            {
                // Rethrowing as-is keeps the specific code; without this clause the general catch
                // below would rewrap it as invalid-root.
                throw;
            }
            catch (Exception e)
            {
                // The original exception is kept as innerException, so the cause of a
                // deserialization or null-reference failure is not lost.
                throw new RDServiceCaptureException(errCode: (int) CaptureExceptionCode.Pid_PidOptions_Empty_or_Invalid_PidOptions_root, innerException: e);
            }
        }
    }
}
