using System;
using System.Windows;
using Fdi.Ui.Common;
using Fdi.Ui.Common.Utilities;
using Fdi.Ui.DataModel;
using Fdi.Ui.Extensions;
using Fdi.Ui.Presentation;
using Fdi.Ui.ViewModel.PendingAction;
using uFDI.Infrastructure.DeviceAccess;
using uFDI.Infrastructure.Dtm.Ui;
using uFDI.Infrastructure.Frame;

namespace Fdi.Ui.ViewModel
{
    /// <summary>
    /// An action to run after another one has completed.
    /// </summary>
    internal sealed class ActionExecutionInfo
    {
        internal ActionExecutionInfo(string label, string help, ActionT[] actions, ActionType actionType, Func<bool, ActionExecutionInfo> completion)
        {
            this.Label = label;
            this.Help = help;
            this.Actions = actions;
            this.ActionType = actionType;
            this.Completion = completion;
        }

        internal string Label { get; }
        internal string Help { get; }
        internal ActionT[] Actions { get; }
        internal ActionType ActionType { get; }
        internal Func<bool, ActionExecutionInfo> Completion { get; }
    }

    /// <summary>
    /// The device model of one edit context as the view models use it: the layout subscriptions on the
    /// host's device model, the writes, and the actions with their pending-action dialog.
    /// </summary>
    internal sealed class DeviceContext
    {
        private readonly IUidRendererState _RendererState;
        private int _References;

        /// <summary>
        /// Creates the layout subscription of the edit context; creationCompleted is called on the owner thread.
        /// </summary>
        internal DeviceContext(IUidRendererState rendererState, IEditContext editContext, Action<DeviceContext, Exception> creationCompleted)
        {
            this._RendererState = rendererState;
            this.EditContext = editContext;
            this.LayoutSubscriptionManager = new Fdi.Ui.DataModel.LayoutSubscriptionManager(editContext.DeviceModel, rendererState, e => creationCompleted(this, e));
        }

        internal event EventHandler Uninitialized;

        internal IEditContext EditContext { get; }

        internal IDeviceModel DeviceModel => this.EditContext.DeviceModel;

        internal Fdi.Ui.DataModel.LayoutSubscriptionManager LayoutSubscriptionManager { get; }

        internal bool IsOnline => this._RendererState.Context == Context.Online;

        internal void AddReference() => this._References++;

        /// <summary>
        /// Releases one holder; the last one deletes the layout subscription and raises Uninitialized.
        /// </summary>
        internal void ReleaseReference()
        {
            if (--this._References > 0)
            {
                return;
            }

            this.LayoutSubscriptionManager.Uninitialize(e => this.Uninitialized?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// Runs the actions one after the other in a pending-action window; their builtin requests become the
        /// window's dialogs. completion gets whether all succeeded and may return the next action to run.
        /// </summary>
        internal void ExecuteAction(string label, string help, ActionT[] actions, ActionType actionType, Func<bool, ActionExecutionInfo> completion)
        {
            IAsyncResult invocation = null;
            PendingActionViewModel pendingAction = null;
            var abortCommand = new DelegateCommand(parameter =>
            {
                if (invocation != null)
                {
                    this.DeviceModel.CancelInvokeAction(invocation);
                }

                pendingAction.CancelCurrentActionRequest();
            });
            pendingAction = new PendingActionViewModel(this._RendererState, abortCommand, label, help);
            FrameworkElement view = this._RendererState.ViewFactory.CreatePendingActionView(pendingAction);
            IEddWindowBase window = view == null ? null : this._RendererState.DeviceInstanceUiManager.WindowFactory.CreateDeviceWindow(view, this.EditContext, label, true, false);
            if (window != null)
            {
                // Closing the window aborts the action as its Abort does.
                window.Cancelled += (sender, e) => abortCommand.Execute(null);
            }

            void Finish(bool succeeded)
            {
                window?.BeginClose(ar => window.EndClose(ar), null);
                pendingAction.Dispose();
                ActionExecutionInfo next = completion?.Invoke(succeeded);
                if (next != null)
                {
                    this.ExecuteAction(next.Label, next.Help, next.Actions, next.ActionType, next.Completion);
                }
            }

            void Run(int index)
            {
                if (index == actions.Length)
                {
                    Finish(true);
                    return;
                }

                try
                {
                    invocation = this.DeviceModel.BeginInvokeAction(
                        new NodeSpecifier(actions[index].NodePath, this.IsOnline),
                        (request, sendResponse) => this._RendererState.Dispatcher.BeginInvoke(new Action(() => this.HandleActionRequest(pendingAction, request, sendResponse, invocation))),
                        ar => this._RendererState.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                this.DeviceModel.EndInvokeAction(ar);
                            }
                            catch (Exception e)
                            {
                                this._RendererState.Trace.TraceEvent(TraceEventTypes.Error, $"Action '{actions[index].NodePath}' failed: {e.Message}");
                                Finish(false);
                                return;
                            }

                            Run(index + 1);
                        })),
                        null);
                }
                catch (Exception e)
                {
                    this._RendererState.Trace.TraceEvent(TraceEventTypes.Error, $"Action '{actions[index].NodePath}' could not be started: {e.Message}");
                    Finish(false);
                }
            }

            if (window == null)
            {
                this._RendererState.Trace.TraceEvent(TraceEventTypes.Error, $"Action '{label}' not started: its pending-action window could not be shown.");
                Finish(false);
                return;
            }

            Run(0);
        }

        /// <summary>
        /// Shows a builtin request in the pending-action window and sends the user's answer back.
        /// </summary>
        private void HandleActionRequest(PendingActionViewModel pendingAction, string request, Action<string> sendResponse, IAsyncResult invocation)
        {
            var response = new ManualAsyncResult<string>(ar =>
            {
                try
                {
                    sendResponse(((ManualAsyncResult<string>)ar).Result);
                }
                catch (Exception e)
                {
                    this._RendererState.Trace.TraceEvent(TraceEventTypes.Warning, "Action request not answered: " + e.Message);
                    this.DeviceModel.CancelInvokeAction(invocation);
                }
            }, null);

            UidLayoutInformation uid = UidXmlSerializer.Deserialize(request, this._RendererState.ValidateUidInput, this._RendererState.Trace);
            try
            {
                pendingAction.HandleActionRequest(response, uid?.Item as ActionRequestT ?? new ActionRequestT(), this.EditContext,
                    TraceEventTypes.Warning, this._RendererState.Context, this._RendererState.ViewFactory);
            }
            catch (Exception e)
            {
                pendingAction.ShowError(e.Message, () => response.ReportFailure(e));
            }
        }
    }
}
