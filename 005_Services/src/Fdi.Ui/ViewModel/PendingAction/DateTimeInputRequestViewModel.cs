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
    /// ViewModel for a dynamic-UID date/time input request.
    /// </summary>
    public class DateTimeInputRequestViewModel : InputRequestViewModelBase
    {
        /// <summary>
        /// The EDD base date (January 1, 1972).
        /// </summary>
        private static readonly DateTime EddBaseDate = new DateTime(1972, 1, 1, 0, 0, 0, 0);  // use this instead of DateTime.MinValue for time of day values

        /// <summary>
        /// The localized, formatted version of "Error: The input value is not of the correct data type.".
        /// </summary>
        private readonly string _statusTextBadTypeMismatch;

        /// <summary>
        /// The FDI date/time type this request is for.
        /// </summary>
        private readonly DateTimeDataT _type;

        /// <summary>
        /// The variant type indicated by the initial value (FDI date/time type DateTime, which is Time/Date, gets converted to DateTimeVariant).
        /// </summary>
        private readonly FdiVariantType _fdiVariantType;

        /// <summary>
        /// The format string for the date/time as it will be shown to the user.
        /// </summary>
        private readonly string _formatString;

        /// <summary>
        /// The initial input value (a DateTime instance for Time/Date/DateTime requests, a TimeSpan instance for duration/timevalue artifical server requests).
        /// </summary>
        private readonly object _initialValue;  // DateTime for actual date/time types, TimeSpan for artificial Duration/TimeValue request types

        /// <summary>
        /// The actual date/time value.
        /// </summary>
        private object _currentValue;  // DateTime for actual date/time types, TimeSpan for artificial Duration/TimeValue request types

        /// <summary>
        /// The date/time value as formatted by the renderer.
        /// </summary>
        private string _displayValue;

        /// <summary>
        /// The change state of the current input.
        /// </summary>
        private ChangeState _changeState;

        /// <summary>
        /// The text to indicate the change state of the current input.
        /// </summary>
        private string _statusInfo;

        /// <summary>
        /// Initializes a new instance of the <see cref="DateTimeInputRequestViewModel"/> class.
        /// </summary>
        /// <param name="pendingActionViewModel">
        /// The view model that owns this instance.
        /// </param>
        /// <param name="inputRequest">
        /// The input request for which this view model will provide data.
        /// </param>
        /// <exception cref="InvalidOperationException">
        /// Thrown if the <paramref name="inputRequest"/> argument was not a date/time input request, or if the initial value for the input request was not of the correct type.
        /// </exception>
        internal DateTimeInputRequestViewModel(
            PendingActionViewModel pendingActionViewModel,
            InputRequestT inputRequest)
            : base(pendingActionViewModel, inputRequest)
        {
            CultureInfo currentCulture = pendingActionViewModel.CurrentCulture;
            // Looked up once, so the status text keeps the culture in effect at construction.
            this._statusTextBadTypeMismatch = GetLocalizedString(ResourceKey.StatusText_Bad_TypeMismatchKey);

            VariantT initialValue = inputRequest.InputValue.InitialValue;
            // An explicit type in the request takes precedence. Otherwise the type is inferred
            // from the variant kind of the initial value.
            if ((inputRequest.InputValue.Type != null) && inputRequest.InputValue.Type.Item != null)
            {
                this._type = (DateTimeDataT)inputRequest.InputValue.Type.Item;
            }
            else
            {
                this._type = this.GetTypeFromInitialValue(initialValue);
            }

            // True only for a TimeValue request whose initial value arrives as a DateTime variant.
            // That case is edited as a date and time, every other TimeValue as an h:m:s duration.
            bool dateAndTime = (initialValue != null) && (this._type == DateTimeDataT.TimeValue) && (initialValue.ItemElementName == FdiVariantType.DateTime);  // renderer doesn't know the difference between Duration and TimeValue, but we do

            // determine variant type and format string based on DateTimeT format
            switch (this._type)
            {
                case DateTimeDataT.Date:
                    this._fdiVariantType = FdiVariantType.Date;
                    this._formatString = currentCulture.DateTimeFormat.ShortDatePattern;
                    break;
                case DateTimeDataT.DateTime:
                    this._fdiVariantType = FdiVariantType.DateTime;
                    // Time comes before date. Display and parsing use the same pattern, so typed
                    // input must follow this order.
                    this._formatString = currentCulture.DateTimeFormat.ShortTimePattern + " " + currentCulture.DateTimeFormat.ShortDatePattern;
                    break;
                case DateTimeDataT.Duration:
                    this._fdiVariantType = FdiVariantType.Duration;
                    // Shown through FormatString only. For example, 1 day, 2 h, 3 min and 4.5 s
                    // give "1:02:03:04.500000". ParseTimeSpan does not use it.
                    this._formatString = @"d\:hh\:mm\:ss\.ffffff";
                    break;
                case DateTimeDataT.Time:
                    this._fdiVariantType = FdiVariantType.Time;
                    this._formatString = currentCulture.DateTimeFormat.LongTimePattern;
                    break;
                case DateTimeDataT.TimeValue:
                    this._fdiVariantType = dateAndTime ? FdiVariantType.DateTime : FdiVariantType.Duration;
                    this._formatString = dateAndTime ? currentCulture.DateTimeFormat.ShortTimePattern + " " + currentCulture.DateTimeFormat.ShortDatePattern : @"h\:m\:s";
                    break;
                default:
                    // Any other type stops construction with InvalidOperationException.
                    throw new InvalidOperationException("DateTime input request with initial value of invalid type received");
            }

            switch (initialValue.ItemElementName)
            {
                case FdiVariantType.Date:
                case FdiVariantType.Time:
                case FdiVariantType.DateTime:
                    {
                        DateTime? iv = initialValue.Item as DateTime?;
                        // A null item falls back to DateTime.MinValue.
                        this._initialValue = iv ?? DateTime.MinValue;
                        // Assigning DisplayValue also parses it, which sets Value,
                        // NextCommandEnabled, ChangeState and StatusInfo for the initial state.
                        this.DisplayValue = ((DateTime)this._initialValue).ToString(this._formatString, this.CurrentCulture);
                    }

                    break;

                case FdiVariantType.Duration:
                    {
                        object item;
                        // The parse result is not checked. Anything that is not a TimeSpan ends up
                        // as TimeSpan.Zero.
                        Formatter.TryParseXmlStringToValue(initialValue.Item.ToString(), FdiVariantType.Duration, out item);
                        TimeSpan? iv = item as TimeSpan?;
                        this._initialValue = iv ?? TimeSpan.Zero;
                        // The default TimeSpan text, such as "1.02:03:04", is what
                        // TimeSpan.TryParse reads back.
                        this.DisplayValue = ((TimeSpan)this._initialValue).ToString();
                    }
                    break;

                case FdiVariantType.UnsignedInteger:  // renderer supports UnsignedInteger even though the server doesn't send it
                    {
                        // checked makes a value above long.MaxValue throw OverflowException rather
                        // than wrap.
                        long ticks = checked((long)XmlConvert.ToUInt64(initialValue.Item.ToString()));
                        DateTime dt = DateTimeInputRequestViewModel.EddBaseDate;
                        // The value counts 1/32 ms units. 32000 gives 32000 × 10000 / 32 =
                        // 10,000,000 ticks, which is 1 s.
                        dt = dt.AddTicks((ticks * TimeSpan.TicksPerMillisecond) / 32);
                        // Subtracting the base date leaves the elapsed span, so the stored initial
                        // value is a TimeSpan.
                        TimeSpan ts = dt - DateTimeInputRequestViewModel.EddBaseDate;
                        this._initialValue = ts;
                        this.DisplayValue = ts.ToString();
                        break;
                    }
            }

        } // DateTimeInputRequestViewModel ctor

        private DateTimeDataT GetTypeFromInitialValue(VariantT initialValue)
        {
            switch (initialValue.ItemElementName)
            {
                case FdiVariantType.Date:
                    return DateTimeDataT.Date;

                case FdiVariantType.Time:
                    return DateTimeDataT.Time;

                case FdiVariantType.Duration:
                    return DateTimeDataT.Duration;

                // Every variant kind other than Date, Time and Duration, including
                // UnsignedInteger, is treated as DateTime here.
                default:  // DateTime, or Double matching EDD-Base-Date == EMR-Universal-Time-Zero
                    return DateTimeDataT.DateTime;
            }
        }

        /// <summary>
        /// Gets the format string for the date/time as it will be shown to the user.
        /// </summary>
        public string FormatString
        {
            get { return this._formatString; }
        }

        /// <summary>
        /// Gets the FDI date/time type this request is for.
        /// </summary>
        public DateTimeDataT DateTimeType
        {
            get { return this._type; }
        }

        /// <summary>
        /// Gets or sets the actual date/time value. The type of this value depends on the type of the request, as
        /// indicated by the <see cref="DateTimeInputRequestViewModel.DateTimeType"/> and
        /// <see cref="DateTimeInputRequestViewModel.VariantType"/> properties.
        /// </summary>
        public object Value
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
        /// Gets or sets the date/time value as formatted by the renderer. The data type of this value, as least 
        /// syntactically, will be a <see cref="string"/>, regardless of the request type. The method of the view model
        /// parses the string into an actual date/time value, tacking the current culture, the format (which indicates
        /// the request type), and any bound into account.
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

                bool isTypeMismatch;
                this.Value = this.ParseValue(value, out isTypeMismatch);

                // Next is enabled only when the text parsed into a value.
                this.NextCommandEnabled = (this.Value != null) && !isTypeMismatch;

                // Any successful parse resets the state to NotModified, even when the value
                // differs from the initial one.
                this.ChangeState = isTypeMismatch ? ChangeState.Error : ChangeState.NotModified;
                this.StatusInfo = isTypeMismatch ? this._statusTextBadTypeMismatch : string.Empty;

                this.OnPropertyChanged("DisplayValue");
            }
        }

        /// <summary>
        /// Gets the variant type indicated by the initial value. The <see cref="FdiVariantType.DateTime"/> indicator
        /// may be used for both FDI date/time types <see cref="DateTimeDataT.DateTime"/> (which is Time/Date) and <see
        /// cref="DateTimeDataT.TimeValue"/> (which may be Double/Double).
        /// </summary>
        public FdiVariantType VariantType
        {
            get
            {
                return this._fdiVariantType;
            }
        }

        /// <summary>
        /// Gets or sets the change state of the current input.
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
        /// Gets or sets the text to indicate the change state of the current input.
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
        /// A <see cref="VariantT"/> that specifies the actual date/time value and variant type of this date/time input.
        /// </returns>
        internal override VariantT GetInputValue()
        {
            bool isTypeMismatch;

            switch (this._fdiVariantType)
            {
                case FdiVariantType.Date:
                case FdiVariantType.DateTime:
                case FdiVariantType.Time:
                    {
                        DateTime? value = this.ParseDateTime(this.DisplayValue, out isTypeMismatch);
                        // Unparsable text is sent as default(DateTime) rather than failing.
                        return new VariantT { Item = value ?? default(DateTime), ItemElementName = this._fdiVariantType };
                    }

                case FdiVariantType.Duration:
                    {
                        TimeSpan? value = this.ParseTimeSpan(this.DisplayValue, out isTypeMismatch);
                        // Sent as an xs:duration string, for example "PT1H30M" for 90 minutes.
                        // Unparsable text sends the zero duration.
                        return new VariantT { Item = XmlConvert.ToString(value ?? default(TimeSpan)), ItemElementName = this._fdiVariantType };
                    }
            }

            // Any other variant type returns null.
            return null;
        } // GetInputValue
        #region Helpers

        /// <summary>
        /// Parses the specified string as a date/time value using the format and style as appropriate for the request,
        /// the current UI culture, and any bound.
        /// </summary>
        /// <param name="text">
        /// The string to be parsed as a date/time value, as entered by the user.
        /// </param>
        /// <param name="isTypeMismatch">
        /// Receives a payload indicating whether the value is actually of the correct date/time type, irrespective of
        /// being in range. The return value is <c>null</c> if this argument is set to <see langword="true"/>.
        /// </param>
        /// <returns>
        /// A <see cref="DateTime"/> object representing a valid input date/time value for the FDI date/time data type
        /// of this input request and for the defined bounds, or <c>null</c> if the string could not be parsed into a
        /// valid date/time value (as indicated by the setting of the <paramref name="isTypeMismatch"/> output
        /// parameter argument).
        /// </returns>
        private object ParseValue(string text, out bool isTypeMismatch)
        {
            switch (this._fdiVariantType)
            {
                case FdiVariantType.Date:
                case FdiVariantType.DateTime:
                case FdiVariantType.Time:
                    return ParseDateTime(text, out isTypeMismatch);
                case FdiVariantType.Duration:
                    return ParseTimeSpan(text, out isTypeMismatch);
            }

            // Variant types without a parser always count as a mismatch.
            isTypeMismatch = true;
            return null;
        } // ParseValue

        /// <summary>
        /// Parses the specified string as a time span value using the format and style as appropriate for the request,
        /// the current UI culture, and any bound.
        /// </summary>
        /// <param name="text">
        /// The string to be parsed as a time span value, as entered by the user.
        /// </param>
        /// <param name="isTypeMismatch">
        /// Receives a payload indicating whether the value is actually of the correct date/time type, irrespective of
        /// being in range. The return value is <c>null</c> if this argument is set to <see langword="true"/>.
        /// </param>
        /// <returns>
        /// A <see cref="TimeSpan"/> object representing a valid input time span value for the FDI date/time data type
        /// of this input request and for the defined bounds, or <c>null</c> if the string could not be parsed into a
        /// valid date/time value (as indicated by the setting of the <paramref name="isTypeMismatch"/> output
        /// parameter argument).
        /// </returns>
        private TimeSpan? ParseTimeSpan(string text, out bool isTypeMismatch)
        {
            try
            {
                TimeSpan result;
                // Uses the current thread culture, not CurrentCulture of the view model.
                if (TimeSpan.TryParse(text, out result))
                {
                    isTypeMismatch = false;

                    // populate new TimeSpan value with days and milliseconds from original value if we're dealing with TimeValue
                    if ((this._type == DateTimeDataT.TimeValue) && (this._initialValue != null))
                    {
                        TimeSpan? original = this._initialValue as TimeSpan?;
                        if (original.HasValue)
                        {
                            // For TimeValue, only hours, minutes and seconds are editable. Days
                            // and milliseconds come from the initial value. Initial 2.03:04:05.250
                            // and input "10:20:30" give 2.10:20:30.250.
                            return new TimeSpan(original.Value.Days, result.Hours, result.Minutes, result.Seconds, original.Value.Milliseconds);
                        }
                    }

                    return result;
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                // ignored
            }

            // A failed parse and an out-of-range rebuilt TimeSpan both end here as a mismatch.
            isTypeMismatch = true;
            return null;
        } // ParseTimeSpan

        /// <summary>
        /// Parses the specified string as a <see cref="DateTime"/> value using the format and style as appropriate for
        /// the request, the current UI culture, and any bound.
        /// </summary>
        /// <param name="text">
        /// The string to be parsed as a date/time value, as entered by the user.
        /// </param>
        /// <param name="isTypeMismatch">
        /// Receives a payload indicating whether the value is actually of the correct date/time type, irrespective of
        /// being in range. The return value is <c>null</c> if this argument is set to <see langword="true"/>.
        /// </param>
        /// <returns>
        /// A <see cref="DateTime"/> object representing a valid input date/time value for the FDI date/time data type
        /// of this input request and for the defined bounds, or <c>null</c> if the string could not be parsed into a
        /// valid date/time value (as indicated by the setting of the <paramref name="isTypeMismatch"/> output
        /// parameter argument).
        /// </returns>
        private DateTime? ParseDateTime(string text, out bool isTypeMismatch)
        {
            try
            {
                DateTime result;
                // The text must match _formatString exactly, apart from extra white space allowed
                // by AllowWhiteSpaces.
                if (DateTime.TryParseExact(text, this._formatString, this.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out result))
                {
                    isTypeMismatch = false;
                    return result;
                }
            }
            catch (ArgumentException)
            {
                // ignored
            }

            // An ArgumentException from the parse is reported as a mismatch rather than thrown.
            isTypeMismatch = true;
            return null;
        } // ParseDateTime
        #endregion
    }
}
