using System;
using System.ComponentModel;
using System.Windows;
using Fdi.Ui.Common;
using Fdi.Ui.Common.Utilities;
using Fdi.Ui.DataModel;
using Fdi.Ui.Presentation;
using Fdi.Ui.ViewModel.Content;
using Fdi.Ui.View;
using uFDI.Infrastructure.Frame;

namespace Fdi.Ui.ViewModel.PendingAction
{
    /// <summary>
    /// Runs a parameter input request in order: it gets a device context for the edit context, runs
    /// any pre-edit actions, then builds the parameter view. Abort and Next are held back while the
    /// parameter is being modified and retried when the modification ends.
    /// </summary>
    public class ParameterInputRequestViewModel : ActionRequestViewModel
    {
        private readonly IEditContext _editContext;
        private readonly PendingActionViewModel _pendingActionViewModel;
        private readonly ParameterT _parameter;

        private readonly DelegateCommand _nextCommand;
        /// <summary>
        /// Holds NextCommandEnabled as it was before a ChangeState error turned it off. Next is
        /// turned back on only if this is true.
        /// </summary>
        private bool _wasNextCommandEnabled;

        private bool _isDisposed;
        private DeviceContext _deviceContext;

        private FrameworkElement _parameterView;

        private IParameterViewModelBase _parameterViewModel;

        /// <summary>
        /// Current ModificationState of the parameter view model.
        /// </summary>
        private ModificationState _parameterModificationState = ModificationState.NotInModification;

        /// <summary>
        /// Holds pending async cancellation actionRequest until viewModel finishes modification.
        /// </summary>
        private bool _actionCancelRequested;

        /// <summary>
        /// Holds pending async finish actionRequest until viewModel finishes modification.
        /// </summary>
        private bool _actionFinishRequested;

        /// <summary>
        /// Null unless the parameter view was disabled for CompletingModification. Otherwise it
        /// holds the IsEnabled value the view had before, which is restored once.
        /// </summary>
        private bool? _wasParameterViewEnabled;

        /// <summary>
        /// Create a new end parameter input action request view model.
        /// </summary>
        /// <param name="pendingActionViewModel">Associated pending action view model.</param>
        /// <param name="parameterInputRequest">Parameter input action request.</param>
        /// <param name="editContext">Edit context.</param>
        /// <exception cref="InvalidOperationException">Thrown if parameter input request doesn't contain parameter.</exception>
        internal ParameterInputRequestViewModel(PendingActionViewModel pendingActionViewModel,
            ParameterInputRequestT parameterInputRequest, IEditContext editContext)
            : base(pendingActionViewModel.RendererState)
        {
            _editContext = editContext;
            _pendingActionViewModel = pendingActionViewModel;

            // This check runs before any field that depends on the request is set, so a request
            // without a parameter never yields a half-built instance.
            if (parameterInputRequest.Parameter == null)
            {
                throw new InvalidOperationException("Parameter input request without parameter received.");
            }

            _parameter = parameterInputRequest.Parameter;
            Prompt = parameterInputRequest.Prompt;

            _isDisposed = false;
            _deviceContext = null;

            // The buttons take CanExecute from the pending action's commands. Execution goes
            // through TryCancelAction and FinishCurrentAction instead, so a running modification
            // can end first.
            var abortCommand = new DelegateCommand(TryCancelAction, _pendingActionViewModel.AbortCommand.CanExecute);
            _nextCommand = new DelegateCommand(FinishCurrentAction, _pendingActionViewModel.NextCommand.CanExecute);
            Buttons = new[]
                      {
                          new ButtonViewModel(_pendingActionViewModel.AbortText, abortCommand),
                          new ButtonViewModel(_pendingActionViewModel.NextText, _nextCommand)
                      };
        }

        /// <summary>
        /// Initialize the parameter input action view model.
        /// </summary>
        /// <param name="continuation">Delegate to callback once view model is initialized.</param>
        internal override void Initialize(Action<bool> continuation)
        {
            // The continuation is passed on through the device context callback. If that
            // initialization fails, the continuation is never called. The failure goes to the
            // pending action instead, or is dropped if this view model is already disposed.
            var deviceContext = new DeviceContext(_pendingActionViewModel.RendererState, _editContext,
                (deviceContextArg, exception) => DeviceContextInitialized(
                    deviceContextArg, exception, continuation));
            deviceContext.AddReference();
        }

        /// <summary>
        /// Continue initialization after device context was initialized.
        /// </summary>
        /// <param name="deviceContext">Initialized device context.</param>
        /// <param name="exception">Exception thrown if device context initialization failed, null otherwise.</param>
        /// <param name="continuation">Initialization continuation delegate.</param>
        private void DeviceContextInitialized(DeviceContext deviceContext, Exception exception,
            Action<bool> continuation)
        {
            if (exception != null)
            {
                if (!_isDisposed)
                {
                    _pendingActionViewModel.FailCurrentActionRequest(new Exception(
                        "Parameter input request failed to access provided edit context.", exception));
                }

                return;
            }

            // This is the reference this view model holds. If disposal happened during
            // initialization, it is released at once. Otherwise Dispose releases it.
            deviceContext.AddReference();

            if (_isDisposed)
            {
                deviceContext.ReleaseReference();
                return;
            }

            _deviceContext = deviceContext;

            ExecutePreEditActions(_parameter, continuation);
        }

        /// <summary>
        /// Execute pre-edit actions, if any.
        /// </summary>
        /// <param name="parameter">Parameter to be edited.</param>
        /// <param name="continuation">Continuation delegate invoked once actions complete.</param>
        private void ExecutePreEditActions(ParameterT parameter, Action<bool> continuation)
        {
            if (parameter.PreEditActionList == null || parameter.PreEditActionList.Action == null ||
                parameter.PreEditActionList.Action.Length == 0)
            {
                // A missing or empty pre-edit action list counts as success, so the view is still
                // created.
                OnPreEditActionCompletion(true, continuation);
                return;
            }

            // The label and help of the first action stand for the whole list, which is executed
            // as one implicit action.
            ActionT action = parameter.PreEditActionList.Action[0];
            _deviceContext.ExecuteAction(action.Label, action.Help, parameter.PreEditActionList.Action,
                ActionType.ImplicitAction, succeeded => OnPreEditActionCompletion(succeeded, continuation));
        }

        /// <summary>
        /// Continue processing after pre-edit actions are completed.
        /// </summary>
        /// <param name="succeeded">True if pre-edit actions were executed successfully, false otherwise.</param>
        /// <param name="continuation">Continuation delegate invoked after processing is complete.</param>
        /// <returns>Null</returns>
        private ActionExecutionInfo OnPreEditActionCompletion(bool succeeded, Action<bool> continuation)
        {
            // View model and FrameworkElement creation is marshalled to the renderer's dispatcher.
            // Disposal may happen before the queued delegate runs, so it checks _isDisposed first.
            _pendingActionViewModel.RendererState.Dispatcher.BeginInvoke((Action) (() =>
            {
                if (_isDisposed)
                {
                    return;
                }

                if (!succeeded)
                {
                    continuation(false);
                    return;
                }

                _parameterViewModel = ParameterViewModelBase.CreateParameterViewModel(
                    _pendingActionViewModel.RendererState, _deviceContext, _parameter, null, true);
                ParameterView = _pendingActionViewModel.RendererState.ViewFactory.CreateUidParameterView(
                    _parameterViewModel);

                if (ParameterView == null)
                {
                    Trace(TraceEventTypes.Error, "Failed to create view for parameter " + _parameter.NodePath);
                    continuation(false);
                    return;
                }

                // The handler is attached only once a view exists. Dispose detaches it under the
                // same condition.
                _parameterViewModel.PropertyChanged += ParameterViewModelOnPropertyChanged;
                continuation(true);
            }));

            // Always null; the completion result is delivered through the continuation instead.
            return null;
        }

        /// <summary>
        /// Gets the parameter view.
        /// </summary>
        public FrameworkElement ParameterView
        {
            get { return _parameterView; }
            private set
            {
                if (_parameterView == value)
                {
                    return;
                }

                _parameterView = value;
                OnPropertyChanged("ParameterView");
            }
        }

        /// <summary>
        /// Release this action request view model.
        /// </summary>
        /// <param name="disposing">True if disposing managed resources, false otherwise.</param>
        protected override void Dispose(bool disposing)
        {
            // Dispose may be called more than once. _isDisposed also stops the pending
            // asynchronous callbacks from using released state.
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            if (_parameterViewModel != null)
            {
                // The handler was attached only if ParameterView was created, as in
                // OnPreEditActionCompletion.
                if (ParameterView != null)
                {
                    _parameterViewModel.PropertyChanged -= ParameterViewModelOnPropertyChanged;
                }

                _parameterViewModel.Dispose();
                _parameterViewModel = null;
            }

            if (_deviceContext != null)
            {
                _deviceContext.ReleaseReference();
                _deviceContext = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Try to cancel current action request. If parameter view model is currently editing the parameter, try to cancel modification instead.
        /// </summary>
        /// <param name="argument">Pending abort async operation arguments.</param>
        private void TryCancelAction(object argument)
        {
            // While a modification is running (any state other than NotInModification or
            // ModificationFailed), or while Abort can't execute, the request is only recorded.
            // OnModificationStateChanged retries it later with a null argument.
            if ((_parameterModificationState != ModificationState.NotInModification &&
                 _parameterModificationState != ModificationState.ModificationFailed) ||
                !_pendingActionViewModel.AbortCommand.CanExecute(argument))
            {
                _pendingActionViewModel.IsExecutingNestedAction = true;
                _actionCancelRequested = true;
                return;
            }

            _pendingActionViewModel.AbortCommand.Execute(argument);
        }

        /// <summary>
        /// Try to finish current action request. If parameter view model is currently editing the parameter, try to finish modification instead.
        /// </summary>
        /// <param name="argument">Pending next async operation arguments.</param>
        private void FinishCurrentAction(object argument)
        {
            // This follows the same deferral rule as TryCancelAction. A recorded finish is retried
            // only if no cancel is pending.
            if ((_parameterModificationState != ModificationState.NotInModification &&
                 _parameterModificationState != ModificationState.ModificationFailed) ||
                !_pendingActionViewModel.NextCommand.CanExecute(argument))
            {
                _pendingActionViewModel.IsExecutingNestedAction = true;
                _actionFinishRequested = true;
                return;
            }

            _pendingActionViewModel.NextCommand.Execute(argument);
        }

        /// <summary>
        /// Reacts to the change of either the parameter view model's ModificationState or
        /// ChangeState.
        /// </summary>
        /// <param name="sender">Parameter view model in change.</param>
        /// <param name="e">Details about the change.</param>
        private void ParameterViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ModificationState")
            {
                OnModificationStateChanged();
            }
            else if (e.PropertyName == "ChangeState")
            {
                OnChangeStateChanged();
            }
        }

        /// <summary>
        /// Handles modification state changes of the parameter view model.
        /// </summary>
        private void OnModificationStateChanged()
        {
            _parameterModificationState = _parameterViewModel.ModificationState;
            UpdateViewEnableState();

            // A failure caused by invalid user input keeps the request open so the user can
            // correct the value. Any other failure fails the whole action request. A pending
            // cancel takes precedence over a pending finish.
            if (_parameterModificationState == ModificationState.ModificationFailed &&
                _parameterViewModel.ModificationFailure != ModificationFailure.InvalidUserInput)
            {
                _pendingActionViewModel.FailCurrentActionRequest(
                    new UiEngineException(UiEngineErrorCode.ActionReturnedError));
            }
            else if (_actionCancelRequested)
            {
                TryCancelAction(null);
            }
            else if (_actionFinishRequested)
            {
                FinishCurrentAction(null);
            }
        }

        /// <summary>
        /// Updates the parameter view and other views' IsEnabled state after modification state changed.
        /// </summary>
        private void UpdateViewEnableState()
        {
            // The nested-action flag set by a deferred Abort or Next is cleared only when the
            // modification is over.
            if (_parameterModificationState == ModificationState.NotInModification ||
                _parameterModificationState == ModificationState.ModificationFailed)
            {
                _pendingActionViewModel.IsExecutingNestedAction = false;
            }

            // While the parameter view model completes a modification, the parameter view is disabled.
            if (_parameterModificationState == ModificationState.CompletingModification)
            {
                _wasParameterViewEnabled = ParameterView.IsEnabled;
                ParameterView.IsEnabled = false;
            }
            else if (_wasParameterViewEnabled != null)
            {
                ParameterView.IsEnabled = _wasParameterViewEnabled.Value;
                _wasParameterViewEnabled = null;
            }
        }

        private void OnChangeStateChanged()
        {
            // An Error state disables Next, unless the error comes while the server value is being
            // updated. Next is re-enabled on a later change only if it was enabled before the
            // error.
            if (_parameterViewModel.ChangeState == ChangeState.Error && !_parameterViewModel.IsUpdatingServerValue)
            {
                _wasNextCommandEnabled = _pendingActionViewModel.NextCommandEnabled;
                _pendingActionViewModel.NextCommandEnabled = false;
                _nextCommand.FireCanExecuteChanged();
            }
            else if (!_pendingActionViewModel.NextCommandEnabled && _wasNextCommandEnabled)
            {
                _pendingActionViewModel.NextCommandEnabled = true;
                _nextCommand.FireCanExecuteChanged();
            }
        }

        /// <summary>
        /// Creates the response block composed of the UID element as describe in SRS
        /// FDI-685(DevDescs.doc).
        /// </summary>
        /// <returns>Xml of the UID element composed of the input value.</returns>
        internal override string CreateResponseUidXml()
        {
            // An empty ResponseT is sent, so the response carries no value of its own.
            return CreateResponseUidXmlHelper(ActionResponseType.ParameterInputResponse, new ResponseT());
        }
    }
}
