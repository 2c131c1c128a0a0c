/*
 * Wraps one edit context's device model for the view models: it creates the layout subscription on
 * construction, counts holders so that only the last release tears the subscription down, and runs
 * device actions. ExecuteAction opens a pending-action window and then starts the actions one at a
 * time through BeginInvokeAction. Each completion is posted to the renderer's dispatcher, where
 * EndInvokeAction is called and the next action begins. Builtin requests raised while an action
 * runs reach HandleActionRequest, which hands them to the pending-action view model and returns
 * the user's answer. The completion callback may return a further ActionExecutionInfo, which
 * reruns ExecuteAction with a fresh window.
 */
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
            Label = label;
            Help = help;
            Actions = actions;
            ActionType = actionType;
            Completion = completion;
        }

        internal string Label { get; }
        internal string Help { get; }
        internal ActionT[] Actions { get; }
        internal ActionType ActionType { get; }
        /// <summary>
        /// Has the same contract as the completion argument of DeviceContext.ExecuteAction, so each
        /// step of a chain can name the step after it.
        /// </summary>
        internal Func<bool, ActionExecutionInfo> Completion { get; }
    }

    /// <summary>
    /// The device model of one edit context as the view models use it: the layout subscriptions on the
    /// host's device model, the writes, and the actions with their pending-action dialog.
    /// </summary>
    internal sealed class DeviceContext
    {
        private readonly IUidRendererState _rendererState;
        /// <summary>
        /// Holders counted by AddReference and ReleaseReference; it starts at zero and is changed
        /// without a lock.
        /// </summary>
        private int _references;

        /// <summary>
        /// Creates the layout subscription of the edit context; creationCompleted is called on the owner thread.
        /// </summary>
        internal DeviceContext(IUidRendererState rendererState, IEditContext editContext, Action<DeviceContext, Exception> creationCompleted)
        {
            _rendererState = rendererState;
            EditContext = editContext;
            // The lambda closes over this, so the callback reports the DeviceContext itself rather
            // than the manager, together with the creation error if any.
            LayoutSubscriptionManager = new Fdi.Ui.DataModel.LayoutSubscriptionManager(editContext.DeviceModel, rendererState, e => creationCompleted(this, e));
        }

        internal event EventHandler Uninitialized;

        internal IEditContext EditContext { get; }

        internal IDeviceModel DeviceModel => EditContext.DeviceModel;

        internal Fdi.Ui.DataModel.LayoutSubscriptionManager LayoutSubscriptionManager { get; }

        /// <summary>
        /// Passed to every NodeSpecifier built in ExecuteAction.
        /// </summary>
        internal bool IsOnline => _rendererState.Context == Context.Online;

        internal void AddReference() => _references++;

        /// <summary>
        /// Releases one holder; the last one deletes the layout subscription and raises Uninitialized.
        /// </summary>
        internal void ReleaseReference()
        {
            // Pre-decrement: with two holders the first release leaves 1 and returns, and the
            // second reaches 0 and goes on. A release with no holder also goes on, since -1 is not
            // above zero.
            if (--_references > 0)
            {
                return;
            }

            // Uninitialized is raised from the manager's completion callback, so listeners hear of
            // it only after the manager reports back, whatever error value it passes.
            LayoutSubscriptionManager.Uninitialize(e => Uninitialized?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// Runs the actions one after the other in a pending-action window; their builtin requests become the
        /// window's dialogs. completion gets whether all succeeded and may return the next action to run.
        /// </summary>
        internal void ExecuteAction(string label, string help, ActionT[] actions, ActionType actionType, Func<bool, ActionExecutionInfo> completion)
        {
            // Shared by the closures below; invocation is set anew for each started action, so an
            // abort cancels whichever call is in flight.
            IAsyncResult invocation = null;
            PendingActionViewModel pendingAction = null;
            var abortCommand = new DelegateCommand(parameter =>
            {
                if (invocation != null)
                {
                    DeviceModel.CancelInvokeAction(invocation);
                }

                // The open builtin request is cancelled even when no action call has been started.
                pendingAction.CancelCurrentActionRequest();
            });
            pendingAction = new PendingActionViewModel(_rendererState, abortCommand, label, help);
            FrameworkElement view = _rendererState.ViewFactory.CreatePendingActionView(pendingAction);
            // No view means no window, and no window means the actions are never started.
            IEddWindowBase window = view == null ? null : _rendererState.DeviceInstanceUiManager.WindowFactory.CreateDeviceWindow(view, EditContext, label, true, false);
            if (window != null)
            {
                // Closing the window aborts the action as its Abort does.
                window.Cancelled += (sender, e) => abortCommand.Execute(null);
            }

            // Closes the window and disposes the pending-action view model before asking
            // completion for a follow-up, so a chained action opens its own window after this one
            // has begun closing.
            void Finish(bool succeeded)
            {
                window?.BeginClose(ar => window.EndClose(ar), null);
                pendingAction.Dispose();
                ActionExecutionInfo next = completion?.Invoke(succeeded);
                if (next != null)
                {
                    ExecuteAction(next.Label, next.Help, next.Actions, next.ActionType, next.Completion);
                }
            }

            // Starts the action at index and, from its completion, recurses with index + 1. With
            // two actions, Run(0) starts action 0, its callback calls Run(1), whose callback calls
            // Run(2); that equals Length and finishes with true. An empty array finishes at once
            // with true.
            void Run(int index)
            {
                if (index == actions.Length)
                {
                    Finish(true);
                    return;
                }

                try
                {
                    // Both callbacks are posted to the renderer's dispatcher before they touch
                    // view models or start the next action.
                    invocation = DeviceModel.BeginInvokeAction(
                        new NodeSpecifier(actions[index].NodePath, IsOnline),
                        (request, sendResponse) => _rendererState.Dispatcher.BeginInvoke(new Action(() => HandleActionRequest(pendingAction, request, sendResponse, invocation))),
                        ar => _rendererState.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                // An exception here means the action failed: the remaining actions
                                // are skipped and completion gets false.
                                DeviceModel.EndInvokeAction(ar);
                            }
                            catch (Exception e)
                            {
                                _rendererState.Trace.TraceEvent(TraceEventTypes.Error, $"Action '{actions[index].NodePath}' failed: {e.Message}");
                                Finish(false);
                                return;
                            }

                            Run(index + 1);
                        })),
                        null);
                }
                catch (Exception e)
                {
                    // A failure to start takes the same path as a failed action.
                    _rendererState.Trace.TraceEvent(TraceEventTypes.Error, $"Action '{actions[index].NodePath}' could not be started: {e.Message}");
                    Finish(false);
                }
            }

            // Without a window the user could neither answer requests nor abort, so nothing runs
            // and completion still gets false.
            if (window == null)
            {
                _rendererState.Trace.TraceEvent(TraceEventTypes.Error, $"Action '{label}' not started: its pending-action window could not be shown.");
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
            // Completing this result with the user's answer sends it back to the device model; if
            // sending throws, the whole action call is cancelled.
            var response = new ManualAsyncResult<string>(ar =>
            {
                try
                {
                    sendResponse(((ManualAsyncResult<string>)ar).Result);
                }
                catch (Exception e)
                {
                    _rendererState.Trace.TraceEvent(TraceEventTypes.Warning, "Action request not answered: " + e.Message);
                    DeviceModel.CancelInvokeAction(invocation);
                }
            }, null);

            // A request that yields no ActionRequestT is replaced by an empty ActionRequestT, so
            // it still goes through the pending-action view model.
            UidLayoutInformation uid = UidXmlSerializer.Deserialize(request, _rendererState.ValidateUidInput, _rendererState.Trace);
            try
            {
                pendingAction.HandleActionRequest(response, uid?.Item as ActionRequestT ?? new ActionRequestT(), EditContext,
                    TraceEventTypes.Warning, _rendererState.Context, _rendererState.ViewFactory);
            }
            catch (Exception e)
            {
                // The failure is reported on the response through the callback given to ShowError,
                // not directly here.
                pendingAction.ShowError(e.Message, () => response.ReportFailure(e));
            }
        }
    }
}
