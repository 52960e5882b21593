using System;

namespace HSUtils
{
    /// <summary>
    /// Result codes of the common (non PKCS#11) operations. Success and Ok are the same value.
    /// </summary>
    public enum CommonReturnCode
    {
        Success = 0,
        Ok = Success,
        ErrBadArguments,
        ErrNoMemory,
        ErrGeneral,
        ErrNotSupported
    }

    /// <summary>
    /// Exception carrying a common result code.
    /// </summary>
    public class CommonException : Exception
    {
        public CommonReturnCode returnCode;

        public CommonException(string message, CommonReturnCode code) : base(message)
        {
            returnCode = code;
        }
    }
}
