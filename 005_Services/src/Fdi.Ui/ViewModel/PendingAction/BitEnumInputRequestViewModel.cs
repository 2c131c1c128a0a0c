using System;
using System.Collections.Generic;
using System.Xml;
using Fdi.Ui.Common;
using Fdi.Ui.DataModel;

namespace Fdi.Ui.ViewModel.PendingAction
{
    /// <summary>
    /// Input request shown as one checkbox per bit-enumeration item. The returned value is the
    /// bitwise OR of the checked items' bit values.
    /// </summary>
    public class BitEnumInputRequestViewModel : InputRequestViewModelBase
    {
        /// <summary>
        /// The bit enum descriptions that provide the data for the checkboxes to display
        /// </summary>
        private readonly IEnumerable<BitEnumDescription> _bitEnumDescriptions;

        internal BitEnumInputRequestViewModel(PendingActionViewModel pendingActionViewModel, InputRequestT inputRequest)
            : base(pendingActionViewModel, inputRequest)
        {
            // input must be a BitEnumerationItemList (else we would not be called)
            BitEnumerationItemListT bitEnumDesc = (BitEnumerationItemListT) inputRequest.InputValue.Type.Item;

            // A null Item passes the cast and is rejected here. An Item of another type would
            // already have thrown on the cast.
            if (bitEnumDesc == null || bitEnumDesc.BitEnumerationItem == null ||
                bitEnumDesc.BitEnumerationItem.Length == 0)
            {
                throw new InvalidOperationException("No bit enumeration items provided for bit enumeration request.");
            }

            // InitialValue value is required
            VariantT inputValue = inputRequest.InputValue.InitialValue;
            ulong uintVal;
            // The initial value must be of kind UnsignedInteger and parse as a ulong, e.g. "5"
            // gives 5. Otherwise construction throws and no view model is created.
            if (inputValue.ItemElementName != FdiVariantType.UnsignedInteger ||
                !ulong.TryParse(inputValue.Item.ToString(), out uintVal))
            {
                throw new InvalidOperationException(
                    "No initial value provided for bit enumeration request");
            }

            // create a checkbox description for each bit, checked if the bit is set in the initial value
            var bitEnumDescList = new List<BitEnumDescription>();
            // An item is checked only when all of its bits are set. With an initial value of 4, an
            // item with Value 6 is unchecked (6 & 4 = 4), and an item with Value 0 is always
            // checked.
            foreach (var bitItem in bitEnumDesc.BitEnumerationItem)
            {
                bitEnumDescList.Add(new BitEnumDescription(pendingActionViewModel.RendererState)
                {
                    Description = bitItem.Label,
                    BitValue = bitItem.Value,
                    Help = bitItem.Help,
                    CheckedState = (bitItem.Value & uintVal) == bitItem.Value
                });
            }

            _bitEnumDescriptions = bitEnumDescList;
        }

        /// <summary>
        /// Gets the external value of the input request.
        /// </summary>
        public ulong Value
        {
            get
            {
                // Bits of the initial value that no item covers are dropped. For example, initial
                // 13 with items 1 and 4 yields 5 if both stay checked.
                ulong currentValue = 0;
                foreach (BitEnumDescription desc in _bitEnumDescriptions)
                {
                    if (desc.CheckedState)
                    {
                        currentValue = currentValue | desc.BitValue;
                    }
                }
                return currentValue;
            }
        }

        /// <summary>
        /// Gets the collection of BitEnumerationDescriptions to binding to the data model
        /// containing the display and value data for each checkbox
        /// </summary>
        public IEnumerable<BitEnumDescription> BitEnumDescriptions
        {
            get { return _bitEnumDescriptions; }
        }

        /// <summary>
        /// Returns the binary value of the input request as a VariantT
        /// </summary>
        /// <returns>The VariantT containing the appropriate conversion of the bit enumeration flag value to string</returns>
        internal override VariantT GetInputValue()
        {
            // XmlConvert writes culture-invariant digits, so the response does not depend on the
            // UI culture.
            return new VariantT
            {
                Item = XmlConvert.ToString(Value),
                ItemElementName = FdiVariantType.UnsignedInteger
            };
        }
    }
}
