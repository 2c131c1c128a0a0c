using System;
using System.Collections.Generic;
using Fdi.Ui.Common.Utilities;
using Fdi.Ui.DataModel;
using Fdi.Ui.Presentation;

namespace Fdi.Ui.ViewModel.PendingAction
{
    /// <summary>
    /// Represents a view model for a single dynamic UI "action request" UID.
    /// </summary>
    /// <remarks>
    /// Derived classes of this view model represent the Type 1 - Action Request UIDs specified in Part VIII, Section
    /// 6.4.
    /// </remarks>
    public abstract class ActionRequestViewModel : ViewModelBase
    {
        /// <summary>
        /// Header text for the input request.
        /// </summary>
        private string _prompt;

        /// <summary>
        /// The list of buttons to enable for this request.
        /// </summary>
        private IEnumerable<ButtonViewModel> _buttons;

        /// <summary>
        /// Initializes a new instance of the <see cref="ActionRequestViewModel"/> class.
        /// </summary>
        /// <param name="rendererState">
        /// State of the UID rendering engine.
        /// </param>
        internal ActionRequestViewModel(IUidRendererState rendererState)
            : base(rendererState)
        {
        }

        /// <summary>
        /// Gets or sets header text for the input request.
        /// </summary>
        public string Prompt
        {
            get
            {
                return this._prompt;
            }

            set
            {
                // An unchanged prompt returns early so that PropertyChanged is not raised for a
                // no-op assignment.
                if (this._prompt == value)
                {
                    return;
                }

                this._prompt = value;
                this.OnPropertyChanged("Prompt");
            }
        }

        /// <summary>
        /// Gets or sets the list of buttons to enable for this request.
        /// </summary>
        public IEnumerable<ButtonViewModel> Buttons
        {
            get
            {
                return this._buttons;
            }

            set
            {
                // Arrays do not override Equals, so a new array holding the same buttons still
                // counts as a change and raises the event.
                if (Object.Equals(this._buttons, value))
                {
                    return;
                }

                this._buttons = value;
                this.OnPropertyChanged("Buttons");
            }
        }

        /// <summary>
        /// Creates the response unique id xml.
        /// </summary>
        /// <returns>
        /// The response uid xml.
        /// </returns>
        internal abstract string CreateResponseUidXml();

        /// <summary>
        /// Initializes the request and reports the outcome through the specified continuation.
        /// </summary>
        /// <param name="continuation">The acknowledgement method after setting is completed.</param>
        /// <remarks>By default, the initializer will accept without any processing.</remarks>
        internal virtual void Initialize(Action<bool> continuation)
        {
            // The default accepts at once: the continuation runs with true before Initialize
            // returns. Overrides may defer the call or report false.
            continuation(true);
        }

        /// <summary>
        /// Helper method to create the XML for the <see cref="ActionResponseT"/> content of an action response UID.
        /// </summary>
        /// <param name="actionResponseElementName">
        /// The name of the XML element to wrap the specified <paramref name="actionResponseContent"/>.
        /// </param>
        /// <param name="actionResponseContent">
        /// The action response content.
        /// </param>
        /// <returns>
        /// A string consisting of the serialized XML content for the action response UID.
        /// </returns>
        internal static string CreateResponseUidXmlHelper(ActionResponseType actionResponseElementName, object actionResponseContent)
        {
            // The element name and the content go together. ItemElementName selects the element
            // that wraps Item, so a SelectionResponse name needs a SelectionResponseT content, for
            // example.
            UidLayoutInformation layoutInformation = new UidLayoutInformation
            {
                Item = new ActionResponseT { Item = actionResponseContent, ItemElementName = actionResponseElementName }
            };

            return UidXmlSerializer.Serialize(layoutInformation);
        }
    }
}
