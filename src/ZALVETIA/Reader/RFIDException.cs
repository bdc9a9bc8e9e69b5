/*
 * Library exception that outside code can catch but not create, since the public constructor
 * always throws and the others are internal.
 */
namespace ZALVETIA.Reader
{
    using System;

    // Provides an Exception thrown by the underlying library.
    public class RFIDException : Exception
    {
        public RFIDException()
        {
            throw new RFIDException("This constructor is not supported.");
        }

        internal RFIDException(string message) : base(message)
        {
        }

        internal RFIDException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
