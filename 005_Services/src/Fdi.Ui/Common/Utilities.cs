/*
 * Small helpers of the UI engine that share no state: a command that runs a delegate only when its
 * guard allows it, an async result completed once by hand whose waiters block on a wait handle,
 * conversion of UID xml text to typed values and of numbers through printf-style display formats,
 * and a trace call that tolerates a missing trace. The async result wakes its waiters before its
 * callback runs, so the callback can read Result without blocking.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Input;
using System.Xml;
using Fdi.Ui.DataModel;
using Fdi.Ui.ViewModel;

namespace Fdi.Ui.Common
{
    /// <summary>
    /// A command that runs a delegate.
    /// </summary>
    public sealed class DelegateCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public DelegateCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            // execute is required, while a null canExecute means the command can always run.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

        public void Execute(object parameter)
        {
            // Execute checks the guard itself, so a call that bypasses the bound control's
            // CanExecute still does nothing while the guard is false.
            if (CanExecute(parameter))
            {
                _execute(parameter);
            }
        }

        /// <summary>
        /// Tells the bound controls that CanExecute may have changed.
        /// </summary>
        public void FireCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    internal static class EnumExtensions
    {
        /// <summary>
        /// True only when every bit of flag is set in value, so a flag of zero always gives true.
        /// </summary>
        internal static bool HasFlag(DisplayOptions value, DisplayOptions flag) => (value & flag) == flag;
    }
}

namespace Fdi.Ui.Common.Utilities
{
    /// <summary>
    /// An IAsyncResult completed by hand; Result throws the failure it was completed with.
    /// </summary>
    public sealed class ManualAsyncResult<T> : IAsyncResult
    {
        private readonly AsyncCallback _callback;
        private readonly ManualResetEvent _waitHandle = new ManualResetEvent(false);
        private T _result;
        private Exception _failure;
        /// <summary>
        /// Kept as an int so that Interlocked.Exchange can claim it: 0 means pending and 1 means
        /// completed.
        /// </summary>
        private int _completed;

        public ManualAsyncResult(AsyncCallback callback, object asyncState)
        {
            _callback = callback;
            AsyncState = asyncState;
        }

        public object AsyncState { get; }

        public WaitHandle AsyncWaitHandle => _waitHandle;

        public bool CompletedSynchronously => false;

        public bool IsCompleted => _completed != 0;

        /// <summary>
        /// Gets the result; throws the exception the operation failed with.
        /// </summary>
        public T Result
        {
            get
            {
                // Blocks the reading thread until ReportCompletion or ReportFailure has run.
                _waitHandle.WaitOne();
                if (_failure != null)
                {
                    throw _failure;
                }

                return _result;
            }
        }

        public void ReportCompletion(T result) => Complete(result, null);

        /// <summary>
        /// A null exception still counts as a failure, so Result throws instead of returning the
        /// default value.
        /// </summary>
        public void ReportFailure(Exception exception) => Complete(default(T), exception ?? new InvalidOperationException());

        private void Complete(T result, Exception failure)
        {
            // Only the first caller that swaps 0 to 1 completes the operation; any later
            // completion throws, so a stored result is never overwritten.
            if (Interlocked.Exchange(ref _completed, 1) != 0)
            {
                throw new InvalidOperationException("The operation is already completed.");
            }

            _result = result;
            _failure = failure;
            // The fields are written before the handle is set, so a woken waiter finds the result
            // already in place.
            _waitHandle.Set();
            _callback?.Invoke(this);
        }
    }

    /// <summary>
    /// Converts between UID xml values and .NET values.
    /// </summary>
    internal static class Formatter
    {
        internal static bool TryParseXmlStringToValue(string text, FdiVariantType type, out object value)
        {
            try
            {
                switch (type)
                {
                    // XmlConvert reads the invariant xml forms, e.g. "1.5", not culture-specific
                    // text; a format or overflow error gives false and a null value.
                    case FdiVariantType.Integer: value = XmlConvert.ToInt64(text); return true;
                    case FdiVariantType.UnsignedInteger: value = XmlConvert.ToUInt64(text); return true;
                    case FdiVariantType.Float: value = XmlConvert.ToSingle(text); return true;
                    case FdiVariantType.Double: value = XmlConvert.ToDouble(text); return true;
                    case FdiVariantType.Boolean: value = XmlConvert.ToBoolean(text); return true;
                    case FdiVariantType.Duration: value = XmlConvert.ToTimeSpan(text); return true;
                    case FdiVariantType.String: value = text; return true;
                    // Every type not listed above is read as an xml date-time that keeps its kind.
                    default: value = XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.RoundtripKind); return true;
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                value = null;
                return false;
            }
        }

        /// <summary>
        /// Formats a value by a C printf format, as an EDD display format gives it (e.g. "%6.2f" or "6.2f").
        /// </summary>
        internal static string Printf(string format, double value, CultureInfo culture)
        {
            // The groups are flags, width, precision and conversion, and the length modifiers h, l
            // and L are skipped. For "%6.2f" the flags are empty, the width is 6, the precision is
            // "2" and the type is 'f'. Only the first match is formatted.
            Match match = Regex.Match(format, @"%?([-+ 0#]*)(\d*)(?:\.(\d+))?[hlL]*([diuxXoeEfgG])");
            if (!match.Success)
            {
                // A format with no recognized conversion falls back to the value's plain culture
                // text.
                return value.ToString(culture);
            }

            string flags = match.Groups[1].Value;
            int width = match.Groups[2].Value.Length > 0 ? int.Parse(match.Groups[2].Value) : 0;
            string precision = match.Groups[3].Value;
            char type = match.Groups[4].Value[0];
            string text;
            switch (type)
            {
                case 'd':
                case 'i':
                // The long cast truncates toward zero, and the precision sets a minimum digit
                // count: "%.3d" of 7.9 gives "007".
                case 'u': text = ((long)value).ToString("D" + precision, culture); break;
                case 'x':
                case 'X': text = ((long)value).ToString(type + precision, culture); break;
                // Octal output ignores both the precision and the culture.
                case 'o': text = Convert.ToString((long)value, 8); break;
                // As in printf, the f, e, E and g conversions use six digits when no precision is
                // given.
                case 'f': text = value.ToString("F" + (precision.Length > 0 ? precision : "6"), culture); break;
                case 'e':
                case 'E': text = value.ToString(type + (precision.Length > 0 ? precision : "6"), culture); break;
                default: text = value.ToString("G" + (precision.Length > 0 ? precision : "6"), culture); break;
            }

            // Only non-negative values get a plus sign, because negative text already carries its
            // minus.
            if (flags.Contains("+") && value >= 0)
            {
                text = "+" + text;
            }

            if (flags.Contains("-"))
            {
                text = text.PadRight(width);
            }
            else if (flags.Contains("0") && text.Length < width)
            {
                // The zeros go after any sign: "-1.5" with a width of 6 becomes "-001.5".
                int digits = text.StartsWith("-") || text.StartsWith("+") ? 1 : 0;
                text = text.Insert(digits, new string('0', width - text.Length));
            }
            else
            {
                // A width of 0, or one shorter than the text, leaves the text unchanged; it is
                // never cut.
                text = text.PadLeft(width);
            }

            // The text around the conversion is kept: "T=%6.2f C" with 3.14159 gives "T=  3.14 C".
            return format.Substring(0, match.Index) + text + format.Substring(match.Index + match.Length);
        }
    }

    /// <summary>
    /// An object whose release completes asynchronously.
    /// </summary>
    internal interface IAsyncUninitialization
    {
        void Uninitialize(Action<Exception> continuation);
    }
}

namespace Fdi.Ui.Extensions
{
    /// <summary>
    /// With a null trace the call does nothing; the source passed on is always empty.
    /// </summary>
    internal static class TraceExtensions
    {
        /// <summary>
        /// Traces through a host trace that may be missing.
        /// </summary>
        internal static void TraceEvent(this uFDI.Infrastructure.Frame.ITrace trace, uFDI.Infrastructure.Frame.TraceEventTypes eventType, string message)
            => trace?.TraceEvent(eventType, string.Empty, message);
    }
}
