/*
 * Declares the contracts between the UI engine and a separate UIP host process, which talk over a
 * duplex WCF service. The host process calls Connect and Disconnect on the service, and the engine
 * calls the process back through IUipServiceCallbackContract to create a window, show the UIP,
 * activate it, set its trace level, request a close and shut down. UipServiceBase stores the
 * callback channel it gets on Connect, passes it to the RunningUip it serves, and aborts it on
 * Dispose. FaultHandledUipServiceCallbackProxy wraps that channel so that a failing End call
 * surfaces as a UiEngineException.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.ServiceModel;
using Fdi.Ui.Common.Utilities;
using uFDI.Infrastructure.Dtm.Ui;
using uFDI.Infrastructure.Frame;

namespace Fdi.Ui.DefaultUipManager
{
    /// <summary>
    /// Opens and closes the UIPs of a device in the UIP host process.
    /// </summary>
    public interface IUipManager
    {
        IAsyncResult BeginOpenDtmUi(Guid functionId, Context context, TraceEventTypes traceLevel, RegionInfo currentCountry, CultureInfo currentCulture, AsyncCallback asyncCallback, object asyncState);
        /// <summary>
        /// Yields the IUipInfo of the opened UIP; EndOpenDtmUiModal yields nothing.
        /// </summary>
        IUipInfo EndOpenDtmUi(IAsyncResult asyncResult);
        IAsyncResult BeginOpenDtmUiModal(Guid functionId, Context context, TraceEventTypes traceLevel, RegionInfo currentCountry, CultureInfo currentCulture, AsyncCallback asyncCallback, object asyncState);
        void EndOpenDtmUiModal(IAsyncResult asyncResult);
        IAsyncResult BeginCloseDtmUi(InvokeId invokeId, AsyncCallback asyncCallback, object asyncState);
        void EndCloseDtmUi(IAsyncResult asyncResult);
        event EventHandler<UipCreatedEventArgs> UipCreated;
        event UnhandledExceptionEventHandler UnhandledException;
    }

    /// <summary>
    /// What the host gives the UIP manager: the startup information of a UIP function.
    /// </summary>
    public interface IDefaultUipManagerClientSite
    {
        ITrace Trace { get; }
        IAsyncResult BeginGetUipStartupInfo(Guid functionId, AsyncCallback callback, object asyncState);
        UipStartupInfo EndGetUipStartupInfo(IAsyncResult asyncResult);
    }

    public interface IUipServiceHostFactory
    {
        /// <summary>
        /// Makes one service host per running UIP, bound to that UIP's IUipInfo.
        /// </summary>
        UipServiceHostBase CreateServiceHost(IUipInfo uipInfo);
    }

    /// <summary>
    /// The service the UIP host process calls when it has connected and when it goes.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IUipServiceCallbackContract))]
    public interface IUipServiceContract
    {
        /// <summary>
        /// A two-way call, so the host process waits until the engine has taken its callback
        /// channel.
        /// </summary>
        [OperationContract]
        void Connect();

        /// <summary>
        /// One-way: the host process gets no reply, and an exception raised here does not reach it.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Disconnect();
    }

    /// <summary>
    /// What the UIP manager asks of the UIP host process.
    /// </summary>
    public interface IUipServiceCallbackContract
    {
        /// <summary>
        /// With AsyncPattern, each Begin/End pair forms one WCF operation. Country and culture
        /// cross the process boundary as strings, and the host window comes back as a native
        /// handle.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginCreateUipHostWindow(string assemblyPath, string title, bool isModal, string currentCountry, string currentCulture, AsyncCallback callback, object asyncState);
        IntPtr EndCreateUipHostWindow(IAsyncResult asyncResult);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginShowUip(string systemLabel, Context context, TraceEventTypes traceLevel, AsyncCallback callback, object asyncState);
        void EndShowUip(IAsyncResult asyncResult);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginActivate(AsyncCallback callback, object asyncState);
        void EndActivate(IAsyncResult asyncResult);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginSetTraceLevel(TraceEventTypes traceLevel, AsyncCallback callback, object asyncState);
        void EndSetTraceLevel(IAsyncResult asyncResult);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginRequestClose(AsyncCallback callback, object asyncState);
        bool EndRequestClose(IAsyncResult asyncResult);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginShutdown(AsyncCallback callback, object asyncState);
        void EndShutdown(IAsyncResult asyncResult);
    }

    /// <summary>
    /// The UIP service: hands the host process's connection to its running UIP.
    /// </summary>
    public abstract class UipServiceBase : IUipServiceContract, IDisposable
    {
        /// <summary>
        /// Must be a RunningUip, because Connect and Disconnect cast it; any other IUipInfo makes
        /// those calls throw InvalidCastException.
        /// </summary>
        private readonly IUipInfo _uipInfo;
        private IUipServiceCallbackContract _callbackChannel;

        protected UipServiceBase(IUipInfo uipInfo)
        {
            _uipInfo = uipInfo;
        }

        public void Connect()
        {
            // OperationContext.Current is only set during a service call, so the channel is taken
            // here and kept for Dispose.
            _callbackChannel = GetCallbackChannel(OperationContext.Current);
            ((RunningUip)_uipInfo).HostProcessConnectedToUipService(_callbackChannel);
        }

        public void Disconnect() => ((RunningUip)_uipInfo).HostProcessDisconnectingFromUipService();

        /// <summary>
        /// Drops the host process's channel, so that RunningUip can go on to close the service host.
        /// </summary>
        public void Dispose() => (_callbackChannel as ICommunicationObject)?.Abort();

        /// <summary>
        /// Subclasses decide how the typed callback channel is obtained from the operation context.
        /// </summary>
        protected abstract IUipServiceCallbackContract GetCallbackChannel(OperationContext operationContext);
    }

    /// <summary>
    /// Calls the UIP host process; a failing call ends as a UiEngineException.
    /// </summary>
    internal sealed class FaultHandledUipServiceCallbackProxy : IUipServiceCallbackContract
    {
        private readonly IUipServiceCallbackContract _inner;

        internal FaultHandledUipServiceCallbackProxy(IUipServiceCallbackContract inner)
        {
            _inner = inner;
        }

        /// <summary>
        /// Wraps every exception except UiEngineException into UnknownUipServiceError and keeps the
        /// original as the inner exception, so callers catch only one exception type.
        /// </summary>
        private static T End<T>(Func<T> end)
        {
            try
            {
                return end();
            }
            catch (Exception e) when (!(e is UiEngineException))
            {
                throw new UiEngineException(UiEngineErrorCode.UnknownUipServiceError, e);
            }
        }

        /// <summary>
        /// Begin calls are forwarded unwrapped, so an exception thrown synchronously by a Begin
        /// passes through as it is.
        /// </summary>
        public IAsyncResult BeginCreateUipHostWindow(string assemblyPath, string title, bool isModal, string currentCountry, string currentCulture, AsyncCallback callback, object asyncState)
            => _inner.BeginCreateUipHostWindow(assemblyPath, title, isModal, currentCountry, currentCulture, callback, asyncState);
        public IntPtr EndCreateUipHostWindow(IAsyncResult asyncResult) => End(() => _inner.EndCreateUipHostWindow(asyncResult));
        public IAsyncResult BeginShowUip(string systemLabel, Context context, TraceEventTypes traceLevel, AsyncCallback callback, object asyncState)
            => _inner.BeginShowUip(systemLabel, context, traceLevel, callback, asyncState);
        /// <summary>
        /// The constant true only lets a void End call go through End&lt;T&gt;.
        /// </summary>
        public void EndShowUip(IAsyncResult asyncResult) => End(() => { _inner.EndShowUip(asyncResult); return true; });
        public IAsyncResult BeginActivate(AsyncCallback callback, object asyncState) => _inner.BeginActivate(callback, asyncState);
        public void EndActivate(IAsyncResult asyncResult) => End(() => { _inner.EndActivate(asyncResult); return true; });
        public IAsyncResult BeginSetTraceLevel(TraceEventTypes traceLevel, AsyncCallback callback, object asyncState) => _inner.BeginSetTraceLevel(traceLevel, callback, asyncState);
        public void EndSetTraceLevel(IAsyncResult asyncResult) => End(() => { _inner.EndSetTraceLevel(asyncResult); return true; });
        public IAsyncResult BeginRequestClose(AsyncCallback callback, object asyncState) => _inner.BeginRequestClose(callback, asyncState);
        public bool EndRequestClose(IAsyncResult asyncResult) => End(() => _inner.EndRequestClose(asyncResult));
        public IAsyncResult BeginShutdown(AsyncCallback callback, object asyncState) => _inner.BeginShutdown(callback, asyncState);
        public void EndShutdown(IAsyncResult asyncResult) => End(() => { _inner.EndShutdown(asyncResult); return true; });
    }

    /// <summary>
    /// P/Invoke declarations for the .NET runtime's mscoree library.
    /// </summary>
    internal static class Win32
    {
        /// <summary>
        /// Checks an assembly file's strong-name signature: fForceVerification forces the check
        /// even where verification skipping is registered, and pfWasVerified reports whether the
        /// check actually ran. U1 marshals each bool as a single byte.
        /// </summary>
        [DllImport("mscoree.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        internal static extern bool StrongNameSignatureVerificationEx(string wszFilePath, [MarshalAs(UnmanagedType.U1)] bool fForceVerification, [MarshalAs(UnmanagedType.U1)] out bool pfWasVerified);
    }
}
