using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Xml.Serialization;
using Fdi.Ui.Common;
using Fdi.Ui.Common.Utilities;
using Fdi.Ui.DataModel;
using Fdi.Ui.Extensions;
using Fdi.Ui.Presentation;
using Fdi.Ui.View;
using uFDI.Infrastructure.Dtm.Ui;
using uFDI.Infrastructure.Frame;

namespace Fdi.Ui.ViewModel.PendingAction
{
    /// <summary>
    /// The ViewModel for the Pending Action Panel.  This contains all of the
    /// panel's presentation-oriented data and also anticipates the panel's action
    /// requests and their costumed action responses.
    /// </summary>
    public class PendingActionViewModel : ViewModelBase, IPendingActionViewModel
    {
        /// <summary>
        /// The text for the OK button.
        /// </summary>
        private readonly string _okText;

        /// <summary>
        /// The text for the Abort button.
        /// </summary>
        private readonly string _abortText;

        /// <summary>
        /// The text for the Next button.
        /// </summary>
        private readonly string _nextText;

        /// <summary>
        /// The help icon.
        /// </summary>
        private readonly Object _pendingActionHelpIcon;

        /// <summary>
        /// The command to execute when the Abort button is clicked.
        /// </summary>
        private readonly ICommand _abortCommand;

        /// <summary>
        /// The command to execute when the Next button is clicked.
        /// </summary>
        private readonly DelegateCommand _nextCommand;

        /// <summary>
        /// Defines the current device render state.
        /// </summary>
        private readonly IUidRendererState _rendererState;

        /// <summary>
        /// Abort-only buttons, shown whenever no request view model is current.
        /// </summary>
        private readonly IEnumerable<ButtonViewModel> _defaultButtons;

        /// <summary>
        /// The buttons to display when an action request is started
        /// </summary>
        private IEnumerable<ButtonViewModel> _buttons;

        /// <summary>
        /// The current action request being processed.
        /// </summary>
        private ActionRequestViewModel _currentActionRequest;

        /// <summary>
        /// The current async result associated with the current action request
        /// </summary>
        private ManualAsyncResult<string> _currentAsyncResult;

        /// <summary>
        /// The currently selected action prompt.
        /// </summary>
        private string _prompt;

        /// <summary>
        /// Backing field for Next button's can execute state - a new action request can be show depending on prior action request button states.
        /// </summary>
        private bool _nextCommandEnabled;

        /// <summary>
        /// Indicates that pending action is currently busy waiting for a nested action to finish executing.
        /// </summary>
        private bool _isExecutingNestedAction;

        /// <summary>
        /// Constructor for the Pending Action View Model.
        /// </summary>
        /// <param name="rendererState">Defines the current device render state.</param>
        /// <param name="abortCommand">The DelegateCommand corresponding to the Abort button.</param>
        /// <param name="label">The device's most recent action label.</param>
        /// <param name="help">The device's most recent action help.</param>
        internal PendingActionViewModel(IUidRendererState rendererState, ICommand abortCommand,
            string label, string help)
            : base(rendererState)
        {
            _rendererState = rendererState;
            _abortCommand = abortCommand;

            // Next always completes the current request. Its can-execute reads the field directly,
            // so changes must go through NextCommandEnabled, or the button will not re-query.
            _nextCommand = new DelegateCommand(
                delegate
                {
                    FinishCurrentActionRquest();
                },
                delegate
                {
                    return _nextCommandEnabled;
                });
            // Set through the field, because no binding exists yet to notify.
            _nextCommandEnabled = true;

            Label = label;
            Help = help;

            _okText = GetLocalizedString(ResourceKey.OkTextKey);
            _abortText = GetLocalizedString(ResourceKey.AbortTextKey);
            _nextText = GetLocalizedString(ResourceKey.NextTextKey);
            _pendingActionHelpIcon = LocalizedResources[ResourceKey.PendingActionHelpIconKey];
            // Both fields start as the same array; the shown buttons fall back to it whenever the
            // current request is cleared.
            _buttons = _defaultButtons = new[] {new ButtonViewModel(AbortText, AbortCommand)};
            _currentAsyncResult = null;
            _currentActionRequest = null;
        }

        /// <summary>
        /// Gets or sets the Prompt.
        /// </summary>
        public String Prompt
        {
            get { return _prompt; }

            set
            {
                // An equal value raises no notification.
                if (_prompt == value)
                {
                    return;
                }

                _prompt = value;
                OnPropertyChanged("Prompt");
            }
        }

        /// <summary>
        /// Gets the command to execute when the Abort button is clicked.
        /// </summary>
        public ICommand AbortCommand
        {
            get { return _abortCommand; }
        }

        /// <summary>
        /// Gets the command to execute when the Next button is clicked.
        /// </summary>
        public ICommand NextCommand
        {
            get { return _nextCommand; }
        }

        /// <summary>
        /// Gets whether the pending action is waiting for a nested action to finish.
        /// </summary>
        public bool IsExecutingNestedAction
        {
            get { return _isExecutingNestedAction; }
            internal set
            {
                _isExecutingNestedAction = value;
                // Raises IsEnabled, because that property is derived from this field. Bindings to
                // IsExecutingNestedAction itself receive no change notification.
                OnPropertyChanged("IsEnabled");
            }
        }

        /// <summary>
        /// Gets whether buttons can be pressed.
        /// </summary>
        public bool IsEnabled
        {
            get { return !_isExecutingNestedAction; }
        }

        /// <summary>
        /// Gets the colluction of buttons to display when an action request is started
        /// </summary>
        public IEnumerable<ButtonViewModel> Buttons
        {
            get { return _buttons; }
        }

        /// <summary>
        /// Gets the current action request being processed.
        /// </summary>
        public ActionRequestViewModel CurrentActionRequest
        {
            get { return _currentActionRequest; }
        }

        /// <summary>
        /// Gets the help icon.
        /// </summary>
        public Object PendingActionHelpIcon
        {
            get { return _pendingActionHelpIcon; }
        }

        /// <summary>
        /// Gets the text for the OK button.
        /// </summary>
        public string OkText
        {
            get { return _okText; }
        }

        /// <summary>
        /// Gets the text for the Abort button.
        /// </summary>
        public string AbortText
        {
            get { return _abortText; }
        }

        /// <summary>
        /// Gets the text for the Next button.
        /// </summary>
        public string NextText
        {
            get { return _nextText; }
        }

        /// <summary>
        /// Completes the current action reqeuest so that the current async response
        /// result is completed.
        /// </summary>
        public void FinishCurrentActionRquest()
        {
            // Requires a current request and a pending async result. The response is built before
            // the request view model is disposed, since it reads the user's input. The result is
            // detached before completion is reported, so code run by the completion can start a
            // new request without hitting the one-at-a-time check.
            string serializedString = _currentActionRequest.CreateResponseUidXml();
            ManualAsyncResult<string> currentAsyncResult = _currentAsyncResult;
            _currentAsyncResult = null;
            SetCurrentActionRequestViewModelAndUpdateButtons(null);
            currentAsyncResult.ReportCompletion(serializedString);
            // Next is re-enabled so that the following request starts with it usable.
            NextCommandEnabled = true;
        }

        /// <inheritdoc />
        public void FailCurrentActionRequest(Exception exception)
        {
            // Posted to the dispatcher, so the current request is read when the posted delegate
            // runs, not when this is called. The IsCompleted check keeps a request that has
            // already finished from being reported twice. Next is re-enabled even when nothing was
            // pending.
            _rendererState.Dispatcher.BeginInvoke((Action) (() =>
            {
                if (_currentAsyncResult != null && !_currentAsyncResult.IsCompleted)
                {
                    ManualAsyncResult<string> currentAsyncResult = _currentAsyncResult;
                    _currentAsyncResult = null;
                    SetCurrentActionRequestViewModelAndUpdateButtons(null);
                    currentAsyncResult.ReportFailure(exception);
                }

                NextCommandEnabled = true;
            }));
        }

        /// <summary>
        /// Cancellation is reported to the caller as a failure carrying OperationCanceledException.
        /// </summary>
        public void CancelCurrentActionRequest()
        {
            FailCurrentActionRequest(new OperationCanceledException());
        }

        /// <summary>
        /// Drops the pending result without completing or failing it, and leaves the Next state
        /// unchanged.
        /// </summary>
        public void ResetCurrentActionRequestAndButtons()
        {
            _currentAsyncResult = null;
            SetCurrentActionRequestViewModelAndUpdateButtons(null);
        }

        /// <summary>
        /// Handles the action request by first creating the ActionRequestViewModel and
        /// then by setting the property CurrentActionRequest.
        /// </summary>
        /// <param name="asyncResult">The async result</param>
        /// <param name="actionRequest">The action request to turn into an ActionRequestViewModel</param>
        /// <param name="editContext">Edit context in which any UID elements are rendered.</param>
        /// <param name="traceLevel">Trace settings for the UID renderer.</param>
        /// <param name="context">Context exchanged between UID and FDI Engine.</param>
        /// <param name="customViewFactory">Custom's view factory used by DDO</param>
        internal void HandleActionRequest(ManualAsyncResult<string> asyncResult, ActionRequestT actionRequest,
            IEditContext editContext, TraceEventTypes traceLevel, Context context, ViewsFactory customViewFactory)
        {
            // Only one request can be in progress. A new one is refused until the previous one is
            // finished, failed or reset.
            if (_currentActionRequest != null)
            {
                throw new UiEngineException(UiEngineErrorCode.FailedToHandleActionRequest,
                    new Exception("Cannot start action request before previous request is completed."));
            }

            ActionRequestViewModel actionRequestViewModel = CreateActionRequestViewModel(actionRequest.Item,
                editContext, traceLevel, context, customViewFactory);

            // Null means the item type, or the input type within it, is not supported.
            if (actionRequestViewModel == null)
            {
                throw new UiEngineException(UiEngineErrorCode.FailedToHandleActionRequest,
                    new Exception("Cannot create request view model"));
            }

            // The result and view model are set before Initialize, so a failed initialization can
            // fail this request through OnInitialization. Buttons stay disabled until that
            // callback runs.
            _currentAsyncResult = asyncResult;
            SetCurrentActionRequestViewModelAndUpdateButtons(actionRequestViewModel);
            IsExecutingNestedAction = true;

            actionRequestViewModel.Initialize(OnInitialization);
        }

        /// <summary>
        /// Callback invoked after new action view model is initialized.
        /// </summary>
        /// <param name="succeeded">Whether view model was initialized correctly.</param>
        private void OnInitialization(bool succeeded)
        {
            // Buttons are re-enabled whether or not initialization succeeded. A failure is then
            // reported through the dispatcher.
            IsExecutingNestedAction = false;

            if (succeeded)
            {
                return;
            }

            FailCurrentActionRequest(new UiEngineException(UiEngineErrorCode.ActionReturnedError));
        }

        /// <summary>
        /// Creates an instance of an ActionRequestViewModel given the ActionRequestT.
        /// </summary>
        /// <param name="actionRequestItem">The action request T item describing the action.</param>
        /// <param name="editContext">The object that implements IEditContext to be used that allows the render to provide the correct data context.</param>
        /// <param name="traceLevel">The object that provides the defined trace settings.</param>
        /// <param name="context">Context exchanged between UID and FDI Engine.</param>
        /// <param name="customViewFactory">Custom's view factory used by DDO</param>
        /// <returns>The created ActionRequestViewModel, or null if the ActionRequestT is not parsable.</returns>
        private ActionRequestViewModel CreateActionRequestViewModel(object actionRequestItem,
            IEditContext editContext, TraceEventTypes traceLevel, Context context, ViewsFactory customViewFactory)
        {
            UidRequestT uidRequest = actionRequestItem as UidRequestT;
            if (uidRequest != null)
            {
                return new MenuDisplayRequestViewModel(this, uidRequest, editContext, traceLevel, context,
                    customViewFactory);
            }
            AbortRequestT abortRequest = actionRequestItem as AbortRequestT;
            if (abortRequest != null)
            {
                return new AbortRequestViewModel(this, abortRequest);
            }
            InfoRequestT infoRequest = actionRequestItem as InfoRequestT;
            if (infoRequest != null)
            {
                return new InfoRequestViewModel(this, infoRequest);
            }
            AcknowledgementRequestT acknowledgementRequest = actionRequestItem as AcknowledgementRequestT;
            if (acknowledgementRequest != null)
            {
                return new AcknowledgeRequestViewModel(this, acknowledgementRequest);
            }
            DelayMessageRequestT delayRequest = actionRequestItem as DelayMessageRequestT;
            if (delayRequest != null)
            {
                return new DelayRequestViewModel(this, delayRequest);
            }
            SelectionRequestT selectionRequest = actionRequestItem as SelectionRequestT;
            if (selectionRequest != null)
            {
                return new SelectionRequestViewModel(this, selectionRequest);
            }
            ParameterInputRequestT parameterInputRequest = actionRequestItem as ParameterInputRequestT;
            if (parameterInputRequest != null)
            {
                return new ParameterInputRequestViewModel(this, parameterInputRequest, editContext);
            }
            InputRequestT inputRequest = actionRequestItem as InputRequestT;
            // Input requests without an initial value item return null, so HandleActionRequest
            // throws. The input view models can therefore rely on InitialValue.Item being
            // non-null.
            if (inputRequest != null && inputRequest.InputValue != null && inputRequest.InputValue.InitialValue != null
                && inputRequest.InputValue.InitialValue.Item != null)
            {
                return CreateInputRequestViewModel(inputRequest);
            }

            // Other Action Request Types
            return null;
        }

        /// <summary>
        /// From the inputRequest object, create the appropriate type of InputRequestViewModel. Type is determined by the UID element declaring the input
        /// type.
        /// </summary>
        /// <param name="inputRequest">The object representing Input Request </param>
        /// <returns>An instance of InputRequestViewModelBase</returns>
        private ActionRequestViewModel CreateInputRequestViewModel(InputRequestT inputRequest)
        {
            // If type missing, create default type based on initial value (as specified by UID schema)
            if (inputRequest.InputValue.Type == null || inputRequest.InputValue.Type.Item == null)
            {
                // When no input type is given, the kind of the initial value decides the view.
                return CreateInputRequestViewModelUsingInitialValue(inputRequest);
            }

            var item = inputRequest.InputValue.Type.Item;
            // Chosen by the runtime type of Type.Item. Any other type returns null, and the
            // request is refused.
            if (item is BitEnumerationItemListT)
            {
                return new BitEnumInputRequestViewModel(this, inputRequest);
            }
            if (item is EnumerationItemListT)
            {
                return new EnumInputRequestViewModel(this, inputRequest);
            }
            if (item is DateTimeDataT)
            {
                return new DateTimeInputRequestViewModel(this, inputRequest);
            }
            if (item is NumericDataT)
            {
                return new NumericInputRequestViewModel(this, inputRequest);
            }
            if (item is StringT)
            {
                return new StringInputRequestViewModel(this, inputRequest);
            }

            // action request type not supported
            return null;
        }

        /// <summary>
        /// From the inputRequest object, create the appropriate type of InputRequestViewModel. Type is inferred from initial value, 
        /// since UID element does not specify input type.
        /// </summary>
        /// <param name="inputRequest">The object representing Input Request </param>
        /// <returns>An instance of InputRequestViewModelBase</returns>
        private ActionRequestViewModel CreateInputRequestViewModelUsingInitialValue(InputRequestT inputRequest)
        {
            var initValType = inputRequest.InputValue.InitialValue.ItemElementName;
            switch (initValType)
            {
                case FdiVariantType.Integer:
                case FdiVariantType.UnsignedInteger:
                case FdiVariantType.Float:
                case FdiVariantType.Double:
                // Booleans are also handled by the numeric input view.
                case FdiVariantType.Boolean:
                    // Floats are treated as unitless numeric
                    return new NumericInputRequestViewModel(this, inputRequest);
                case FdiVariantType.String:
                    return new StringInputRequestViewModel(this, inputRequest);
                case FdiVariantType.Time:
                case FdiVariantType.Date:
                case FdiVariantType.DateTime:
                case FdiVariantType.Duration:
                    return new DateTimeInputRequestViewModel(this, inputRequest);
                // The type is traced, then null is returned, which makes HandleActionRequest
                // throw.
                default:
                    // Not supported initial value
                    Trace(TraceEventTypes.Error, "Not supported initial value. Type: " + initValType);
                    return null;
            }
        }

        /// <summary>
        /// Shows an error message as the current action request.
        /// </summary>
        /// <param name="errorMessage">The error message to be displayed.</param>
        /// <param name="okPressed">The method to be executed after the ErrorResponseViewModel's close button was pressed.</param>
        internal void ShowError(string errorMessage, Action okPressed)
        {
            // Replaces, and thereby disposes, any current request view model without completing or
            // failing its pending async result.
            var errorMsgView = new ErrorRequestViewModel(this, errorMessage, okPressed);
            SetCurrentActionRequestViewModelAndUpdateButtons(errorMsgView);
        }

        /// <summary>
        /// set the value of the CurrentActionRequest and also update the rendered buttons to match the action request's UI
        /// </summary>
        /// <param name="actionRequestViewModel">The value to set CurrentActionRequest</param>
        private void SetCurrentActionRequestViewModelAndUpdateButtons(ActionRequestViewModel actionRequestViewModel)
        {
            // The same instance is neither disposed nor re-notified. Otherwise the old view model
            // is disposed before being replaced, and null restores the default buttons.
            if (_currentActionRequest == actionRequestViewModel)
            {
                return;
            }

            if (_currentActionRequest != null)
            {
                _currentActionRequest.Dispose();
            }

            _currentActionRequest = actionRequestViewModel;
            OnPropertyChanged("CurrentActionRequest");
            _buttons = (actionRequestViewModel != null) ? actionRequestViewModel.Buttons : _defaultButtons;
            OnPropertyChanged("Buttons");
        }

        // data accessor for viewmodels contained withing the pending action view model
        internal bool NextCommandEnabled
        {
            get { return _nextCommandEnabled; }
            set
            {
                // CanExecuteChanged is fired only on an actual change.
                if (_nextCommandEnabled == value)
                {
                    return;
                }

                _nextCommandEnabled = value;
                _nextCommand.FireCanExecuteChanged();
            }
        }

        // Should only be used by action request view models
        internal ManualAsyncResult<string> CurrentAsyncResult
        {
            get { return _currentAsyncResult; }
        }

        // Should only be used by action request view models
        internal IUidRendererState RendererState
        {
            get { return _rendererState; }
        }
    }
}
