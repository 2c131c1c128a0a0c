using System;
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
        private readonly Action<object> _Execute;
        private readonly Func<object, bool> _CanExecute;

        public DelegateCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            this._Execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this._CanExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => this._CanExecute == null || this._CanExecute(parameter);

        public void Execute(object parameter)
        {
            if (this.CanExecute(parameter))
            {
                this._Execute(parameter);
            }
        }

        /// <summary>
        /// Tells the bound controls that CanExecute may have changed.
        /// </summary>
        public void FireCanExecuteChanged() => this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    internal static class EnumExtensions
    {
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
        private readonly AsyncCallback _Callback;
        private readonly ManualResetEvent _WaitHandle = new ManualResetEvent(false);
        private T _Result;
        private Exception _Failure;
        private int _Completed;

        public ManualAsyncResult(AsyncCallback callback, object asyncState)
        {
            this._Callback = callback;
            this.AsyncState = asyncState;
        }

        public object AsyncState { get; }

        public WaitHandle AsyncWaitHandle => this._WaitHandle;

        public bool CompletedSynchronously => false;

        public bool IsCompleted => this._Completed != 0;

        /// <summary>
        /// Gets the result; throws the exception the operation failed with.
        /// </summary>
        public T Result
        {
            get
            {
                this._WaitHandle.WaitOne();
                if (this._Failure != null)
                {
                    throw this._Failure;
                }

                return this._Result;
            }
        }

        public void ReportCompletion(T result) => this.Complete(result, null);

        public void ReportFailure(Exception exception) => this.Complete(default(T), exception ?? new InvalidOperationException());

        private void Complete(T result, Exception failure)
        {
            if (Interlocked.Exchange(ref this._Completed, 1) != 0)
            {
                throw new InvalidOperationException("The operation is already completed.");
            }

            this._Result = result;
            this._Failure = failure;
            this._WaitHandle.Set();
            this._Callback?.Invoke(this);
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
                    case FdiVariantType.Integer: value = XmlConvert.ToInt64(text); return true;
                    case FdiVariantType.UnsignedInteger: value = XmlConvert.ToUInt64(text); return true;
                    case FdiVariantType.Float: value = XmlConvert.ToSingle(text); return true;
                    case FdiVariantType.Double: value = XmlConvert.ToDouble(text); return true;
                    case FdiVariantType.Boolean: value = XmlConvert.ToBoolean(text); return true;
                    case FdiVariantType.Duration: value = XmlConvert.ToTimeSpan(text); return true;
                    case FdiVariantType.String: value = text; return true;
                    default: value = XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.RoundtripKind); return true;
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                value = null;
                return false;
            }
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
    internal static class TraceExtensions
    {
        /// <summary>
        /// Traces through a host trace that may be missing.
        /// </summary>
        internal static void TraceEvent(this uFDI.Infrastructure.Frame.ITrace trace, uFDI.Infrastructure.Frame.TraceEventTypes eventType, string message)
            => trace?.TraceEvent(eventType, string.Empty, message);
    }
}
