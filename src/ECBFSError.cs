using System;

namespace CallbackFS
{
    /// <summary>
    /// The exception every failure of the component throws. ErrorCode is a Win32 error code, or 0
    /// where the failure has no native code.
    /// </summary>
    public class ECBFSError : Exception
    {
        public const string errStorageIsActive = "Storage is active";
        public const string errStorageNotActive = "Storage is not active";

        private uint mErrorCode;

        public ECBFSError(uint ErrorCode)
            : this("CallbackFS error " + ErrorCode, ErrorCode)
        {
        }

        public ECBFSError(string Message)
            : this(Message, 0u)
        {
        }

        public ECBFSError(string Message, uint ErrorCode)
            : base(Message)
        {
            mErrorCode = ErrorCode;
        }

        public uint ErrorCode
        {
            get { return mErrorCode; }
        }
    }
}
