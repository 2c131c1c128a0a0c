using System;
using System.Collections.Generic;
using System.Xml;
using Fdi.Ui.DataModel;
using Fdi.Ui.Presentation;

namespace Fdi.Ui.ViewModel.PendingAction
{
    /// <summary>
    /// ViewModel for the dynamic UI "Input Request" UID, which handles input of enumerated values.
    /// </summary>
    public class EnumInputRequestViewModel : InputRequestViewModelBase
    {
        /// <summary>
        /// A read-only list of enumeration items from which the client is to choose.
        /// </summary>
        private readonly IEnumerable<EnumerationItemT> _enumerationItems;

        /// <summary>
        /// The value selected from the enumeration list.
        /// </summary>
        private EnumerationItemT _currentValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="EnumInputRequestViewModel"/> class.
        /// </summary>
        /// <param name="pendingActionViewModel">
        /// The view model that owns this view model.
        /// </param>
        /// <param name="inputRequest">
        /// The details of the input request.
        /// </param>
        /// <exception cref="InvalidOperationException">
        /// Thrown if the type specified by the <paramref name="inputRequest"/> argument is not <see
        /// cref="FdiVariantType.UnsignedInteger"/>, or if the request does not provide the required enumeration item
        /// list, or if the initial value for the request was not one of those.
        /// </exception>
        internal EnumInputRequestViewModel(
            PendingActionViewModel pendingActionViewModel,
            InputRequestT inputRequest)
            : base(pendingActionViewModel, inputRequest)
        {
            // The cast throws InvalidCastException if Type.Item holds something other than an
            // enumeration list. A null Item passes the cast and is rejected by the check below.
            EnumerationItemListT items = (EnumerationItemListT)inputRequest.InputValue.Type.Item;
            if ((items == null) || (items.EnumerationItem == null) || (items.EnumerationItem.Length == 0))
            {
                throw new InvalidOperationException("No bit enumeration items provided for bit enumeration request.");
            }

            this._enumerationItems = items.EnumerationItem;

            ulong initialValue;
            VariantT variant = inputRequest.InputValue.InitialValue;
            // The initial value must be tagged UnsignedInteger and its text must parse as ulong.
            // For example, "3" is accepted, while "-1" and "3.0" fail.
            if ((variant.ItemElementName != FdiVariantType.UnsignedInteger) || !ulong.TryParse(variant.Item.ToString(), out initialValue))
            {
                throw new InvalidOperationException("No initial value provided for bit enumeration request.");
            }

            // If two items share a value, the first one wins. The constructor returns on a match,
            // so reaching the throw below means no item has the initial value.
            foreach (EnumerationItemT item in items.EnumerationItem)
            {
                if (item.Value == initialValue)
                {
                    this.Value = item;
                    return;
                }
            }

            throw new InvalidOperationException("Initial enum value not found in enumeration items.");
        }

        /// <summary>
        /// Gets or sets the value selected from the enumeration list.
        /// </summary>
        public EnumerationItemT Value
        {
            get
            {
                return this._currentValue;
            }

            set
            {
                this._currentValue = value;
                this.OnPropertyChanged("Value");
            }
        }

        /// <summary>
        /// Gets a read-only list of enumeration items from which the client is to choose.
        /// </summary>
        public IEnumerable<EnumerationItemT> EnumList
        {
            get { return this._enumerationItems; }
        }

        /// <summary>
        /// Gets the value to return to the client controller when the 'Next' command becomes available and is
        /// invoked.
        /// </summary>
        /// <returns>
        /// A <see cref="VariantT"/> that specifies that value of the currently-selected enumeration item.
        /// </returns>
        internal override VariantT GetInputValue()
        {
            // With no selection, 0 is sent rather than nothing. The Value setter does not check
            // that a new value belongs to EnumList.
            ulong value = this._currentValue == null ? 0UL : this._currentValue.Value;
            // XmlConvert writes culture-independent text, e.g. 42 becomes "42".
            return new VariantT { Item = XmlConvert.ToString(value), ItemElementName = FdiVariantType.UnsignedInteger };
        }
    }
}
