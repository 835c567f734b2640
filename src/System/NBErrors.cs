using System;
using System.Runtime.ExceptionServices;

namespace QuasaVo.System
{
    /// <summary>
    /// Turns the native library's result codes into exceptions. A managed callback that throws
    /// cannot let the exception cross the native frames, so SetLast keeps it and the caller's
    /// next failing RequireNoErr rethrows it.
    /// </summary>
    public static class NBErrors
    {
        private const int CallbackFailed = -1;

        private static Exception last;

        public static int SetLast(Exception exception)
        {
            last = exception;
            return CallbackFailed;
        }

        public static void RequireNoErr(int result)
        {
            if (result == 0)
            {
                return;
            }

            var kept = last;
            last = null;
            if (kept != null)
            {
                ExceptionDispatchInfo.Capture(kept).Throw();
            }
            throw new NBException(result);
        }
    }

    /// <summary>
    /// A non-zero result of the native library; Code is that result.
    /// </summary>
    public class NBException : Exception, IQuasaVoException
    {
        public NBException(int code) : base($"The native library failed with code {code}")
        {
            Code = code;
        }

        public int Code { get; }
    }
}
