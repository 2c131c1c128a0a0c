using System;
using System.Collections.Generic;
using System.Linq;
using Fdi.Ui.DataModel;
using Fdi.Ui.Presentation;

namespace Fdi.Ui.ViewModel.PendingAction
{
    /// <summary>
    /// ViewModel for the dynamic UI "Selection Request" UID.
    /// </summary>
    public class SelectionRequestViewModel : ActionRequestViewModel
    {
        /// <summary>
        /// The list of options from which the user is to select one.
        /// </summary>
        private readonly IEnumerable<string> _options;

        /// <summary>
        /// The zero-based index of the selected item from the selection list.
        /// </summary>
        private int _indexOfSelectedItemOption;

        /// <summary>
        /// Initializes a new instance of the <see cref="SelectionRequestViewModel"/> class.
        /// </summary>
        /// <param name="pendingActionViewModel">
        /// The view model that owns this instance.
        /// </param>
        /// <param name="selectionRequest">
        /// The parameters of the selection request.
        /// </param>
        /// <exception cref="InvalidOperationException">
        /// Thrown if the <paramref name="selectionRequest"/> argument does not contain any options to select from.
        /// </exception>
        internal SelectionRequestViewModel(
            PendingActionViewModel pendingActionViewModel,
            SelectionRequestT selectionRequest)
            : base(pendingActionViewModel.RendererState)
        {
            this.Prompt = selectionRequest.Prompt;

            if ((selectionRequest.OptionList == null) || (selectionRequest.OptionList.Option == null) || (selectionRequest.OptionList.Option.Length == 0))
            {
                throw new InvalidOperationException("Received selection request without option list.");
            }

            // Select is deferred, so labels are read from the option array each time Options is
            // enumerated.
            this._options = selectionRequest.OptionList.Option.Select(o => o.Label);
            // Index 0 preselects the first option; the check above guarantees that at least one
            // option exists.
            this._indexOfSelectedItemOption = 0;

            this.Buttons = new[]
            {
                new ButtonViewModel(pendingActionViewModel.AbortText, pendingActionViewModel.AbortCommand),
                new ButtonViewModel(pendingActionViewModel.NextText, pendingActionViewModel.NextCommand)
            };
        }

        /// <summary>
        /// Gets a read-only list of options from which the user is to select one.
        /// </summary>
        public IEnumerable<string> Options
        {
            get { return this._options; }
        }

        /// <summary>
        /// Gets or sets the zero-based index of the selected item from the selection list.
        /// </summary>
        public int IndexOfSelectedOption
        {
            get
            {
                return this._indexOfSelectedItemOption;
            }

            set
            {
                // No range check is made, so any int, even a negative one or one past the last
                // option, is stored and later sent.
                this._indexOfSelectedItemOption = value;
                this.OnPropertyChanged("IndexOfSelectedOption");
            }
        }

        /// <summary>
        /// Creates the response unique id xml.
        /// </summary>
        /// <returns>
        /// The response uid xml.
        /// </returns>
        internal override string CreateResponseUidXml()
        {
            // In an unchecked context, a negative index wraps when cast, e.g. -1 becomes
            // 18446744073709551615. The index counts from zero in the order of the option list.
            SelectionResponseT actionResponseContent = new SelectionResponseT { SelectedOption = (ulong)this._indexOfSelectedItemOption };
            return CreateResponseUidXmlHelper(ActionResponseType.SelectionResponse, actionResponseContent);
        }
    }
}
