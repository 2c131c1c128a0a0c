using System;
using System.Collections.Generic;
using System.Windows;
using Fdi.Ui.Common;
using Fdi.Ui.DataModel;
using Fdi.Ui.Presentation;
using Fdi.Ui.View;
using Fdi.Ui.ViewModel.Layout;
using uFDI.Infrastructure.Dtm.Ui;
using uFDI.Infrastructure.Frame;

namespace Fdi.Ui.ViewModel.PendingAction
{
    /// <summary>
    /// This is the view model for holding the renderer and display data until
    /// the UID Menu Display Request action is unqueued by the UI Engine's input
    /// and processing threads.
    /// </summary>
    public class MenuDisplayRequestViewModel : ActionRequestViewModel
    {
        /// <summary>
        /// The parent pending action wrapper for this action view model
        /// </summary>
        private readonly PendingActionViewModel _pendingActionViewModel;

        /// <summary>
        /// The UidRender to create the aggregate UI in to present to the user of the UID Menu Display.
        /// </summary>
        private UidRenderer _uidRenderer;

        /// <summary>
        /// The button index from the response, to be returned and forwarded
        /// in the respone back to the client.
        /// </summary>
        private UInt64 _buttonIndex;

        /// <summary>
        /// The label of the pending action view model prior to modification by this Uid.
        /// </summary>
        private string _labelOfPendingActionViewModel;

        /// <summary>
        /// The help of the pending action view model prior to modification by this Uid.
        /// </summary>
        private string _helpOfPendingActionViewModel;

        /// <summary>
        /// Whether the instance is disposed.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Constructor for the UID Menu Display Request View Model.
        /// </summary>
        /// <param name="pendingActionViewModel">parent pending action wrapper view model for this action view model</param>
        /// <param name="uidRequest">The UiD Request to process - which consists of the UID with some custom View overrides and remapping if any</param>
        /// <param name="editContext">Edit context in which any UID elements are rendered.</param>
        /// <param name="traceLevel">Trace settings for the UID renderer.</param>
        /// <param name="context">Context exchanged between UID and FDI Engine.</param>
        /// <param name="customViewFactory">Optional ViewsFactory with customs views</param>
        internal MenuDisplayRequestViewModel(PendingActionViewModel pendingActionViewModel, UidRequestT uidRequest,
            IEditContext editContext, TraceEventTypes traceLevel, Context context, ViewsFactory customViewFactory)
            : base(pendingActionViewModel.RendererState)
        {
            _pendingActionViewModel = pendingActionViewModel;
            // The label and help are captured before the renderer's layout overwrites them, so
            // Dispose can restore them.
            _labelOfPendingActionViewModel = _pendingActionViewModel.Label;
            _helpOfPendingActionViewModel = _pendingActionViewModel.Help;
            IUidRendererState rendererState = pendingActionViewModel.RendererState;

            // Create the buttons for this action request
            _buttonIndex = 0;
            // With no button list, the defaults are Abort and Next. Next leaves _buttonIndex at 0,
            // so the response reports button 0.
            if (uidRequest.ButtonList == null || uidRequest.ButtonList.Button == null ||
                uidRequest.ButtonList.Button.Length == 0)
            {
                Buttons = new[]
                          {
                              new ButtonViewModel(pendingActionViewModel.AbortText,
                                                  pendingActionViewModel.AbortCommand),
                              new ButtonViewModel(pendingActionViewModel.NextText,
                                                  pendingActionViewModel.NextCommand)
                          };
            }
            else
            {
                // Abort always comes first. The custom buttons follow with indexes counted from 0
                // that ignore Abort: three labels give Abort, 0, 1, 2.
                var buttonSet = new List<ButtonViewModel> {new ButtonViewModel(pendingActionViewModel.AbortText,
                                                  pendingActionViewModel.AbortCommand)};
                var buttonIndex = (ulong) 0;
                // One command serves every custom button; MenuDisplayButtonPressed tells them
                // apart by the parameter it receives.
                var command = new DelegateCommand(MenuDisplayButtonPressed);
                foreach (LabelT buttonLabel in uidRequest.ButtonList.Button)
                {
                    var buttonViewModel = new ButtonViewModel(buttonLabel.Label, command, buttonIndex);
                    buttonSet.Add(buttonViewModel);
                    buttonIndex++;
                }

                Buttons = buttonSet;
            }

            // Create the UidRenderer
            try
            {
                // When no custom view factory is given, the device UI manager's default factory is
                // used.
                _uidRenderer = new UidRenderer(uidRequest.UidRef, editContext, rendererState.DeviceInstanceUiManager,
                    rendererState.Trace, true, traceLevel, context, CurrentCountry, CurrentCulture,
                    customViewFactory ?? rendererState.DeviceInstanceUiManager.DefaultViewFactory, rendererState.UidSettings, false);
            }
            catch (Exception e)
            {
                // The failure is reported through the dispatcher, so it is handled after this
                // constructor has returned. _uidRenderer stays null and no event is subscribed;
                // Dispose copes with the null renderer.
                rendererState.Dispatcher.BeginInvoke((Action) delegate()
                {
                    var uiEngineException = new UiEngineException(UiEngineErrorCode.UidRendererFailure, e);
                    _pendingActionViewModel.FailCurrentActionRequest(uiEngineException);
                });
                return;
            }

            _uidRenderer.InitializationCompletedEvent += OnUidRendererInitializationComplete;
        }

        /// <summary>
        /// React to when the initialization of the new UidRenderer is complete.
        /// Do not throw as the API will crash if it does.
        /// </summary>
        /// <param name="s">As arg of FrameworkElement.</param>
        /// <param name="e">As arg of FrameworkElement.</param>
        private void OnUidRendererInitializationComplete(object s, InitializationCompletedEventArgs e)
        {
            // Initialization can complete after the request has been dismissed. It is ignored so
            // the restored label and help are not overwritten.
            if (_disposed)
            {
                return;
            }

            if (e.Exception != null)
            {
                var ex = new UiEngineException(UiEngineErrorCode.UidRendererFailure, e.Exception);
                _pendingActionViewModel.FailCurrentActionRequest(ex);
                return;
            }

            // If the content is not a FrameworkElement or its DataContext is not a
            // MenuLayoutViewModel, the parent's label and help are left as they were.
            FrameworkElement content = _uidRenderer.Content as FrameworkElement;
            var menuLayoutViewModel = (content != null) ? content.DataContext as MenuLayoutViewModel : null;
            if (menuLayoutViewModel == null)
            {
                return;
            }

            // Listen for display aggregate layout's Label and Help changes
            _pendingActionViewModel.Label = menuLayoutViewModel.Label;
            _pendingActionViewModel.Help = menuLayoutViewModel.Help;
            // This lambda cannot be unsubscribed later, so the handler checks _disposed instead.
            menuLayoutViewModel.PropertyChanged += (sender, args) =>
                OnLayoutViewModelPropertChanged(args.PropertyName, menuLayoutViewModel);
        }

        /// <summary>
        /// React to when a property in the UidRenderer's layout viewmodel changes.
        /// </summary>
        /// <param name="propertyName">The name of the property that just changed.</param>
        /// <param name="menuLayoutViewModel">The layout viewmodel itself that is the source of the property change.</param>
        private void OnLayoutViewModelPropertChanged(string propertyName, MenuLayoutViewModel menuLayoutViewModel)
        {
            if (_disposed)
            {
                return;
            }

            if (propertyName == "Label")
            {
                _pendingActionViewModel.Label = menuLayoutViewModel.Label;
            }
            else if (propertyName == "Help")
            {
                _pendingActionViewModel.Help = menuLayoutViewModel.Help;
            }
        }

        /// <summary>
        /// Releases the view model when this request is being dismissed by the
        /// the PendingActionsViewModel
        /// </summary>
        /// <param name="disposing">True if disposing resources, false otherwise.</param>
        protected override void Dispose(bool disposing)
        {
            // restore the label and help the pending action view model had before this request
            _disposed = true;
            _pendingActionViewModel.Label = _labelOfPendingActionViewModel;
            _pendingActionViewModel.Help = _helpOfPendingActionViewModel;
            _labelOfPendingActionViewModel = string.Empty;
            _helpOfPendingActionViewModel = string.Empty;
            // Copying to a local and clearing the field makes a second Dispose return at the null
            // check. The close callback still holds the renderer through the local copy.
            var localUidRenderer = _uidRenderer;
            _uidRenderer = null;
            if (localUidRenderer == null)
            {
                return;
            }

            // Unsubscribing before closing keeps a late initialization result from reaching this
            // instance.
            localUidRenderer.InitializationCompletedEvent -= OnUidRendererInitializationComplete;
            // The close runs asynchronously. EndClose errors are only traced because nothing up
            // the call stack could catch them from the callback.
            localUidRenderer.BeginClose(false, ar =>
                                               {
                                                   try
                                                   {
                                                       localUidRenderer.EndClose(ar);
                                                   }
                                                   catch (Exception e)
                                                   {
                                                       Trace(TraceEventTypes.Error, string.Empty, e.ToString());
                                                   }
                                               }, null);
            base.Dispose(disposing);
        }

        /// <summary>
        /// Finish the current action request after any of the menu buttons are pressed.
        /// The response is the key value of the button pressed.
        /// </summary>
        /// <param name="parameter">Value of the corresponding button.</param>
        private void MenuDisplayButtonPressed(object parameter)
        {
            // Any parameter that is not a UInt64 is treated as index 0, the same as the first
            // custom button.
            _buttonIndex = (parameter is UInt64) ? (UInt64) parameter : 0;
            _pendingActionViewModel.FinishCurrentActionRquest();
        }

        /// <summary>
        /// Creates a UID response element wrapped in the FDI response.
        /// </summary>
        /// <returns>A string of the UID element appended with the string in the form of the ResponseT.</returns>
        internal override string CreateResponseUidXml()
        {
            // SelectedButton is 0 unless a custom button reported another index.
            var uidResponse = new UidResponseT {SelectedButton = _buttonIndex};

            return CreateResponseUidXmlHelper(ActionResponseType.UidResponse, uidResponse);
        }

        /// <summary>
        /// Returns the UID renderer which holds the display presentation
        /// </summary>
        public FrameworkElement UidRenderer
        {
            // This is null when renderer construction failed or after Dispose.
            get { return _uidRenderer; }
        }
    }
}
