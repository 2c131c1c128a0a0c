// Stand-in for the FDI infrastructure API (uFDI.Infrastructure.dll): the FDI exceptions
// that the device model services raise and carry as WCF faults. Called members only.
using System;
using System.Runtime.Serialization;

namespace uFDI.Infrastructure
{
    [Serializable]
    public class FdiException : Exception
    {
        public FdiException() { }
        public FdiException(string message) : base(message) { }
        public FdiException(string message, Exception innerException) : base(message, innerException) { }
        protected FdiException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class FdiInvalidNodeException : FdiException
    {
        public FdiInvalidNodeException(string message) : base(message) { }
        protected FdiInvalidNodeException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class FdiUnexpectedErrorException : FdiException
    {
        public FdiUnexpectedErrorException(string message) : base(message) { }
        protected FdiUnexpectedErrorException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class FdiMaxAgeInvalidException : FdiException
    {
        public FdiMaxAgeInvalidException(string message) : base(message) { }
        protected FdiMaxAgeInvalidException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class FdiInvalidSubscriptionIdException : FdiException
    {
        public FdiInvalidSubscriptionIdException(string message) : base(message) { }
        protected FdiInvalidSubscriptionIdException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class FdiLockRequiredException : FdiException
    {
        public FdiLockRequiredException(string message) : base(message) { }
        protected FdiLockRequiredException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class FdiAlreadyLockedException : FdiException
    {
        public FdiAlreadyLockedException(string message) : base(message) { }
        protected FdiAlreadyLockedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class FdiNothingToDoException : FdiException
    {
        public FdiNothingToDoException(string message) : base(message) { }
        protected FdiNothingToDoException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class FdiNotSupportedException : FdiException
    {
        public FdiNotSupportedException(string message) : base(message) { }
        protected FdiNotSupportedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class FdiTooManyOperationsException : FdiException
    {
        public FdiTooManyOperationsException(string message) : base(message) { }
        protected FdiTooManyOperationsException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class FdiTooManySubscriptionsException : FdiException
    {
        public FdiTooManySubscriptionsException(string message) : base(message) { }
        protected FdiTooManySubscriptionsException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class FdiInvalidStateException : FdiException
    {
        public FdiInvalidStateException(string message) : base(message) { }
        protected FdiInvalidStateException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
