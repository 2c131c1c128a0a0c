/*
 * Runs one UIP from the open request to its close as a state machine whose state is read and
 * changed on _dispatcher's thread. To open, it asks the client site for startup info, checks the
 * assembly's strong-name signature and opens a service host. It then starts a separate host
 * process from an STA thread and waits, with a one-shot timer, for that process to connect back.
 * Once connected it has the process create and show the window, and reports the outcome through
 * _asyncOpenDtmUiOperation. Asynchronous completions are posted back to _dispatcher with
 * BeginInvoke before they touch _uipState. Closing runs the other way: the close request, the host
 * process disconnecting, unregistering the window, disposing the service instance, closing the
 * service host, and finally invoking the callbacks queued in _uipClosedCallbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Windows.Threading;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFDI.Infrastructure.Dtm.Ui;
using uFDI.Infrastructure.Frame;
using Context = uFDI.Infrastructure.Dtm.Ui.Context;
using Fdi.Ui.Common;
using Fdi.Ui.Common.Utilities;
 
namespace Fdi.Ui.DefaultUipManager
{
    /// <summary>
    /// Each opened UIP has one instance, and the constructor starts the open sequence at once. On
    /// the failure paths it handles itself, and after a finished close, it removes itself from the
    /// UipManager through RemoveRunningUip.
    /// </summary>
    internal class RunningUip : IUipInfo, IRemoteUipWindow
    {
        /// <summary>
        /// StartUipHostProcess picks one of these two executables. A CpuInformation of exactly
        /// "x86" selects the x86 host; any other value, including "X86", null or "x64", selects the
        /// MSIL host, because string == compares ordinally and is case-sensitive.
        /// </summary>
        private const string HOST_EXE_x86 = "uFdi.UipHost.x86.exe";
        private const string HOST_EXE_MSIL = "uFdi.UipHost.MSIL.exe";

        /// <summary>
        /// Set in ServiceHostOpenFinishedOnDispatcher. It is the STA thread on which
        /// StartUipHostProcess launches the host process.
        /// </summary>
        private Thread _thread;

        /// <summary>
        /// The caller's open operation, completed either with this instance or with a failure. A
        /// non-modal open completes as soon as the UIP becomes operational. A modal open completes
        /// only in SereviceHostCloseFinished, after the window has closed and the service host is
        /// shut down.
        /// </summary>
        private readonly ManualAsyncResult<IUipInfo> _asyncOpenDtmUiOperation;

        private readonly Guid _functionId;

        private readonly InvokeId _invokeId;

        private readonly Context _context;

        private readonly CultureInfo _currentCulture;

        private readonly RegionInfo _currentCountry;

        private readonly Dispatcher _dispatcher;

        private readonly UipManager _uipManager;

        /// <summary>
        /// Sent to the host with BeginShowUip. While the UIP is operational, SetTraceLevel also
        /// forwards every later change.
        /// </summary>
        private TraceEventTypes _traceLevel;

        /// <summary>
        /// The coarse public status. It is derived from _uipState by UipStatusFromUipState and
        /// changes only through the State setter.
        /// </summary>
        private UipStatus _uipStatus;

        /// <summary>
        /// The fine-grained lifecycle state. Transitions go through the Enter*State methods, which
        /// check the prior state before assigning State.
        /// </summary>
        private UipState _uipState;

        private UipStartupInfo _uipStartupInfo;

        /// <summary>
        /// Not readonly because EnterUipStartupInfoReceivedState ORs in RequiresModalUi. Startup
        /// info can therefore turn a non-modal request into a modal one, but never the reverse.
        /// </summary>
        private bool _isModal;

        /// <summary>
        /// Null until EnterUipServiceListeningState stores the opened host. The closing paths rely
        /// on it being set before the host process starts.
        /// </summary>
        private UipServiceHostBase _serviceHost;

        /// <summary>
        /// Filled from EndCreateUipHostWindow and reset to IntPtr.Zero once the service host has
        /// closed, either after a failure or after a normal close.
        /// </summary>
        private IntPtr _uipWindowHandle = IntPtr.Zero;

        private Process _uipHostProcess;

        /// <summary>
        /// Set when the host process connects, wrapped in FaultHandledUipServiceCallbackProxy.
        /// Every later call into the host process goes through it: create window, show, close,
        /// shutdown and set trace level.
        /// </summary>
        private IUipServiceCallbackContract _uipServiceCallbackProxy;

        /// <summary>
        /// Stops a second BeginRequestClose while one is pending. It is set only after
        /// BeginRequestClose returns, and cleared by InvokeRegisteredClosedFinishedCallbacks.
        /// </summary>
        private bool _closeRequested;

        /// <summary>
        /// Callbacks that wait for a close outcome; a null argument means success. The list is used
        /// only from code that runs on _dispatcher, and it is emptied each time its callbacks are
        /// invoked.
        /// </summary>
        private readonly List<Action<Exception>> _uipClosedCallbacks;

        /// <summary>
        /// A one-shot timer armed after the host process starts. It is disposed either when the
        /// host process connects or when the timer fires, whichever comes first on the dispatcher.
        /// </summary>
        private Timer _uipHostProcessConnectTimeoutTimer;

        public RunningUip(
            ManualAsyncResult<IUipInfo> asyncOpenDtmUiOperation,
            Guid functionId,
            InvokeId invokeId,
            Context context,
            RegionInfo currentCourtry,
            CultureInfo currentCulture,
            TraceEventTypes initialTraceLevel,
            bool isModal,
            UipManager uipManager,
            Dispatcher dispatcher)
        {
            _asyncOpenDtmUiOperation = asyncOpenDtmUiOperation;
            _functionId = functionId;
            _invokeId = invokeId;
            _context = context;
            _currentCountry = currentCourtry;
            _currentCulture = currentCulture;
            _isModal = isModal;
            _uipManager = uipManager;
            _dispatcher = dispatcher;
            _traceLevel = initialTraceLevel;
            // _uipState already defaults to None, so this assignment meets the equality check in
            // the State setter and raises no StatusChanged.
            State = UipState.None;
            _closeRequested = false;
            _uipClosedCallbacks = new List<Action<Exception>>();
            // Listeners are told before startup info exists, so at this point Title returns
            // String.Empty and DeviceAccess returns null.
            _uipManager.RaiseUipCreatedEvent(this);
            StartUip();
        }

        public RegionInfo CurrentCountry
        {
            get { return _currentCountry; }
        }

        public CultureInfo CurrentCulture
        {
            get { return _currentCulture; }
        }

        public IUipServiceCallbackContract UipServiceCallbackProxy
        {
            get { return _uipServiceCallbackProxy; }
        }

        public UipStartupInfo UipStartupInfo
        {
            get { return _uipStartupInfo; }
        }

        public UipManager UipManager
        {
            get { return _uipManager; }
        }

        public Dispatcher Dispatcher
        {
            get { return _dispatcher; }
        }

        /// <summary>
        /// Only the synchronous begin call is guarded here. Errors from the asynchronous part show
        /// up in EndGetUipStartupInfo inside GetUipStartupInfoFinishedOnDispatcher. On a
        /// synchronous failure the state is still None, which EnterUipServiceClosedState allows.
        /// </summary>
        private void StartUip()
        {
            try
            {
                _uipManager.DefaultUipManagerClientSite.BeginGetUipStartupInfo(
                    _functionId,
                    asyncResult =>
                    {
                        // Don't use _asyncOpenDtmUiOperation id AsyncCallback will be stating a
                        // different thread then _asyncOpenDtmUiOperation which will trigger
                        // exceptions when validating the thread which completed the operation.
                        // To avoid it, make sure we complete the operation on the same dispatcher.
                        _dispatcher.BeginInvoke(
                            new Action(
                                () => GetUipStartupInfoFinishedOnDispatcher(asyncResult)));
                    },
                    null);
            }
            catch (Exception ex)
            {
                TraceError("Failed to get UIP startup information. Exception: " + ex.Message);
                EnterUipServiceClosedState();
                _uipManager.RemoveRunningUip(this);
                _asyncOpenDtmUiOperation.ReportFailure(
                    new UiEngineException(UiEngineErrorCode.UIPConstructionError, ex));
            }
        }

        /// <summary>
        /// Runs on the dispatcher in three stages, each with its own try block and error code.
        /// Fetching the startup info fails with UIPConstructionError, the signature check with
        /// UipNotFound, and opening the service host with HostUipServiceError. A null startup info
        /// is reported as UIPConstructionError without a state change.
        /// </summary>
        private void GetUipStartupInfoFinishedOnDispatcher(IAsyncResult getUipStartupInfoAsyncResult)
        {
            UipStartupInfo uipStartupInfo;
            try
            {
                uipStartupInfo =
                    _uipManager.DefaultUipManagerClientSite.EndGetUipStartupInfo(
                        getUipStartupInfoAsyncResult);

                if (uipStartupInfo == null)
                {
                    _uipManager.RemoveRunningUip(this);
                    _asyncOpenDtmUiOperation.ReportFailure(
                        new UiEngineException(UiEngineErrorCode.UIPConstructionError));
                    return;
                }
            }
            catch (Exception ex)
            {
                TraceError("Failed to get UIP startup information. Exception: " + ex.Message);
                EnterUipServiceClosedState();
                _uipManager.RemoveRunningUip(this);
                _asyncOpenDtmUiOperation.ReportFailure(
                    new UiEngineException(UiEngineErrorCode.UIPConstructionError, ex));
                return;
            }

            try
            {
                // Advancing the state here stores _uipStartupInfo and merges RequiresModalUi into
                // _isModal. EnsureExpectedState throws if the state is not None, which lands in
                // the UipNotFound catch below.
                EnterUipStartupInfoReceivedState(uipStartupInfo);

                bool wasVerified;
                // The second argument is false, so verification is not forced. The open stops only
                // when verification actually ran (wasVerified true) and reported an invalid
                // signature. When wasVerified comes back false, the open continues whatever the
                // return value.
                bool isSignatureValid = Win32.StrongNameSignatureVerificationEx(
                    uipStartupInfo.AssemblyPath,
                    false,
                    out wasVerified);
                if (wasVerified && !isSignatureValid)
                {
                    _uipManager.RemoveRunningUip(this);
                    _asyncOpenDtmUiOperation.ReportFailure(
                        new UiEngineException(
                            UiEngineErrorCode.UipNotFound,
                            new Exception("UIP assembly was not found or signature verification failed")));
                    return;
                }
            }
            catch (Exception ex)
            {
                EnterUipServiceClosedState();
                _uipManager.RemoveRunningUip(this);
                _asyncOpenDtmUiOperation.ReportFailure(
                    new UiEngineException(UiEngineErrorCode.UipNotFound, ex));
                return;
            }

            try
            {
                // Uses the host-supplied factory when HostingSettings and its
                // UipServiceHostFactory are both present. Otherwise it falls back to the shared
                // UipServiceHostFactory.Instance.
                IUipServiceHostFactory uipServiceHostFactory =
                    _uipManager.HostingSettings == null
                    || _uipManager.HostingSettings.UipServiceHostFactory == null
                        ? UipServiceHostFactory.Instance
                        : _uipManager.HostingSettings.UipServiceHostFactory;

                UipServiceHostBase serviceHost =
                    uipServiceHostFactory.CreateServiceHost(this);
                // The open callback may run on any thread, so ServiceHostOpenFinished only posts
                // to the dispatcher. serviceHost is passed through the closure because
                // _serviceHost is not assigned until the open succeeds.
                serviceHost.BeginOpen(ar => ServiceHostOpenFinished(ar, serviceHost), null);
            }
            catch (Exception ex)
            {
                TraceError("Failed to host UIP service. Exception: " + ex.Message);
                EnterUipServiceClosedState();
                _uipManager.RemoveRunningUip(this);
                _asyncOpenDtmUiOperation.ReportFailure(
                    new UiEngineException(UiEngineErrorCode.HostUipServiceError, ex));
            }
        }

        /// <summary>
        /// Hops from the service host's completion thread onto the dispatcher so that the state
        /// change happens there.
        /// </summary>
        private void ServiceHostOpenFinished(IAsyncResult asyncResult, UipServiceHostBase serviceHost)
        {
            _dispatcher.BeginInvoke(
                new Action(() => ServiceHostOpenFinishedOnDispatcher(asyncResult, serviceHost)));
        }

        /// <summary>
        /// EndOpen rethrows an open failure. On success the host is stored and the state becomes
        /// UipServiceListening before the process thread starts, which EnterHostProcessStartedState
        /// later requires.
        /// </summary>
        private void ServiceHostOpenFinishedOnDispatcher(IAsyncResult asyncResult, UipServiceHostBase serviceHost)
        {
            try
            {
                serviceHost.EndOpen(asyncResult);
                EnterUipServiceListeningState(serviceHost);
            }
            catch (Exception ex)
            {
                TraceError("Failed to host UIP service. Exception: " + ex.Message);
                EnterUipServiceClosedState();
                _uipManager.RemoveRunningUip(this);
                _asyncOpenDtmUiOperation.ReportFailure(
                    new UiEngineException(UiEngineErrorCode.HostUipServiceError, ex));
                return;
            }

            // Start uip host process on a separate STA thread. This is to avoid following scenario:
            // __________________________________________________________________
            // Device Tool on uFDI try opening UIP on STA thread. UIP calls
            // ViewModel.Execute() from Dipatcher.Invoke.Since, clt  of ViewModel
            // executes on same STA thread Command execution does not happen async on a
            // separate thread. ViewModel.Execute tries to  invoke Device communication
            // method(f.e ReadFromDevice) on same  STA thread where Device Tool is running
            // on. Call  is marshalled to Device Tool. Device Tool has also open connection on same STA.
            // Call dead locks since Dipatcher.Invoke is blocked, thus  unable to process
            // Device communication call.
            _thread = new Thread(
                () => { StartUipHostProcess(serviceHost.UipServiceContractUri); });
            // The apartment state has to be set before Start. Once the thread is running, setting
            // it throws.
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }

        /// <summary>
        /// Runs on the STA thread, not on the dispatcher, so the only state change happens in the
        /// action posted at the end. The command line is the service URI, a space, and the
        /// application user model id from HostingSettings.
        /// </summary>
        private void StartUipHostProcess(Uri uipServiceContractUri)
        {
            string uipHostApplicationUserModelId = _uipManager.HostingSettings.UipHostApplicationUserModelId;

            // Looks up the host property whose key is LocalClientDataPathKey. When no property has
            // that key, `?.Value` gives null and the process gets no explicit working directory.
            var localDataPath = _uipStartupInfo.HostProperties.FirstOrDefault(x => x.Key == UipStartupInfo.LocalClientDataPathKey)?.Value;

            string uipHostExe = UipStartupInfo.CpuInformation == "x86" ? HOST_EXE_x86 : HOST_EXE_MSIL;
            // The host executable must sit in the same directory as the currently executing
            // assembly's file.
            var uipHostExeFullPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), uipHostExe);

            var startInfo = new ProcessStartInfo
            {
                FileName = uipHostExeFullPath,
                Arguments = uipServiceContractUri + " " + uipHostApplicationUserModelId,
                WorkingDirectory = localDataPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                Verb = "runas"
            };

            try
            {
                _uipHostProcess = Process.Start(startInfo);

            }
            catch (Exception ex)
            {
                // Unwraps one level of InnerException, when present, so that the reported and
                // traced cause is the underlying error.
                var innerException = ex.InnerException == null ? ex : ex.InnerException;
                var uiEngineException = new UiEngineException(UiEngineErrorCode.HostProcessStartError, innerException);
                TraceError("Failed to start UIP host process: " + innerException.Message);
                // Called from the STA thread. _serviceHost is already set because the state
                // reached UipServiceListening before this thread started, so the host can be
                // closed.
                DisposeServiceInstanceAndCloseServiceHostAfterFailure(uiEngineException);
                return;
            }

            // Invoke so that _uipState is not updated from multiple threads
            _dispatcher.BeginInvoke(
                new Action(
                    () =>
                    {
                        // Moving to HostProcessStarted before arming the timer guarantees that the
                        // timeout check in UipHostProcessConnectTimeoutElapsed sees the started
                        // state.
                        EnterHostProcessStartedState(_uipHostProcess);
                        // A period of Timeout.Infinite makes the timer fire once. For example, a
                        // setting of 30000 fires once 30 seconds later, unless
                        // HostProcessConnectedToUipServiceOnDispatcher disposes the timer first.
                        _uipHostProcessConnectTimeoutTimer = new Timer(
                            UipHostProcessConnectTimeoutElapsed,
                            null,
                            _uipManager.HostingSettings.UipHostProcessInitializeTimeoutInMs,
                            Timeout.Infinite);
                    }));
        }

        /// <summary>
        /// The timer callback runs on a thread-pool thread, so the work is posted to the
        /// dispatcher. If the host process connected first, the state is past HostProcessStarted
        /// and nothing happens.
        /// </summary>
        private void UipHostProcessConnectTimeoutElapsed(object o)
        {
            _dispatcher.BeginInvoke(
                new Action(
                    () =>
                    {
                        if (_uipState != UipState.HostProcessStarted)
                        {
                            // Race? Somebody already noted that host process connected,
                            // or error occured. Do nothing.
                            return;
                        }

                        _uipHostProcessConnectTimeoutTimer.Dispose();
                        _uipHostProcessConnectTimeoutTimer = null;

                        EnterHostProcessConnectTimeoutState();
                        try
                        {
                            // Kill can throw, for example when the process has already exited. The
                            // error is traced and teardown continues with Dispose and the service
                            // host close.
                            _uipHostProcess.Kill();
                        }
                        catch (Exception ex)
                        {
                            TraceError("Failed to end UIP host process after connect timeout. Exception: " + ex.Message);
                        }

                        _uipHostProcess.Dispose();
                        UiEngineException timeoutException = new UiEngineException(
                            UiEngineErrorCode.HostProcessInitializeTimeoutError);
                        // This ends in ServiceHostClosedAfterFailure, which moves to
                        // UipServiceClosed. That state is allowed from HostProcessConnectTimeout.
                        DisposeServiceInstanceAndCloseServiceHostAfterFailure(timeoutException);
                    }));
        }

        /// <summary>
        /// Disposes the service singleton first and begins closing the service host only from the
        /// disposal continuation. The exception passed in travels through the closures and is what
        /// the open operation finally reports. The catch covers a throw out of that chain, such as
        /// BeginClose failing.
        /// </summary>
        private void DisposeServiceInstanceAndCloseServiceHostAfterFailure(Exception exception)
        {
            try
            {
                DisposeServiceObject(
                    () =>
                    {
                        _serviceHost.BeginClose(
                            ar => ServiceHostClosedAfterFailure(ar, exception),
                            null);
                    });
            }
            catch (Exception ex)
            {
                UipDoomed(ex);
                _uipManager.RemoveRunningUip(this);
                _asyncOpenDtmUiOperation.ReportFailure(exception);
            }
        }

        /// <summary>
        /// The finally block guarantees cleanup even when EndClose throws: the handle is cleared,
        /// the UIP is removed and the open failure is reported. If EndClose fails, UipDoomed sets
        /// Doomed first. EnterUipServiceClosedState allows Doomed, so the state ends as
        /// UipServiceClosed either way.
        /// </summary>
        private void ServiceHostClosedAfterFailure(IAsyncResult asyncResult, Exception ex)
        {
            _dispatcher.BeginInvoke(
                new Action(
                    () =>
                    {
                        try
                        {
                            UipServiceHost.EndClose(asyncResult);
                        }
                        catch (Exception e)
                        {
                            UipDoomed(e);
                        }
                        finally
                        {
                            _uipWindowHandle = IntPtr.Zero;
                            _uipManager.RemoveRunningUip(this);
                            _asyncOpenDtmUiOperation.ReportFailure(ex);
                            EnterUipServiceClosedState();
                        }
                    }));
        }

        /// <summary>
        /// Called when the host process connects to the service. Unlike the other hops, it uses the
        /// synchronous Invoke, so an exception thrown on the dispatcher reaches the caller of this
        /// method. That happens for a connection after the timeout, or when the proxy cannot be
        /// accepted.
        /// </summary>
        internal void HostProcessConnectedToUipService(IUipServiceCallbackContract uipServiceCallbackProxy)
        {
            // Invoke so that _uipState is not updated from multiple threads
            _dispatcher.Invoke(
                new Action(
                    () => HostProcessConnectedToUipServiceOnDispatcher(uipServiceCallbackProxy)));
        }

        /// <summary>
        /// The timer is disposed before the state check so that it cannot fire once the connection
        /// has been handled.
        /// </summary>
        private void HostProcessConnectedToUipServiceOnDispatcher(IUipServiceCallbackContract uipServiceCallbackProxy)
        {
            if (_uipHostProcessConnectTimeoutTimer != null)
            {
                _uipHostProcessConnectTimeoutTimer.Dispose();
                _uipHostProcessConnectTimeoutTimer = null;
            }

            // The timeout path sets HostProcessConnectTimeout before killing the process, so a
            // connection that arrives afterwards is refused here.
            if (_uipState == UipState.HostProcessConnectTimeout)
            {
                // Race? Already noted there was timeout.
                throw new UiEngineException(UiEngineErrorCode.HostProcessInitializeTimeoutError);
            }

            try
            {
                EnterHostProcessConnectedToUipServiceState(uipServiceCallbackProxy);
            }
            catch (UiEngineException ex)
            {
                DisposeServiceInstanceAndCloseServiceHostAfterFailure(ex);
                throw;
            }

            CreateUipHostWindowAndShowUip();
        }

        /// <summary>
        /// Sends the assembly path, title and modal flag, plus the names that RegionInfo.ToString
        /// and CultureInfo.ToString return, such as "US" and "en-US". The create call is
        /// asynchronous, and its completion continues in UipHostWindowCreationCompleted.
        /// </summary>
        private void CreateUipHostWindowAndShowUip()
        {
            try
            {
                _uipServiceCallbackProxy.BeginCreateUipHostWindow(
                    _uipStartupInfo.AssemblyPath,
                    _uipStartupInfo.Title,
                    _isModal,
                    _currentCountry.ToString(),
                    _currentCulture.ToString(),
                    UipHostWindowCreationCompleted,
                    null);
            }
            catch (Exception ex)
            {
                // A synchronous failure marks the UIP doomed before teardown. Doomed is an allowed
                // prior state for EnterUipServiceClosedState at the end of that teardown.
                UipDoomed(ex);
                DisposeServiceInstanceAndCloseServiceHostAfterFailure(ex);
            }
        }

        private void UipHostWindowCreationCompleted(IAsyncResult ar)
        {
            _dispatcher.BeginInvoke(
                new Action(() => UipHostWindowCreationCompletedOnDispatcher(ar)));
        }

        /// <summary>
        /// Only a UiEngineException from EndCreateUipHostWindow is handled here. In that case the
        /// state stays HostProcessConnectedToUipService and the open is failed before the host
        /// process is told to shut down.
        /// </summary>
        private void UipHostWindowCreationCompletedOnDispatcher(IAsyncResult ar)
        {
            try
            {
                _uipWindowHandle = _uipServiceCallbackProxy.EndCreateUipHostWindow(ar);
            }
            catch (UiEngineException ex)
            {
                TraceError("Failed to create UIP host window. Exception: " + ex.Message);
                _asyncOpenDtmUiOperation.ReportFailure(ex);

                // Shutdown process to terminate the UIP
                ShutdownUipHostProcess(() => { });
                // The open is already reported as failed, so the empty continuation leaves nothing
                // to do after the shutdown call finishes.
                return;
            }

            // The window reaches UipHostWindowCreated and is registered with the window factory
            // before it is shown, so ShowUip runs only from OnUipWindowRegistered.
            EnterUipHostWindowCreatedState();

            // Run continuation after all mouse and keyboard input delievered to window
            // get processed.
            RegisterUipWindowWithWindowFactory(OnUipWindowRegistered);
        }

        /// <summary>
        /// The continuation gets null on success and the exception on failure. For an asynchronous
        /// completion it runs on the dispatcher. For a synchronous failure of BeginUipWindowOpened
        /// it runs directly on the calling thread.
        /// </summary>
        private void RegisterUipWindowWithWindowFactory(Action<Exception> continuation)
        {
            try
            {
                _uipManager.WindowFactory.BeginUipWindowOpened(
                    this,
                    ar =>
                    {
                        // Delegate all input events are furst to be processed. Thats the only
                        // way to schedule some action when all input events delegated to window
                        // are processed.
                        _dispatcher.BeginInvoke(
                            new Action(
                                () =>
                                {
                                    try
                                    {
                                        _uipManager.WindowFactory.EndUipWindowOpened(ar);
                                        continuation(null);
                                    }
                                    catch (Exception ex)
                                    {
                                        continuation(ex);
                                    }
                                }));
                    },
                    null);
            }
            catch (Exception ex)
            {
                continuation(ex);
            }
        }

        /// <summary>
        /// A registration error shuts the host process down and fails the open, unless the open is
        /// already complete. A disconnect can be posted while registration is pending, so the state
        /// is checked again before the window is shown.
        /// </summary>
        private void OnUipWindowRegistered(Exception ex)
        {
            if (ex != null)
            {
                // Shutdown process to terminate the UIP
                ShutdownUipHostProcess(
                    () =>
                        {
                            // The IsCompleted guard stops a second report when the open was
                            // already completed or failed on another path.
                            if (!_asyncOpenDtmUiOperation.IsCompleted)
                            {
                                _asyncOpenDtmUiOperation.ReportFailure(
                                    new UiEngineException(
                                        UiEngineErrorCode.UipReportedExceptionWhileWaitingForUipOpening,
                                        ex));
                            }
                        });
                return;
            }

            if (_uipState == UipState.HostProcessDisconnectingFromUipService
                || _uipState == UipState.HostProcessDisconnectedFromUipService
                || _uipState == UipState.UipServiceClosed)
            {
                // Race. Uip closed/host process disconnected/disconnecting, it is too late
                UiEngineException uiEngineException =
                    new UiEngineException(UiEngineErrorCode.UipClosedBeforeCompletingOpen);
                UnregisterUipWindowFromWindowFactoryAndReportCompletionOnUipOpeningFailed(
                    uiEngineException);
                return;
            }

            ShowUip();
        }

        /// <summary>
        /// Sends the system label, the context and the current _traceLevel. A synchronous failure
        /// unregisters the window and reports UipReportedExceptionWhileWaitingForUipOpening. The
        /// original exception is only traced, not attached.
        /// </summary>
        private void ShowUip()
        {
            try
            {
                _uipServiceCallbackProxy.BeginShowUip(
                    _uipStartupInfo.SystemLabel,
                    _context,
                    _traceLevel,
                    ShowUipCompleted,
                    null);
            }
            catch (Exception ex)
            {
                TraceError("Failed to show UIP. Exception: " + ex.Message);

                UiEngineException uiEngineException =
                    new UiEngineException(UiEngineErrorCode.UipReportedExceptionWhileWaitingForUipOpening);
                UnregisterUipWindowFromWindowFactoryAndReportCompletionOnUipOpeningFailed(
                    uiEngineException);
            }
        }

        private void ShowUipCompleted(IAsyncResult ar)
        {
            _dispatcher.BeginInvoke(new Action(() => ShowUipCompletedOnDispatcher(ar)));
        }

        /// <summary>
        /// After EndShowUip the disconnect race is checked once more before the state becomes
        /// UipOperatinal. A modal UIP's open stays pending until the close finishes in
        /// SereviceHostCloseFinished.
        /// </summary>
        private void ShowUipCompletedOnDispatcher(IAsyncResult ar)
        {
            try
            {
                _uipServiceCallbackProxy.EndShowUip(ar);
            }
            catch (UiEngineException ex)
            {
                TraceError("Failed to show UIP. Exception: " + ex.Message);
                UnregisterUipWindowFromWindowFactoryAndReportCompletionOnUipOpeningFailed(ex);
                return;
            }

            if (_uipState == UipState.HostProcessDisconnectingFromUipService
                || _uipState == UipState.HostProcessDisconnectedFromUipService
                || _uipState == UipState.UipServiceClosed)
            {
                // Race. Uip closed/host process disconnected/disconnecting, it is too late
                UiEngineException uiEngineException =
                    new UiEngineException(UiEngineErrorCode.UipClosedBeforeCompletingOpen);
                UnregisterUipWindowFromWindowFactoryAndReportCompletionOnUipOpeningFailed(
                    uiEngineException);
                return;
            }

            EnterUipOperationalState();

            if (!_isModal)
            {
                _asyncOpenDtmUiOperation.ReportCompletion(this);
            }
        }

        /// <summary>
        /// The unregister error passed to the continuation is ignored. Only the given exception is
        /// reported, and only if the open has not already completed.
        /// </summary>
        private void UnregisterUipWindowFromWindowFactoryAndReportCompletionOnUipOpeningFailed(UiEngineException exception)
        {
            UnregisterUipWindowFromWindowFactory(
                ex =>
                {
                    if (!_asyncOpenDtmUiOperation.IsCompleted)
                    {
                        _asyncOpenDtmUiOperation.ReportFailure(exception);
                    }
                });
        }

        /// <summary>
        /// The closing mirror of RegisterUipWindowWithWindowFactory, with the same rules for where
        /// the continuation runs and what it receives.
        /// </summary>
        private void UnregisterUipWindowFromWindowFactory(Action<Exception> continuation)
        {
            try
            {
                _uipManager.WindowFactory.BeginUipWindowClosed(
                    this,
                    ar =>
                        {
                            _dispatcher.BeginInvoke(
                                new Action(
                                    () =>
                                    {
                                        try
                                        {
                                            _uipManager.WindowFactory.EndUipWindowClosed(ar);
                                            continuation(null);
                                        }
                                        catch (Exception ex)
                                        {
                                            continuation(ex);
                                        }
                                    }));
                        },
                    null);
            }
            catch (Exception ex)
            {
                continuation(ex);
            }
        }

        /// <summary>
        /// Posted to the dispatcher. A UIP that is already doomed, disconnecting, disconnected or
        /// closed is ignored, so repeated notifications start teardown only once. This includes a
        /// notification after a crash already handled by UipHostProcessOnExited. The null argument
        /// marks a normal close.
        /// </summary>
        internal void HostProcessDisconnectingFromUipService()
        {
            _dispatcher.BeginInvoke(
                new Action(
                    () =>
                    {
                        if (_uipState == UipState.Doomed
                            || _uipState == UipState.HostProcessDisconnectingFromUipService
                            || _uipState == UipState.HostProcessDisconnectedFromUipService
                            || _uipState == UipState.UipServiceClosed)
                        {
                            return;
                        }

                        HandleHostProcessDisonnectingOnDispatcher(null);
                    }));
        }

        /// <summary>
        /// The argument is null for a normal disconnect or a crash exception from
        /// UipHostProcessOnExited. It is passed on to the modal open result and the close
        /// callbacks. The Exited handler is detached first, so that a process exit during teardown
        /// does not start a second teardown.
        /// </summary>
        private void HandleHostProcessDisonnectingOnDispatcher(UiEngineException uiEngineException)
        {
            try
            {
                // No point of handling exit event now as there will be no notification
                // for uip host process closing as the host process is itself disconnecting
                _uipHostProcess.Exited -= UipHostProcessOnExited;

                // Read before the state change, because
                // EnterHostProcessDisconnectingFromUipServiceState overwrites _uipState. Only an
                // operational UIP has its window unregistered before the service is disposed.
                bool isUipOperational = _uipState == UipState.UipOperatinal;

                EnterHostProcessDisconnectingFromUipServiceState();

                if (isUipOperational)
                {
                    UnregisterUipWindowFromWindowFactory(
                        ex =>
                            {
                                // The unregister error is dropped. Disposal and the host close go
                                // ahead even if the window factory failed.
                                DisposeServiceInstanceAndCloseServiceHostOnDispatcher(uiEngineException);
                            });
                }
                else
                {
                    DisposeServiceInstanceAndCloseServiceHostOnDispatcher(uiEngineException);
                }
            }
            catch (Exception ex1)
            {
                TraceError("Error occured while disconnecting host process from uip service. Exception:" + ex1.Message);
                DisposeServiceInstanceAndCloseServiceHostOnDispatcher(uiEngineException);
            }
        }

        /// <summary>
        /// Posted to the dispatcher again, so it runs after the actions already queued there. The
        /// state must be HostProcessDisconnectingFromUipService, otherwise the catch dooms the UIP,
        /// removes it and hands the error to the close callbacks.
        /// </summary>
        private void DisposeServiceInstanceAndCloseServiceHostOnDispatcher(
            UiEngineException uiEngineException)
        {
            _dispatcher.BeginInvoke(
                new Action(
                    () =>
                        {
                            try
                            {
                                EnterHostProcessDisconnectedFromUipServiceState();

                                // Dispose service instance and close service host when
                                // after all mouse and keyboard input delievered to window
                                // get processed.

                                // Dispose uip service instance.
                                DisposeServiceObject(
                                    () =>
                                    {
                                        // The host is closed only after the service instance has
                                        // finished uninitializing, and the completion is handled
                                        // in SereviceHostCloseFinished.
                                        _serviceHost.BeginClose(
                                            ar =>
                                            SereviceHostCloseFinished(ar, uiEngineException), null);
                                    });
                            }
                            catch (Exception ex)
                            {
                                UipDoomed(ex);
                                _uipManager.RemoveRunningUip(this);
                                InvokeRegisteredClosedFinishedCallbacks(ex);
                            }
                        }));
        }

        /// <summary>
        /// The last step of a close. Callbacks receive uiEngineException if it is set, otherwise
        /// EndClose's exception, otherwise null. For example, a crash passes
        /// UipCrashedUnexpectedly: a modal open fails with it, and the callback registered in
        /// UipHostProcessOnExited raises UipCrashed. If EndClose throws, the state stays Doomed
        /// instead of becoming UipServiceClosed.
        /// </summary>
        private void SereviceHostCloseFinished(IAsyncResult ar, UiEngineException uiEngineException)
        {
            _dispatcher.BeginInvoke(
                new Action(
                    () =>
        {
            Exception ex1 = null;
            try
            {
                _serviceHost.EndClose(ar);
                EnterUipServiceClosedState();
            }
            catch (Exception ex)
            {
                UipDoomed(ex);
                ex1 = ex;
            }

            // A modal open completes here, and only if no earlier path already completed it:
            // success if no exception came with the disconnect, failure otherwise.
            if (_isModal && !_asyncOpenDtmUiOperation.IsCompleted)
            {
                if (uiEngineException != null)
                {
                    _asyncOpenDtmUiOperation.ReportFailure(uiEngineException);
                }
                else
                {
                    _asyncOpenDtmUiOperation.ReportCompletion(this);
                }
            }

            _uipHostProcess.Dispose();
            _uipWindowHandle = IntPtr.Zero;
            _uipManager.RemoveRunningUip(this);
            InvokeRegisteredClosedFinishedCallbacks(uiEngineException ?? ex1);
        }));
        }

        /// <summary>
        /// The continuation runs whether BeginShutdown throws, EndShutdown throws or both succeed.
        /// Errors are only traced.
        /// </summary>
        private void ShutdownUipHostProcess(Action continuation)
        {
            try
            {
                _uipServiceCallbackProxy.BeginShutdown(
                    (ar) =>
                    {
                        // Dont use _uipServiceCallbackProxy directly here as the AsyncCallback
                        // can be called in different thread then _uipServiceCallbackProxy which
                        // may cause fault(Acquire lock twice)
                        _dispatcher.BeginInvoke(
                            new Action(
                                () =>
                                {
                                    try
                                    {
                                        _uipServiceCallbackProxy.EndShutdown(ar);
                                    }
                                    catch (Exception ex1)
                                    {
                                        TraceError(
                                            "Error while shutting down UIP. Exception: "
                                            + ex1.Message);
                                    }

                                    continuation();
                                }));
                    },
                    null);
            }
            catch (Exception ex)
            {
                TraceError("Error while shutting down UIP. Exception: " + ex.Message);
                continuation();
            }
        }

        /// <summary>
        /// Prefers IAsyncUninitialization and continues from its callback, which receives an error
        /// or null. Otherwise, an IDisposable singleton is disposed synchronously and the
        /// continuation runs right after. If anything throws, the error is traced and the
        /// continuation still runs.
        /// </summary>
        private void DisposeServiceObject(Action continuation)
        {
            try
            {
                IAsyncUninitialization disposable =
                    _serviceHost.SingletonInstance as IAsyncUninitialization;
                if (disposable != null)
                {
                    disposable.Uninitialize(
                        ex =>
                            {
                                if (ex != null)
                                {
                                    TraceError(
                                        "Error occured while disposing UIP service instance. Exception details: " + ex.Message);
                                }

                                continuation();
                            });
                }
                else
                {
                    IDisposable disposable1 = _serviceHost.SingletonInstance as IDisposable;
                    if (disposable1 != null)
                    {
                        disposable1.Dispose();
                        continuation();
                    }
                }
            }
            catch (Exception ex)
            {
                TraceError(
                    "Error occured while disposing UIP service instance. Exception details: " + ex.Message);
                continuation();
            }
        }

        /// <summary>
        /// Raises the manager's unhandled-exception event, traces and enters Doomed without
        /// checking the prior state. Once doomed, HostProcessDisconnectingFromUipService ignores
        /// notifications and BeginClose only queues callbacks.
        /// </summary>
        internal void UipDoomed(Exception ex)
        {
            _uipManager.RaiseUnhandledExceptionEvent(ex);
            TraceError(ex.Message);
            EnterDoomedState();
        }

        /// <summary>
        /// The result is created at once and the decision is posted to the dispatcher, so this can
        /// be called from any thread. On success the result completes with false. A UIP that has
        /// not reached UipOperatinal, including one that timed out while connecting, fails with
        /// "Uip not yet operational".
        /// </summary>
        public IAsyncResult BeginClose(AsyncCallback callback, object asyncState)
        {
            var asyncResult = new ManualAsyncResult<bool>(callback, asyncState);

            _dispatcher.BeginInvoke(
                new Action(
                    () =>
                        {
                            switch (_uipState)
                            {
                                case UipState.UipOperatinal:
                                    // Registering before RequestClose matters: a synchronous
                                    // failure inside RequestClose invokes the callbacks
                                    // immediately, and this caller must be among them.
                                    RegisterClosedCallback(
                                        ex => ReportCompletionOrFailure(asyncResult, ex));
                                    // A second BeginClose while a request is pending only adds its
                                    // callback, so every waiting caller receives the same outcome.
                                    if (!_closeRequested)
                                    {
                                        RequestClose();
                                    }

                                    // else UIP is already closing
                                    break;
                                case UipState.HostProcessDisconnectingFromUipService:
                                case UipState.HostProcessDisconnectedFromUipService:
                                case UipState.Doomed:
                                    RegisterClosedCallback(
                                        ex => ReportCompletionOrFailure(asyncResult, ex));
                                    break;
                                // A fully closed UIP fails the close at once, because nothing
                                // would ever invoke a callback queued now.
                                case UipState.UipServiceClosed:
                                    asyncResult.ReportFailure(
                                        new InvalidOperationException("Uip already closed"));
                                    break;
                                default:
                                    asyncResult.ReportFailure(
                                        new InvalidOperationException("Uip not yet operational"));
                                    break;
                            }
                        }));

            return asyncResult;
        }

        /// <summary>
        /// _closeRequested is set only after the begin call returns. If BeginRequestClose throws,
        /// the waiting callbacks receive UnexpectedExceptionWhileClosingUip and the UIP is doomed.
        /// </summary>
        private void RequestClose()
        {
            try
            {
                _uipServiceCallbackProxy.BeginRequestClose(RequestCloseFinished, null);
                _closeRequested = true;
            }
            catch (Exception ex)
            {
                UiEngineException uiEngineException = new UiEngineException(
                    UiEngineErrorCode.UnexpectedExceptionWhileClosingUip,
                    ex);
                InvokeRegisteredClosedFinishedCallbacks(uiEngineException);
                UipDoomed(uiEngineException);
            }
        }

        /// <summary>
        /// A false result means the UIP refused to close. The callbacks receive
        /// UipRejectedCloseRequest and the flag is cleared, while the state stays operational, so a
        /// later BeginClose can ask again. On true nothing happens here: the callbacks run when the
        /// disconnect teardown reaches SereviceHostCloseFinished.
        /// </summary>
        private void RequestCloseFinished(IAsyncResult requestCloseAsyncResult)
        {
            _dispatcher.BeginInvoke(
                new Action(
                    () =>
                        {
                            try
                            {
                                if (!_uipServiceCallbackProxy.EndRequestClose(requestCloseAsyncResult))
                                {
                                    InvokeRegisteredClosedFinishedCallbacks(
                                        new UiEngineException(
                                            UiEngineErrorCode.UipRejectedCloseRequest));
                                }
                            }
                            catch (Exception ex)
                            {
                                UiEngineException uiEngineException = new UiEngineException(
                                    UiEngineErrorCode.UnexpectedExceptionWhileClosingUip,
                                    ex);
                                InvokeRegisteredClosedFinishedCallbacks(uiEngineException);
                                UipDoomed(uiEngineException);
                            }
                        }));
        }

        /// <summary>
        /// A null exception completes the close result with false; otherwise the exception becomes
        /// the failure. If reporting itself throws, the UIP is doomed.
        /// </summary>
        private void ReportCompletionOrFailure(ManualAsyncResult<bool> beginCloseAsyncResult, Exception ex)
        {
            try
            {
                if (ex == null)
                {
                    beginCloseAsyncResult.ReportCompletion(false);
                }
                else
                {
                    beginCloseAsyncResult.ReportFailure(ex);
                }
            }
            catch (Exception ex1)
            {
                UipDoomed(ex1);
            }
        }

        public void EndClose(IAsyncResult asyncResult)
        {
            // If have not completed, and is called on dispatcher's thread report failure.
            ManualAsyncResult<bool> result = (ManualAsyncResult<bool>)asyncResult;
            // Completion is reported only from actions posted to _dispatcher. Blocking that
            // dispatcher's thread in WaitOne would therefore never return, so this is refused. A
            // result that is not a ManualAsyncResult<bool> fails the cast with
            // InvalidCastException.
            if (!result.IsCompleted && _dispatcher.CheckAccess())
            {
                throw new InvalidOperationException("It is illegal to wait for the completion of uip window closing on UI thread.");
            }

            result.AsyncWaitHandle.WaitOne();

            // Throw failed exception.
            bool res = result.Result;
        }

        /// <summary>
        /// The list is not synchronized. Every caller in this class runs inside an action posted to
        /// _dispatcher.
        /// </summary>
        private void RegisterClosedCallback(Action<Exception> uipClosedCallback)
        {
            _uipClosedCallbacks.Add(uipClosedCallback);
        }

        /// <summary>
        /// Copying and then clearing means callbacks registered while these run, for example by a
        /// new BeginClose, wait for a later outcome. Clearing _closeRequested lets that later
        /// BeginClose send a fresh request, for instance after a rejection.
        /// </summary>
        private void InvokeRegisteredClosedFinishedCallbacks(Exception exception)
        {
            // Make a copy of currently registered callbacks(any new callbacks should be
            // added for future call of EndClose(Exception callback params null means
            // success).
            List<Action<Exception>> currentCallback = _uipClosedCallbacks.ToList();

            // Clear registered callbacks
            _uipClosedCallbacks.Clear();

            // Clear closing requested flag
            _closeRequested = false;

            // invoke callbacks
            foreach (var callback in currentCallback)
            {
                callback(exception);
            }
        }

        public InvokeId InvokeId
        {
            get { return _invokeId; }
        }

        public Guid FunctionId
        {
            get { return _functionId; }
        }

        public Context Context
        {
            get { return _context; }
        }

        /// <summary>
        /// Returns String.Empty until startup info has been received.
        /// </summary>
        public string Title
        {
            get { return _uipStartupInfo != null ? _uipStartupInfo.Title : String.Empty; }
        }

        public bool IsModal
        {
            get { return _isModal; }
        }

        /// <summary>
        /// Both accessors throw through VerifyAccess when used off the dispatcher's thread. Before
        /// the UIP is operational a set only stores the value, which ShowUip sends later. While
        /// operational it is also forwarded at once.
        /// </summary>
        public TraceEventTypes TraceLevel
        {
            get
            {
                _dispatcher.VerifyAccess();
                return _traceLevel;
            }
            set
            {
                _dispatcher.VerifyAccess();
                _traceLevel = value;
                if (_uipState == UipState.UipOperatinal)
                {
                    SetTraceLevel(value);
                }
            }
        }

        /// <summary>
        /// Fire and forget: the asynchronous end is posted to the dispatcher, and failures at
        /// either stage are only traced. Nothing reports back to the setter.
        /// </summary>
        private void SetTraceLevel(TraceEventTypes value)
        {
            try
            {
                _uipServiceCallbackProxy.BeginSetTraceLevel(
                    value,
                    ar =>
                        {
                            _dispatcher.BeginInvoke(
                                new Action(
                                    () =>
                                        {
                                            try
                                            {
                                                _uipServiceCallbackProxy.EndSetTraceLevel(ar);
                                            }
                                            catch (Exception ex)
                                            {
                                                TraceError(
                                                    "Error occured while setting UIP trace level. Exception:"
                                                    + ex.Message);
                                            }
                                        }));
                        },
                    null);
            }
            catch (Exception ex)
            {
                TraceError("Error occured while setting UIP trace level. Exception:" + ex.Message);
            }
        }

        /// <summary>
        /// The getter requires the dispatcher's thread. The private setter raises StatusChanged
        /// only when the mapped status really changes, on whichever thread assigned State.
        /// </summary>
        public UipStatus Status
        {
            get
            {
                _dispatcher.VerifyAccess();
                return _uipStatus;
            }
            private set
            {
                if (_uipStatus != value)
                {
                    _uipStatus = value;
                    RaiseUipStatusChanged();
                }
            }
        }

        /// <summary>
        /// The getter verifies dispatcher access, the setter does not. For example, going from
        /// HostProcessStarted to HostProcessConnectedToUipService keeps UipStatus.None and raises
        /// nothing. Going from UipOperatinal to HostProcessDisconnectingFromUipService changes
        /// Operational to Deactivating and raises StatusChanged.
        /// </summary>
        private UipState State
        {
            get
            {
                _dispatcher.VerifyAccess();
                return _uipState;
            }
            set
            {
                if (_uipState != value)
                {
                    _uipState = value;
                    Status = UipStatusFromUipState(_uipState);
                }
            }
        }

        /// <summary>
        /// Null until startup info has been received.
        /// </summary>
        public IDeviceAccess DeviceAccess
        {
            get { return _uipStartupInfo?.DeviceAccess; }
        }

        /// <summary>
        /// Returns the stored UipServiceHostBase typed as a ServiceHost, which is null before the
        /// service starts listening.
        /// </summary>
        public ServiceHost UipServiceHost
        {
            get { return _serviceHost; }
        }

        public Process UipHostProcess
        {
            get { return _uipHostProcess; }
        }

        public event EventHandler StatusChanged;

        /// <summary>
        /// Raised by a close callback that UipHostProcessOnExited registers. It fires after the
        /// crash teardown finishes, not at the moment the process exits.
        /// </summary>
        public event EventHandler UipCrashed;

        private void RaiseUipStatusChanged()
        {
            // The local copy makes sure that a handler unsubscribing between the null check and
            // the call cannot cause a NullReferenceException.
            var statusChanged = StatusChanged;
            if (statusChanged != null)
            {
                statusChanged(this, EventArgs.Empty);
            }
        }

        private void NotifyUipCrashed()
        {
            var uipCrashed = UipCrashed;
            if (uipCrashed != null)
            {
                uipCrashed(this, EventArgs.Empty);
            }
        }

        public IUipInfo UipInfo
        {
            get { return this; }
        }

        public IntPtr WindowHandle
        {
            get { return _uipWindowHandle; }
        }

        /// <summary>
        /// Example: a caller opens with isModal false and startup info has RequiresModalUi true, so
        /// _isModal becomes true. With true and false the result stays true.
        /// </summary>
        private void EnterUipStartupInfoReceivedState(UipStartupInfo uipStartupInfo)
        {
            // Sanity check, this should not happen.
            EnsureExpectedState(UipState.None);
            _uipStartupInfo = uipStartupInfo;
            _isModal |= uipStartupInfo.RequiresModalUi;
            State = UipState.UipStartupInfoReceived;
        }

        private void EnterUipServiceListeningState(UipServiceHostBase serviceHost)
        {
            // Sanity check, this should not happen.
            EnsureExpectedState(UipState.UipStartupInfoReceived);
            _serviceHost = serviceHost;
            State = UipState.UipServiceListening;
        }

        private void EnterHostProcessStartedState(Process uipHostProcess)
        {
            // Sanity check, this should not happen.
            EnsureExpectedState(UipState.UipServiceListening);
            _uipHostProcess = uipHostProcess;
            State = UipState.HostProcessStarted;
        }

        private void EnterHostProcessConnectTimeoutState()
        {
            // Sanity check, this should not happen.
            EnsureExpectedState(UipState.HostProcessStarted);
            State = UipState.HostProcessConnectTimeout;
        }

        /// <summary>
        /// The raw proxy is wrapped before any callback call is made. Exited is hooked only after
        /// the connection, so a host process that dies before connecting is caught by the connect
        /// timeout instead.
        /// </summary>
        private void EnterHostProcessConnectedToUipServiceState(IUipServiceCallbackContract uipServiceCallbackProxy)
        {
            // Sanity check, this should not happen.
            EnsureExpectedState(UipState.HostProcessStarted);

            // WCF normally do not support reentrancy so by default bi-directional calls is not
            // allowed. Disable fault on reentrancy so that UIP able to open and contact host side
            // callbacks.
            _uipServiceCallbackProxy = new FaultHandledUipServiceCallbackProxy(
                uipServiceCallbackProxy);

            // Start listening to uip host process exited event. That will help identifying
            // uip process crash states.
            _uipHostProcess.EnableRaisingEvents = true;
            // Exited fires only because EnableRaisingEvents was set on the line above. The handler
            // is detached again in HandleHostProcessDisonnectingOnDispatcher.
            _uipHostProcess.Exited += UipHostProcessOnExited;

            State = UipState.HostProcessConnectedToUipService;
        }

        private void EnterUipHostWindowCreatedState()
        {
            // Sanity check, this should not happen.
            EnsureExpectedState(UipState.HostProcessConnectedToUipService);
            State = UipState.UipHostWindowCreated;
        }

        private void EnterUipOperationalState()
        {
            // Sanity check, this should not happen.
            EnsureExpectedState(UipState.UipHostWindowCreated);
            State = UipState.UipOperatinal;
        }

        /// <summary>
        /// Disconnecting is accepted from three states: connected, window created and operational.
        /// From any other state the exception is caught in
        /// HandleHostProcessDisonnectingOnDispatcher, which still disposes and closes.
        /// </summary>
        private void EnterHostProcessDisconnectingFromUipServiceState()
        {
            EnsureAllowedState(
                new[]
                {
                    UipState.HostProcessConnectedToUipService,
                    UipState.UipHostWindowCreated,
                    UipState.UipOperatinal
                });
            State = UipState.HostProcessDisconnectingFromUipService;
        }

        private void EnterHostProcessDisconnectedFromUipServiceState()
        {
            // Sanity check, this should not happen.
            EnsureAllowedState(new[] { UipState.HostProcessDisconnectingFromUipService });
            State = UipState.HostProcessDisconnectedFromUipService;
        }

        /// <summary>
        /// Closed is reachable from the early open states, from a finished disconnect, from a
        /// connect timeout and from Doomed. Doomed is included so that a teardown after a fault
        /// still ends as UipServiceClosed.
        /// </summary>
        private void EnterUipServiceClosedState()
        {
            EnsureAllowedState(
                new[]
                {
                    UipState.None,
                    UipState.UipStartupInfoReceived,
                    UipState.UipServiceListening,
                    UipState.HostProcessDisconnectedFromUipService,
                    UipState.HostProcessConnectTimeout,
                    UipState.Doomed
                });
            State = UipState.UipServiceClosed;
        }

        /// <summary>
        /// Doomed can be entered from any state and can still move to UipServiceClosed afterwards.
        /// </summary>
        private void EnterDoomedState()
        {
            // We wont be checking anything about previous state because we almost know nothing
            // about what damage was done and cant guess until UipService get closed.
            State = UipState.Doomed;
        }

        /// <summary>
        /// Reads State, so a call off the dispatcher's thread throws from VerifyAccess before the
        /// comparison. A mismatch is traced with both states and raised as InvalidInternalState.
        /// </summary>
        private void EnsureExpectedState(UipState expectedState)
        {
            if (State != expectedState)
            {
                TraceError(
                    "Running Uip in unexpected state " + State + " expected state" + expectedState);
                throw new UiEngineException(UiEngineErrorCode.InvalidInternalState);
            }
        }

        /// <summary>
        /// Checks membership against _uipState directly. A failure traces every allowed name, for
        /// example "allowed states:HostProcessDisconnectingFromUipService", then throws
        /// InvalidInternalState.
        /// </summary>
        private void EnsureAllowedState(params UipState[] allowedStates)
        {
            if (!allowedStates.Contains(_uipState))
            {
                List<string> list = new List<string>();
                for (int i = 0; i < allowedStates.Length; i++)
                {
                    string item = allowedStates[i].ToString();
                    list.Add(item);
                }

                TraceError(
                    "Running Uip in unexpected state " + State + " allowed states:"
                    + string.Join(", ", list.ToArray()));
                throw new UiEngineException(UiEngineErrorCode.InvalidInternalState);
            }
        }

        /// <summary>
        /// Process.Exited arrives off the dispatcher, so the handling is posted there. Only
        /// UipHostWindowCreated or UipOperatinal counts as a crash. A crash queues the UipCrashed
        /// notification as a close callback and then runs the disconnect teardown with
        /// UipCrashedUnexpectedly.
        /// </summary>
        private void UipHostProcessOnExited(object sender, EventArgs eventArgs)
        {
            _dispatcher.BeginInvoke(new Action(
                () =>
                {
                    if (_uipState == UipState.UipHostWindowCreated || _uipState == UipState.UipOperatinal)
                    {
                        // UIP has crashed
                        TraceError("UipHostProcess crashed with Exit Code: " + _uipHostProcess.ExitCode);

                        RegisterClosedCallback(
                            (ex) =>
                            {
                                NotifyUipCrashed();
                            });
                        var uipCrashedException = new UiEngineException(
                            UiEngineErrorCode.UipCrashedUnexpectedly);
                        HandleHostProcessDisonnectingOnDispatcher(uipCrashedException);
                    }
                }));
        }

        /// <summary>
        /// Groups the states: everything before the window exists maps to None, window created to
        /// Created, operational to Operational, the two disconnect states to Deactivating, and
        /// timeout, closed and doomed to Disposed. Any unlisted value also maps to None.
        /// </summary>
        private UipStatus UipStatusFromUipState(UipState uipState)
        {
            switch (uipState)
            {
                case UipState.None:
                case UipState.UipStartupInfoReceived:
                case UipState.UipServiceListening:
                case UipState.HostProcessStarted:
                case UipState.HostProcessConnectedToUipService:
                    return UipStatus.None;
                case UipState.UipHostWindowCreated:
                    return UipStatus.Created;
                case UipState.UipOperatinal:
                    return UipStatus.Operational;
                case UipState.HostProcessDisconnectingFromUipService:
                case UipState.HostProcessDisconnectedFromUipService:
                    return UipStatus.Deactivating;
                case UipState.HostProcessConnectTimeout:
                case UipState.UipServiceClosed:
                case UipState.Doomed:
                    return UipStatus.Disposed;
                default:
                    return UipStatus.None;
            }
        }

        /// <summary>
        /// Writes to the host-supplied trace when there is one, and always to
        /// System.Diagnostics.Trace. A failure of the host trace is itself written only to
        /// System.Diagnostics.Trace.
        /// </summary>
        internal void TraceError(string message)
        {
            if (_uipManager.DefaultUipManagerClientSite.Trace != null)
            {
                try
                {
                    _uipManager.DefaultUipManagerClientSite.Trace.TraceEvent(
                        TraceEventTypes.Error,
                        string.Empty,
                        message);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(
                        "Failed to trace message using host supplied tracing API. Exception: " + ex.Message);
                }
            }

            Trace.WriteLine(message);
        }

        /// <summary>
        /// The normal path runs None, UipStartupInfoReceived, UipServiceListening,
        /// HostProcessStarted, then HostProcessConnectedToUipService or HostProcessConnectTimeout,
        /// UipHostWindowCreated, UipOperatinal, the two disconnect states and UipServiceClosed. The
        /// code compares these values only for equality or membership, never by order.
        /// </summary>
        private enum UipState
        {
            /// <summary>Start state.</summary>
            None = 0,

            /// <summary>Received ui start up info and created assembly load context and held it.</summary>
            UipStartupInfoReceived = 1,

            /// <summary>
            /// Started hosting uip service and listening for uip service operation calls
            /// </summary>
            UipServiceListening = 2,

            /// <summary>
            /// Uip host process is started and is trying to connect to uip service host.
            /// </summary>
            HostProcessStarted = 3,

            /// <summary>
            /// UipHostProcess connect timeout state, uip host process could not connect to
            /// Uip service in mentioned time
            /// </summary>
            HostProcessConnectTimeout = 4,

            /// <summary>Uip host process connected to the uip service host.</summary>
            HostProcessConnectedToUipService = 5,

            /// <summary>UIP host has created the window it will host</summary>
            UipHostWindowCreated = 6,

            /// <summary>Uip operational state.</summary>
            UipOperatinal = 7,

            /// <summary>UipHostProcess started disconnecting from Uip service and release held objects.</summary>
            HostProcessDisconnectingFromUipService = 8,

            /// <summary>UipHostProcess disconnected from Uip service and released all held objects.</summary>
            HostProcessDisconnectedFromUipService = 9,

            /// <summary>
            /// Uip service closed state. We removed all the uip resources(released objects,
            /// closed uip service host).
            /// </summary>
            UipServiceClosed = 10,

            /// <summary>
            /// The UIP is doomed - most resources have been closed. All that's left is to check for errors raised in the contract methods.
            /// </summary>
            Doomed = 11
        }
    }
}
