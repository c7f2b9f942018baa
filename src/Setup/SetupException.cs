using System;

namespace SOLDERA.NormalizeBI.Setup
{
    /// <summary>A setup fault; ErrorCode 500 marks one whose details are in the log.</summary>
    public class SetupException : Exception
    {
        public int ErrorCode { get; private set; }

        public SetupException(int errorCode, string message, Exception inner = null) : base(message, inner)
        {
            ErrorCode = errorCode;
        }
    }
}
