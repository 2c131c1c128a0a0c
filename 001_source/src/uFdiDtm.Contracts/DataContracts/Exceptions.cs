/*
 * Defines the exceptions of the DTM host: each class derives from uFdiDtmHostException and only
 * adds a message constructor and a serialization constructor. ToErrorCode in Common.cs maps three
 * of them to FDI error codes (InvalidSessionException to InvalidSession,
 * InvalidInstanceIdException to InvalidInstanceId, EnableCommunicationException to
 * CommunicationError). For a WCF FaultException<T> it uses T instead. Every other exception here
 * gives UnexpectedError.
 */
using System;
using System.Runtime.Serialization;

namespace uFdiDtm.DataContracts.Exceptions
{
    /// <summary>
    /// The common base class, so a caller can catch any host failure with one catch clause.
    /// </summary>
    [Serializable]
    public class uFdiDtmHostException : Exception
    {
        /// <summary>
        /// Sets the text that Message returns.
        /// </summary>
        public uFdiDtmHostException(string message) : base(message) { }
        /// <summary>
        /// This constructor lets [Serializable] rebuild the exception from its SerializationInfo
        /// when it is deserialized; each subclass repeats it because constructors are not
        /// inherited.
        /// </summary>
        protected uFdiDtmHostException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class InvalidSessionException : uFdiDtmHostException
    {
        public InvalidSessionException(string message) : base(message) { }
        protected InvalidSessionException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class InvalidInstanceIdException : uFdiDtmHostException
    {
        public InvalidInstanceIdException(string message) : base(message) { }
        protected InvalidInstanceIdException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// ToErrorCode maps this exception to CommunicationError. A plain CommunicationException that
    /// is not a fault gives ServerNotAvailable instead.
    /// </summary>
    [Serializable]
    public class EnableCommunicationException : uFdiDtmHostException
    {
        public EnableCommunicationException(string message) : base(message) { }
        protected EnableCommunicationException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class LoadPackageFailedException : uFdiDtmHostException
    {
        public LoadPackageFailedException(string message) : base(message) { }
        protected LoadPackageFailedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class UnloadPackageFailedException : uFdiDtmHostException
    {
        public UnloadPackageFailedException(string message) : base(message) { }
        protected UnloadPackageFailedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class InvalidDeviceTypeException : uFdiDtmHostException
    {
        public InvalidDeviceTypeException(string message) : base(message) { }
        protected InvalidDeviceTypeException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class InvalidLicenseException : uFdiDtmHostException
    {
        public InvalidLicenseException(string message) : base(message) { }
        protected InvalidLicenseException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class GetDeviceVariantException : uFdiDtmHostException
    {
        public GetDeviceVariantException(string message) : base(message) { }
        protected GetDeviceVariantException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
