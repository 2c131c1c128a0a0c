namespace uFdiDtm.Common
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.Threading;
    using uFDI.Infrastructure;
    using uFDI.Infrastructure.Datatypes;
    using uFDI.Infrastructure.DeviceAccess;
    using uFdiDtm.DataContracts;
    using uFdiDtm.DataContracts.Catalog;
    using uFdiDtm.DataContracts.Exceptions;
    using uFdiDtm.DataContracts.PackageInstanceManagement;

    #region Types the DTM and its UI exchange

    /// <summary>Called with the values of a subscription that changed.</summary>
    /// <param name="subscriptionId">The subscription identifier.</param>
    /// <param name="values">The changed values.</param>
    public delegate void DataChangeCallback(SubscriptionId subscriptionId, uDTMList<ChangeNotificationData> values);

    /// <summary>The package a DTM instance runs: its catalog item and its loaded package instance.</summary>
    [DataContract]
    public class PackageInfo
    {
        /// <summary>Gets or sets the catalog item of the package.</summary>
        [DataMember]
        public CatalogItem CatalogItem { get; set; }

        /// <summary>Gets or sets the loaded package instance (instance id and entry points).</summary>
        [DataMember]
        public PackageInstanceInfo InstanceInfo { get; set; }
    }

    /// <summary>The offline dataset of a DTM instance: the parameters the server's GetParameter returns and SetParameter takes.</summary>
    [CollectionDataContract(ItemName = "Variable")]
    public class DtmVariables : List<FdiParameter>
    {
        /// <summary>Initializes a new, empty instance of the <see cref="DtmVariables" /> class.</summary>
        public DtmVariables()
        {
        }

        /// <summary>Initializes a new instance of the <see cref="DtmVariables" /> class with the given parameters.</summary>
        /// <param name="parameters">The parameters.</param>
        public DtmVariables(IEnumerable<FdiParameter> parameters) : base(parameters ?? new FdiParameter[0])
        {
        }
    }

    /// <summary>The values of a subscription that changed, as the DTM passes them to its UI.</summary>
    [DataContract]
    public class DataChangeNotifications
    {
        /// <summary>Gets or sets the subscription identifier.</summary>
        [DataMember]
        public SubscriptionId SubscriptionId { get; set; }

        /// <summary>Gets or sets the changed values.</summary>
        [DataMember]
        public uDTMList<ChangeNotificationData> Values { get; set; }
    }

    /// <summary>A warning the server asks the UI to show.</summary>
    [DataContract]
    public class WarningMessageDialogData
    {
        /// <summary>Gets or sets the message text.</summary>
        [DataMember]
        public string MessageText { get; set; }

        /// <summary>Gets or sets the details.</summary>
        [DataMember]
        public string Details { get; set; }
    }

    /// <summary>The UI request an FDI response answers.</summary>
    public enum FdiResponseTypes
    {
        Browse, Read, Write, CreateSubscription, DeleteSubscription, Subscribe, Unsubscribe, CreateEditContext, CloseEditContext,
        CommitEditContext, InitLock, ExitLock, InitDirectAccess, ExitDirectAccess, Transfer, InvokeAction, SendActionResponse, UipDownloadResult
    }

    /// <summary>The error an FDI response reports.</summary>
    public enum ErrorCode
    {
        None, ObjectAlreadyInUse, OperationCancelled, InvalidSession, InvalidInstanceId, InvalidNode, InvalidSubscriptionId, InvalidState,
        LockRequired, AlreadyLocked, NothingToDo, NotSupported, MaxAgeInvalid, TooManyOperations, CommunicationError, ServerNotAvailable, UnexpectedError
    }

    /// <summary>The answer of the DTM to a UI request, passed to the UI serialized through NotifyUI.</summary>
    [DataContract]
    [KnownType(typeof(uDTMList<BrowseResult>)), KnownType(typeof(uDTMList<ReadResult>)), KnownType(typeof(uDTMList<WriteResult>))]
    [KnownType(typeof(uDTMList<SubscribeResult>)), KnownType(typeof(uDTMList<UnsubscribeResult>)), KnownType(typeof(SubscriptionData))]
    [KnownType(typeof(EditContextReference)), KnownType(typeof(CommitResult)), KnownType(typeof(DataValue))]
    public class FdiResponse
    {
        /// <summary>Gets or sets the invoke id of the UI request.</summary>
        [DataMember]
        public string InvokeId { get; set; }

        /// <summary>Gets or sets the kind of request answered.</summary>
        [DataMember]
        public FdiResponseTypes ResponseType { get; set; }

        /// <summary>Gets or sets a value indicating whether the request failed.</summary>
        [DataMember]
        public bool IsErrorResponse { get; set; }

        /// <summary>Gets or sets the error of a failed request.</summary>
        [DataMember]
        public ErrorCode ErrorCode { get; set; }

        /// <summary>Gets or sets the result of the request.</summary>
        [DataMember]
        public object ResponseData { get; set; }
    }

    #endregion

    #region Async results and errors

    /// <summary>A device model service call in progress: the server's transaction id, the WCF result and the cancel request.</summary>
    public class AsyncOperation : IAsyncResult
    {
        /// <summary>Initializes a new instance of the <see cref="AsyncOperation" /> class.</summary>
        /// <param name="transactionId">The transaction id the call passes to the server.</param>
        /// <param name="asyncState">The caller's state.</param>
        public AsyncOperation(Guid transactionId, object asyncState)
        {
            this.TransactionId = transactionId;
            this.AsyncState = asyncState;
        }

        /// <summary>Gets the transaction id that identifies the call for the server's Cancel.</summary>
        public Guid TransactionId { get; private set; }

        /// <summary>Gets or sets the result of the underlying call.</summary>
        public IAsyncResult InnerResult { get; set; }

        /// <summary>Gets or sets data the issuer keeps with the call until its End.</summary>
        public object UserData { get; set; }

        /// <summary>Gets a value indicating whether the call was cancelled.</summary>
        public bool IsCancellationRequested { get; private set; }

        /// <summary>Gets the caller's state.</summary>
        public object AsyncState { get; private set; }

        /// <summary>Gets the wait handle of the underlying call.</summary>
        public WaitHandle AsyncWaitHandle => this.InnerResult.AsyncWaitHandle;

        /// <summary>Gets a value indicating whether the underlying call completed synchronously.</summary>
        public bool CompletedSynchronously => this.InnerResult.CompletedSynchronously;

        /// <summary>Gets a value indicating whether the underlying call completed.</summary>
        public bool IsCompleted => this.InnerResult.IsCompleted;

        /// <summary>Marks the call cancelled.</summary>
        public void Cancel()
        {
            this.IsCancellationRequested = true;
        }

        /// <summary>Throws an <see cref="OperationCanceledException" /> when the call was cancelled.</summary>
        public void ThrowIfCancellationRequested()
        {
            if (this.IsCancellationRequested)
            {
                throw new OperationCanceledException(string.Format("Operation {0} was cancelled", this.TransactionId));
            }
        }
    }

    /// <summary>Maps the exceptions of the device model services to FDI response error codes.</summary>
    public static class ErrorCodeExtensions
    {
        private static readonly Dictionary<Type, ErrorCode> _ErrorCodes = new Dictionary<Type, ErrorCode>
        {
            { typeof(InvalidSessionException), ErrorCode.InvalidSession }, { typeof(InvalidInstanceIdException), ErrorCode.InvalidInstanceId },
            { typeof(FdiInvalidNodeException), ErrorCode.InvalidNode }, { typeof(FdiInvalidSubscriptionIdException), ErrorCode.InvalidSubscriptionId },
            { typeof(FdiInvalidStateException), ErrorCode.InvalidState }, { typeof(FdiLockRequiredException), ErrorCode.LockRequired },
            { typeof(FdiAlreadyLockedException), ErrorCode.AlreadyLocked }, { typeof(FdiNothingToDoException), ErrorCode.NothingToDo },
            { typeof(FdiNotSupportedException), ErrorCode.NotSupported }, { typeof(FdiMaxAgeInvalidException), ErrorCode.MaxAgeInvalid },
            { typeof(FdiTooManyOperationsException), ErrorCode.TooManyOperations }, { typeof(EnableCommunicationException), ErrorCode.CommunicationError }
        };

        /// <summary>Gets the error code of an exception, of the fault detail when it is a WCF fault.</summary>
        /// <param name="exception">The exception.</param>
        /// <returns>The error code.</returns>
        public static ErrorCode ToErrorCode(this Exception exception)
        {
            if (exception == null)
            {
                return ErrorCode.None;
            }

            Type type = exception.GetType();
            if (exception is FaultException && type.IsGenericType)
            {
                type = type.GetGenericArguments()[0];
            }

            if (exception is OperationCanceledException)
            {
                return ErrorCode.OperationCancelled;
            }

            if (!(exception is FaultException) && (exception is CommunicationException || exception is TimeoutException || exception is ObjectDisposedException))
            {
                return ErrorCode.ServerNotAvailable;
            }

            ErrorCode code;
            return _ErrorCodes.TryGetValue(type, out code) ? code : ErrorCode.UnexpectedError;
        }

        /// <summary>Gets the FDI exception an error code stands for, the reverse of ToErrorCode; other codes give FdiUnexpectedErrorException.</summary>
        /// <param name="errorCode">The error code.</param>
        /// <param name="message">The message of the exception.</param>
        /// <returns>The exception.</returns>
        public static Exception ToFdiException(this ErrorCode errorCode, string message)
        {
            if (errorCode == ErrorCode.OperationCancelled)
            {
                return new OperationCanceledException(message);
            }

            foreach (var entry in _ErrorCodes)
            {
                if (entry.Value == errorCode && typeof(FdiException).IsAssignableFrom(entry.Key))
                {
                    return (Exception)Activator.CreateInstance(entry.Key, message);
                }
            }

            return new FdiUnexpectedErrorException(message);
        }
    }

    #endregion
}

namespace uFdiDtm.Common.Utility
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;

    /// <summary>Serializes data contracts to XML strings and back, as the DTM and its UI pass them.</summary>
    /// <typeparam name="T">The data contract type.</typeparam>
    public static class DataContractSerializer<T>
    {
        /// <summary>Serializes an object to an XML string.</summary>
        /// <param name="value">The object.</param>
        /// <param name="knownTypes">The types that object members may hold, or null.</param>
        /// <returns>The XML string, or null when the object cannot be serialized.</returns>
        public static string Serialize(T value, IEnumerable<Type> knownTypes = null)
        {
            try
            {
                using (var writer = new StringWriter())
                {
                    using (var xmlWriter = XmlWriter.Create(writer))
                    {
                        new System.Runtime.Serialization.DataContractSerializer(typeof(T), knownTypes).WriteObject(xmlWriter, value);
                    }

                    return writer.ToString();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Deserializes an object from an XML string.</summary>
        /// <param name="xml">The XML string.</param>
        /// <param name="knownTypes">The types that object members may hold, or null.</param>
        /// <returns>The object, or the default of <typeparamref name="T" /> when the string holds none.</returns>
        public static T Deserialize(string xml, IEnumerable<Type> knownTypes = null)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return default(T);
            }

            try
            {
                using (var reader = XmlReader.Create(new StringReader(xml)))
                {
                    return (T)new System.Runtime.Serialization.DataContractSerializer(typeof(T), knownTypes).ReadObject(reader);
                }
            }
            catch (Exception)
            {
                return default(T);
            }
        }
    }
}
