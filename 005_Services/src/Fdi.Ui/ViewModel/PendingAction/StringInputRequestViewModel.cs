using System;
using Fdi.Ui.DataModel;
using Fdi.Ui.Presentation;

namespace Fdi.Ui.ViewModel.PendingAction
{
    /// <summary>
    /// ViewModel for the dynamic UI "Input Request" UID, which handles input of string values.
    /// </summary>
    public class StringInputRequestViewModel : InputRequestViewModelBase
    {
        /// <summary>
        /// The maximum number of characters supported by values collected by this input request.
        /// </summary>
        private uint _stringLength;

        /// <summary>
        /// The string available for entry in this input.
        /// </summary>
        private string _currentValue = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="StringInputRequestViewModel"/> class.
        /// </summary>
        /// <param name="pendingActionViewModel">
        /// The view model that owns this view model.
        /// </param>
        /// <param name="inputRequest">
        /// The details of the input request.
        /// </param>
        internal StringInputRequestViewModel(
            PendingActionViewModel pendingActionViewModel,
            InputRequestT inputRequest)
            : base(pendingActionViewModel, inputRequest)
        {
            // Without type information there is no length limit, so the value is uint.MaxValue. An
            // Item that is not a StringT makes the cast throw.
            StringT type = null;
            if ((inputRequest.InputValue.Type != null) && (inputRequest.InputValue.Type.Item != null))
            {
                type = (StringT)inputRequest.InputValue.Type.Item;
            }
            this._stringLength = type == null ? uint.MaxValue : type.Length;

            // The initial value must be a non-null String variant, or construction fails.
            VariantT initialValue = inputRequest.InputValue.InitialValue;
            if ((initialValue.Item != null) && (initialValue.ItemElementName == FdiVariantType.String))
            {
                this.Value = initialValue.Item.ToString();
            }
            else
            {
                throw new InvalidOperationException("Invalid initialValue for string input request.");
            }
        }

        /// <summary>
        /// Gets or sets the maximum number of characters supported by values collected by this input request.
        /// </summary>
        public uint StringLength
        {
            get
            {
                return this._stringLength;
            }

            set
            {
                if (this._stringLength != value)
                {
                    this._stringLength = value;
                    this.OnPropertyChanged("StringLength");
                }
            }
        }

        /// <summary>
        /// Gets or sets the string value available for entry in this input.
        /// </summary>
        public string Value
        {
            get
            {
                return this._currentValue;
            }

            set
            {
                // Null is ignored, so Value always holds a string, starting with the empty one. It
                // is not checked against StringLength here.
                if (value != null)
                {
                    this._currentValue = value;
                    this.OnPropertyChanged("Value");
                }
            }
        }

        /// <summary>
        /// Gets the value to return to the client controller when the 'Next' command becomes available and is
        /// invoked.
        /// </summary>
        /// <returns>
        /// A <see cref="VariantT"/> that specifies the actual string value and variant type of this string input.
        /// </returns>
        internal override VariantT GetInputValue()
        {
            return new VariantT { Item = this._currentValue, ItemElementName = FdiVariantType.String };
        } // GetInputValue
    }
}
