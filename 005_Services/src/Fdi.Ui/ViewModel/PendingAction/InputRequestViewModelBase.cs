using Fdi.Ui.DataModel;
using Fdi.Ui.Presentation;

namespace Fdi.Ui.ViewModel.PendingAction
{
    /// <summary>
    /// This is the base class containing the data and views for
    /// a single FDI Info, Prompt, and Acknowledge action.
    /// </summary>
    public abstract class InputRequestViewModelBase : ActionRequestViewModel
    {
        /// <summary>
        /// The wrapper view model which contains this input request view model.
        /// </summary>
        private readonly PendingActionViewModel _pendingActionViewModel;

        /// <summary>
        /// Creates the input request view model with its prompt, label, help and Abort/Next buttons.
        /// </summary>
        /// <param name="pendingActionViewModel">The wrapper pending action view model.</param>
        /// <param name="inputRequest">The input request to present.</param>
        internal InputRequestViewModelBase(PendingActionViewModel pendingActionViewModel, InputRequestT inputRequest)
            : base(pendingActionViewModel.RendererState)
        {
            // Kept so that NextCommandEnabled reads and writes the wrapper's shared Next state
            // instead of its own.
            _pendingActionViewModel = pendingActionViewModel;

            Prompt = inputRequest.Prompt;

            InputValueT inputValue = inputRequest.InputValue;
            Label = inputValue.Label;
            Help = inputValue.Help;

            // Abort comes before Next. The wrapper shows this array in place of its default
            // Abort-only buttons while this request is current.
            Buttons = new ButtonViewModel[]
                      {
                          new ButtonViewModel(pendingActionViewModel.AbortText,
                                              pendingActionViewModel.AbortCommand),
                          new ButtonViewModel(pendingActionViewModel.NextText,
                                              pendingActionViewModel.NextCommand)
                      };
        }

        /// <summary>
        /// Lets a derived input view disable the shared Next button, e.g. while its input is not
        /// acceptable. The wrapper raises CanExecuteChanged only when the value actually changes.
        /// </summary>
        internal bool NextCommandEnabled
        {
            get { return _pendingActionViewModel.NextCommandEnabled; }
            set { _pendingActionViewModel.NextCommandEnabled = value; }
        }

        /// <summary>
        /// Gets the input value from the user as a VariantT
        /// </summary>
        /// <returns>An input value.</returns>
        internal abstract VariantT GetInputValue();

        /// <summary>
        /// Creates the response block composed of the UID element as describe in SRS FDI-685 (DevDescs.doc).
        /// </summary>
        /// <returns>A UID response xml of the UID element composed of the input value.</returns>
        internal override string CreateResponseUidXml()
        {
            // Called when Next completes the request, before this view model is disposed, so the
            // user's current input is what gets sent.
            VariantT inputValue = GetInputValue();

            var inputResponse = new InputResponseT {InputValue = inputValue};

            return CreateResponseUidXmlHelper(ActionResponseType.InputResponse, inputResponse);
        }
    }
}
