using System;

namespace Dorrevio.Net.Utility
{
    public enum ERROR_CODE
    {
        AUTH_FAILED,
        DATABASE_USER_NOT_FOUND
    }

    public class DorrevioException : Exception
    {
        public ERROR_CODE ErrorCode { get; }

        public DorrevioException(ERROR_CODE errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}
