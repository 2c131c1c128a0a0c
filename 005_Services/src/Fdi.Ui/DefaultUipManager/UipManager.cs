/*
 * Opens, reuses and closes UIPs and keeps every one it creates in _runningUips. Each Begin method
 * checks its arguments on the calling thread, queues the real work on the Dispatcher captured at
 * construction and returns a ManualAsyncResult at once; the matching End method waits on that
 * result's handle. A UIP is found for reuse by function id plus context and for closing by its
 * InvokeId. New UIPs are RunningUip objects that get the pending open result, this manager and the
 * dispatcher; the internal RemoveRunningUip and Raise methods let code in the assembly shrink the
 * list and fire the public events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Threading;
using Fdi.Ui.Common.Utilities;
using uFDI.Infrastructure;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.Diag;
using uFDI.Infrastructure.Dtm.Ui;
using uFDI.Infrastructure.Frame;

namespace Fdi.Ui.DefaultUipManager
{
    /// <summary>
    ///     Implements a UIP manager.
    /// </summary>
    internal sealed class UipManager : IUipManager
    {
        #region Instance fields and consts

        /// <summary>
        /// Captured from the constructing thread, so the manager has to be built on the thread
        /// whose dispatcher will run the queued open and close work.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// The Begin methods read and change it only inside actions queued to _dispatcher, so
        /// lookups and additions there don't interleave.
        /// </summary>
        private readonly List<RunningUip> _runningUips;

        #endregion Instance fields and consts

        #region Constructors and destructor

        /// <summary>
        /// Only the client site is checked for null; windowFactory is stored as given, and a null
        /// settings object is replaced by a default one built from fixed values.
        /// </summary>
        public UipManager(IDefaultUipManagerClientSite uipManagerClientSite, IDeviceWindowFactory windowFactory, UipHostingSettings uipHostingSettings)
        {
            if (uipManagerClientSite == null)
            {
                throw new ArgumentNullException(nameof(uipManagerClientSite));
            }

            DefaultUipManagerClientSite = uipManagerClientSite;
            WindowFactory = windowFactory;
            HostingSettings = uipHostingSettings ?? new UipHostingSettings(null, null, null, null, null, 45000u, "");
            _runningUips = new List<RunningUip>();
            _dispatcher = Dispatcher.CurrentDispatcher;
        }

        #endregion Constructors and destructor

        #region Properties

        internal IDefaultUipManagerClientSite DefaultUipManagerClientSite
        {
            get;
        }

        internal IDeviceWindowFactory WindowFactory
        {
            get;
        }

        internal UipHostingSettings HostingSettings
        {
            get;
        }

        #endregion Properties

        #region Implicit interfaces implementations

        #region IUipManager Members

        /// <summary>
        /// An empty function id is rejected on the caller's thread; all else runs on the
        /// dispatcher. A UIP already running with the same function id and context is reused
        /// instead of a second one being created, unless it is modal.
        /// </summary>
        public IAsyncResult BeginOpenDtmUi(Guid functionId, Context context, TraceEventTypes traceLevel, RegionInfo currentCountry, CultureInfo currentCulture, AsyncCallback asyncCallback, object asyncState)
        {
            if (functionId == Guid.Empty)
            {
                throw new FdiUnexpectedErrorException("functionId can not be Empty.");
            }

            var asyncOpenDtmUiOperation = new ManualAsyncResult<IUipInfo>(asyncCallback, asyncState);

            _dispatcher.BeginInvoke(
                (Action)(() =>
                {
                    RunningUip runningUip = _runningUips.Find(u => u.FunctionId == functionId && u.Context == context);
                    if (runningUip != null)
                    {
                        if (runningUip.IsModal)
                        {
                            asyncOpenDtmUiOperation.ReportFailure(new FdiAlreadyOpenedModalException("The requested UIP is already opended in modal operation mode"));
                            return;
                        }

                        // None and Created complete at once with the existing UIP, Operational
                        // first activates it and completes from the activation callback, and the
                        // three shutdown states fail with InvalidState.
                        switch (runningUip.Status)
                        {
                            case UipStatus.None:
                            case UipStatus.Created:
                                asyncOpenDtmUiOperation.ReportCompletion(runningUip);
                                break;
                            case UipStatus.Operational:
                                this.ActivateUip(runningUip, asyncOpenDtmUiOperation);
                                break;
                            case UipStatus.Deactivating:
                            case UipStatus.Deactivated:
                            case UipStatus.Disposed:
                                asyncOpenDtmUiOperation.ReportFailure(new UiEngineException(UiEngineErrorCode.InvalidState));
                                break;
                        }

                        return;
                    }

                    var invokeId = new InvokeId();

                    // The lambda doesn't complete the open result here; it is handed to the new
                    // RunningUip with the manager and dispatcher. The false argument is the one
                    // BeginOpenDtmUiModal passes as true.
                    runningUip = new RunningUip(asyncOpenDtmUiOperation, functionId, invokeId, context, currentCountry,
                        currentCulture, traceLevel, false, this, _dispatcher);
                    _runningUips.Add(runningUip);
                }));

            return asyncOpenDtmUiOperation;
        }

        /// <summary>
        /// Refuses to block on the dispatcher thread while the open is pending, since the queued
        /// open needs that thread; elsewhere it waits on the handle and then returns Result.
        /// </summary>
        public IUipInfo EndOpenDtmUi(IAsyncResult asyncResult)
        {
            var manualAsyncResult = (ManualAsyncResult<IUipInfo>)asyncResult;

            if (!manualAsyncResult.IsCompleted && _dispatcher.CheckAccess())
            {
                throw new InvalidOperationException("It is illegal to wait for the completion of opening an UIP on UI thread.");
            }

            manualAsyncResult.AsyncWaitHandle.WaitOne();

            return manualAsyncResult.Result;
        }

        /// <summary>
        /// Unlike the non-modal open, any UIP already running with the same function id and context
        /// makes this fail, with an exception type telling whether that UIP is modal or not.
        /// </summary>
        public IAsyncResult BeginOpenDtmUiModal(Guid functionId, Context context, TraceEventTypes traceLevel, RegionInfo currentCountry, CultureInfo currentCulture, AsyncCallback asyncCallback, object asyncState)
        {
            if (functionId == Guid.Empty)
            {
                throw new FdiUnexpectedErrorException("functionId can not be Empty.");
            }

            var asyncOpenDtmUiOperation = new ManualAsyncResult<IUipInfo>(asyncCallback, asyncState);

            _dispatcher.BeginInvoke(
                (Action)(() =>
                {
                    RunningUip runningUip = _runningUips.Find(u => u.FunctionId == functionId && u.Context == context);
                    if (runningUip != null)
                    {
                        if (runningUip.IsModal)
                        {
                            asyncOpenDtmUiOperation.ReportFailure(new FdiAlreadyOpenedModalException("The requested UIP is already opended in modal operation mode"));
                        }
                        else
                        {
                            asyncOpenDtmUiOperation.ReportFailure(new FdiAlreadyOpenedNonModalException("The requested UIP is already opended in non modal operation mode."));
                        }
                        return;
                    }

                    var invokeId = new InvokeId();

                    runningUip = new RunningUip(asyncOpenDtmUiOperation, functionId, invokeId, context, currentCountry,
                        currentCulture, traceLevel, true, this, _dispatcher);
                    _runningUips.Add(runningUip);
                }));

            return asyncOpenDtmUiOperation;
        }

        /// <summary>
        /// Waits the same way as EndOpenDtmUi but discards the UIP instead of returning it.
        /// </summary>
        public void EndOpenDtmUiModal(IAsyncResult asyncResult)
        {
            var manualAsyncResult = (ManualAsyncResult<IUipInfo>)asyncResult;

            if (!manualAsyncResult.IsCompleted && _dispatcher.CheckAccess())
            {
                throw new InvalidOperationException("It is illegal to wait for the completion of opening an UIP on UI thread.");
            }

            manualAsyncResult.AsyncWaitHandle.WaitOne();

            IUipInfo result = manualAsyncResult.Result;
        }

        /// <summary>
        /// Looks the UIP up by InvokeId on the dispatcher. An unknown id completes at once with
        /// false; otherwise the RunningUip is closed and the result completes with false from its
        /// close callback, or fails with the exception thrown by EndClose.
        /// </summary>
        public IAsyncResult BeginCloseDtmUi(InvokeId invokeId, AsyncCallback asyncCallback, object asyncState)
        {
            if (invokeId == null)
            {
                throw new ArgumentNullException(nameof(invokeId));
            }

            var closeDtmUiAsyncOperation = new ManualAsyncResult<bool>(asyncCallback, asyncState);

            _dispatcher.BeginInvoke(
                (Action)(() =>
                {
                    RunningUip runningUip = _runningUips.Find(u => u.InvokeId == invokeId);
                    if (runningUip == null)
                    {
                        closeDtmUiAsyncOperation.ReportCompletion(false);
                        return;
                    }

                    runningUip.BeginClose(ar =>
                    {
                        try
                        {
                            runningUip.EndClose(ar);

                            closeDtmUiAsyncOperation.ReportCompletion(false);
                        }
                        catch (Exception ex)
                        {
                            closeDtmUiAsyncOperation.ReportFailure(ex);
                        }
                    }, null);
                }));

            return closeDtmUiAsyncOperation;
        }

        /// <summary>
        /// Same UI-thread guard and wait as the open End methods; the boolean result is not passed
        /// back.
        /// </summary>
        public void EndCloseDtmUi(IAsyncResult asyncResult)
        {
            var manualAsyncResult = (ManualAsyncResult<bool>)asyncResult;

            if (!manualAsyncResult.IsCompleted && _dispatcher.CheckAccess())
            {
                throw new InvalidOperationException("It is illegal to wait for the completion of closing an UIP on UI thread.");
            }

            manualAsyncResult.AsyncWaitHandle.WaitOne();

            bool result = manualAsyncResult.Result;
        }

        public event EventHandler<UipCreatedEventArgs> UipCreated;

        public event UnhandledExceptionEventHandler UnhandledException;

        #endregion IUipManager Members

        #endregion Implicit interfaces implementations

        #region Methods

        /// <summary>
        /// Raises UnhandledException with IsTerminating false; with no subscribers the exception is
        /// simply dropped.
        /// </summary>
        internal void RaiseUnhandledExceptionEvent(Exception unhandledException)
        {
            UnhandledExceptionEventHandler handler = UnhandledException;

            if (handler == null)
            {
                return;
            }

            var args = new UnhandledExceptionEventArgs(unhandledException, false);

            handler(this, args);
        }

        /// <summary>
        /// Wraps the UIP info in UipCreatedEventArgs; nothing happens without subscribers.
        /// </summary>
        internal void RaiseUipCreatedEvent(IUipInfo uipInfo)
        {
            if (UipCreated != null)
            {
                UipCreated(this, new UipCreatedEventArgs(uipInfo));
            }
        }

        /// <summary>
        /// Once removed, a later open with the same function id and context creates a new UIP
        /// instead of finding this one.
        /// </summary>
        internal void RemoveRunningUip(RunningUip runningUip)
        {
            _runningUips.Remove(runningUip);
        }

        #endregion Methods

        #region Other members

        /// <summary>
        /// A throw from BeginActivate and a failure in EndActivate are both traced and reported as
        /// failure of the open result; success completes it with the running UIP.
        /// </summary>
        private void ActivateUip(RunningUip runningUip, ManualAsyncResult<IUipInfo> asyncOpenDtmUiOperation)
        {
            try
            {
                runningUip.UipServiceCallbackProxy.BeginActivate(ar =>
                {
                    try
                    {
                        runningUip.UipServiceCallbackProxy.EndActivate(ar);

                        asyncOpenDtmUiOperation.ReportCompletion(runningUip);
                    }
                    catch (Exception ex)
                    {
                        TraceError("Error occured while activating uip. Exception:" + ex.Message);
                        asyncOpenDtmUiOperation.ReportFailure(ex);
                    }
                }, null);
            }
            catch (Exception ex)
            {
                TraceError("Error occured while activating uip. Exception:" + ex.Message);
                asyncOpenDtmUiOperation.ReportFailure(ex);
            }
        }

        /// <summary>
        /// Best effort: a missing trace sink is skipped and exceptions from the sink are swallowed,
        /// so reporting an error can't throw into the caller.
        /// </summary>
        private void TraceError(string message)
        {
            if (this.DefaultUipManagerClientSite.Trace != null)
            {
                try
                {
                    this.DefaultUipManagerClientSite.Trace.TraceEvent(TraceEventTypes.Error, "UipManager", message);
                }
                catch (Exception)
                { }
            }
        }

        #endregion Other members
    }
}
