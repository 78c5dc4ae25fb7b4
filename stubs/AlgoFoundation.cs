// Stand-in for the programmer framework's AlgoFoundation and ViperExceptions.
using AlgoFoundation;

namespace AlgoFoundation
{
    public class AlgoVersioning
    {
        public AlgoVersioning(string design, string version)
        {
        }
    }

    public enum ErrorCodes
    {
        UNKNOWN,
        ConfigurationError,
        MbByteCode,
        SWD_ERROR,
        SWD_ERROR_COMPARE,
        SWD_ERROR_READ,
        SWD_ERROR_WRITE,
        EraseError
    }
}

namespace ViperExceptions
{
    public class ViperException : Exception
    {
        public ViperException(ErrorCodes errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ErrorCodes ErrorCode { get; }
    }
}
