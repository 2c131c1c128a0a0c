using System;
using System.Globalization;
using System.Xml;
using Fdi.Ui.Common.Utilities;
using Fdi.Ui.DataModel;
using Fdi.Ui.Presentation;
using Fdi.Ui.View;

namespace Fdi.Ui.ViewModel.PendingAction
{
    /// <summary>
    /// ViewModel for the dynamic UI "Input Request" UID, which handles input of numeric values.
    /// </summary>
    public class NumericInputRequestViewModel : InputRequestViewModelBase
    {
        /// <summary>
        /// The localized, formatted version of "Error: The input value is not of the correct data type.".
        /// </summary>
        private readonly string _statusTextBadTypeMismatch;

        /// <summary>
        /// The current culture.
        /// </summary>
        private readonly CultureInfo _currentCulture;

        /// <summary>
        /// The xml variant type of the value contained in this model.
        /// </summary>
        private readonly FdiVariantType _variantType;

        /// <summary>
        /// Expected native type of this numeric input request.
        /// </summary>
        private readonly Type _dotNetType;  // expected data type of numeric input request (System.Single instance, System.Double instance, etc.)

        /// <summary>
        /// The value available for entry in this input.
        /// </summary>
        private object _currentValue;

        /// <summary>
        /// Additional information about the current input status of this input.
        /// </summary>
        private string _statusInfo;

        /// <summary>
        /// The change state of this input.
        /// </summary>
        private ChangeState _changeState;

        /// <summary>
        /// The value as entered by the user.
        /// </summary>
        private string _displayValue;
        /// <summary>
        /// Initializes a new instance of the <see cref="NumericInputRequestViewModel"/> class.
        /// </summary>
        /// <param name="pendingActionViewModel">
        /// The view model that owns this view model.
        /// </param>
        /// <param name="inputRequest">
        /// The details of the input request.
        /// </param>
        internal NumericInputRequestViewModel(
            PendingActionViewModel pendingActionViewModel,
            InputRequestT inputRequest)
            : base(pendingActionViewModel, inputRequest)
        {
            // The culture must be captured before DisplayValue is set at the end, because
            // ParseValue reads it.
            this._currentCulture = pendingActionViewModel.CurrentCulture;
            // The message is resolved once here, so the Value setter can report a mismatch without
            // looking it up each time.
            this._statusTextBadTypeMismatch = GetLocalizedString(ResourceKey.StatusText_Bad_TypeMismatchKey);

            VariantT initialValue = inputRequest.InputValue.InitialValue;
            // An explicit numeric type in the request takes precedence. The type is inferred from
            // the initial value's variant tag only when that type is absent. A non-NumericDataT
            // Item makes the cast throw.
            NumericDataT type = (inputRequest.InputValue.Type != null) && (inputRequest.InputValue.Type.Item != null) ?
                                (NumericDataT)inputRequest.InputValue.Type.Item : this.GetTypeFromInitialValue(initialValue);

            // Each case sets the variant tag and the .NET type as a pair. The Value setter rejects
            // any object whose runtime type is not exactly _dotNetType, so ParseValue must produce
            // these same types.
            switch (type)
            {
                case NumericDataT.FloatingPoint:
                    this._variantType = FdiVariantType.Float;
                    this._dotNetType = typeof(float);
                    break;
                case NumericDataT.Double:
                    this._variantType = FdiVariantType.Double;
                    this._dotNetType = typeof(double);
                    break;
                case NumericDataT.SignedInteger:
                    this._variantType = FdiVariantType.Integer;
                    this._dotNetType = typeof(long);
                    break;
                case NumericDataT.UnsignedInteger:
                    this._variantType = FdiVariantType.UnsignedInteger;
                    this._dotNetType = typeof(ulong);
                    break;
                case NumericDataT.Boolean:
                    this._variantType = FdiVariantType.Boolean;
                    this._dotNetType = typeof(bool);
                    break;
                default:
                    throw new UiEngineException(UiEngineErrorCode.OtherUidParsingError);
            }

            // Even with an explicit type, the initial value must carry the matching tag. For
            // example, a Double type with a Float initial value is rejected.
            if (this._variantType != initialValue.ItemElementName)
            {
                throw new UiEngineException(UiEngineErrorCode.OtherUidParsingError, new Exception("Input request has initial value of wrong type."));
            }

            // This goes last because the DisplayValue setter parses the text and sets Value,
            // ChangeState, StatusInfo and NextCommandEnabled, which need the fields above.
            // Formatting and parsing use the same culture, so double 1.5 under de-DE becomes "1,5"
            // and reads back as 1.5.
            this.DisplayValue = Convert.ToString(initialValue.Item, this._currentCulture);
        } // NumericInputRequestViewModel ctor

        /// <summary>
        /// This mirrors the constructor's mapping in reverse. Any other variant tag is treated as a
        /// parsing error.
        /// </summary>
        private NumericDataT GetTypeFromInitialValue(VariantT initialValue)
        {
            switch (initialValue.ItemElementName)
            {
                case FdiVariantType.Boolean:
                    return NumericDataT.Boolean;

                case FdiVariantType.Integer:
                    return NumericDataT.SignedInteger;

                case FdiVariantType.Float:
                    return NumericDataT.FloatingPoint;

                case FdiVariantType.Double:
                    return NumericDataT.Double;

                case FdiVariantType.UnsignedInteger:  // supported by renderer, but not the server
                    return NumericDataT.UnsignedInteger;
            }

            throw new UiEngineException(UiEngineErrorCode.OtherUidParsingError);
        }

        /// <summary>
        /// Gets or sets the value available for entry in this input.
        /// </summary>
        public object Value
        {
            get
            {
                return this._currentValue;
            }

            private set
            {
                // require that value be of same .NET type as initial value
                if ((value == null) || (value.GetType() != this._dotNetType))
                {
                    this._currentValue = null;
                    this.ChangeState = ChangeState.Error;
                    this.StatusInfo = this._statusTextBadTypeMismatch;
                    this.NextCommandEnabled = false;
                    return;
                }

                this._currentValue = value;
                // Any valid entry resets the state to NotModified, even one that differs from the
                // initial value.
                this.ChangeState = ChangeState.NotModified;
                this.StatusInfo = string.Empty;
                this.NextCommandEnabled = true;
            }
        }

        /// <summary>
        /// Gets or sets the value as entered by the user.
        /// </summary>
        public string DisplayValue
        {
            get
            {
                return this._displayValue;
            }

            set
            {
                this._displayValue = value;
                // The text is stored before it is parsed, so the user's input stays as typed even
                // when parsing fails.
                object newNativeValue = this.ParseValue(value);
                this.Value = newNativeValue;
                // The Value setter raises its ChangeState and StatusInfo events before this
                // DisplayValue event.
                this.OnPropertyChanged("DisplayValue");
            }
        }

        /// <summary>
        /// Attempts to parse the specified string as a value of the appropriate data type for this numeric input request.
        /// </summary>
        /// <param name="text">
        /// The value from which to parse a numeric value.
        /// </param>
        /// <returns>
        /// The specified <paramref name="text"/> parsed into a native .NET numeric value, or <see langword="null"/> if
        /// the string could not be parsed into a valid value for this numeric input request.
        /// </returns>
        private object ParseValue(string text)
        {
            if (text == null)
            {
                return null;
            }

            switch (this._variantType)
            {
                case FdiVariantType.Float:
                    {
                        float value;
                        // Floating-point text is parsed with the request culture and
                        // NumberStyles.Float. This allows a sign, a decimal point and an exponent
                        // but no group separators, so "1,000.5" fails under en-US.
                        return float.TryParse(text, NumberStyles.Float, this._currentCulture, out value) ? value : (object)null;
                    }

                case FdiVariantType.Double:
                    {
                        double value;
                        return double.TryParse(text, NumberStyles.Float, this._currentCulture, out value) ? value : (object)null;
                    }

                case FdiVariantType.Integer:
                    {
                        long value;
                        // Integers are parsed with the thread's current culture, not
                        // _currentCulture, and allow neither decimals nor group separators.
                        // Out-of-range text also yields null, as does "-1" for ulong.
                        return long.TryParse(text, out value) ? value : (object)null;
                    }
                case FdiVariantType.UnsignedInteger:
                    {
                        ulong value;
                        return ulong.TryParse(text, out value) ? value : (object)null;
                    }

                case FdiVariantType.Boolean:
                    {
                        bool value;
                        // Only "True" or "False" is accepted, in any letter case. Culture-specific
                        // words and "1"/"0" yield null.
                        return bool.TryParse(text, out value) ? value : (object)null;
                    }

                default:
                    return null;
            }
        } // ParseValue

        /// <summary>
        /// Gets or sets the change state of this input.
        /// </summary>
        public ChangeState ChangeState
        {
            get
            {
                return this._changeState;
            }

            set
            {
                this._changeState = value;
                this.OnPropertyChanged("ChangeState");
            }
        }

        /// <summary>
        /// Gets or sets the current input status of this input.
        /// </summary>
        public string StatusInfo
        {
            get
            {
                return this._statusInfo;
            }

            set
            {
                this._statusInfo = value;
                this.OnPropertyChanged("StatusInfo");
            }
        }

        /// <summary>
        /// Gets the value to return to the client controller when the 'Next' command becomes available and is
        /// invoked.
        /// </summary>
        /// <returns>
        /// A <see cref="VariantT"/> that specifies the actual value and variant type of this numeric input, or <see
        /// langword="null"/> if the current <see cref="NumericInputRequestViewModel.Value"/> is <see langword="null"/>
        /// (as should be the case only for Boolean requests).
        /// </returns>
        internal override VariantT GetInputValue()
        {
            // numeric input request returns an empty response to cause a refresh of the Data ID
            return this._currentValue == null ? null : new VariantT { Item = this.CurrentValueAsVariantItem(), ItemElementName = this._variantType };
        } // GetInputValue

        /// <summary>
        /// Gets the <see cref="NumericInputRequestViewModel.Value"/> property in an orientation suitable for assigning
        /// to the <see cref="VariantT.Item"/> property.
        /// </summary>
        /// <returns>
        /// A <see cref="VariantT.Item"/>-appropriate representation of the current value available for entry in this
        /// input.
        /// </returns>
        private object CurrentValueAsVariantItem()
        {
            switch (this._variantType)
            {
                case FdiVariantType.Boolean:
                case FdiVariantType.Float:
                case FdiVariantType.Double:
                    // Boolean, float and double are returned as native objects, while the integer
                    // types become XmlConvert strings, e.g. long -5 becomes "-5".
                    return this._currentValue;

                case FdiVariantType.Integer:
                    return XmlConvert.ToString((long)this._currentValue);
                case FdiVariantType.UnsignedInteger:
                    return XmlConvert.ToString((ulong)this._currentValue);
            }

            return null;
        }
    }
}
