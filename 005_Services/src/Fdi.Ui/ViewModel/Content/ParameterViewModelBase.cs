/*
 * Wraps one parameter for display and editing. Update refreshes the shown text from the
 * parameter's value, except while an edit is pending or after an edit has failed. Setting
 * DisplayValue parses the text and writes it through the device model asynchronously; the result
 * is checked back on the owner thread, and post-edit actions run if the write succeeded.
 * CompleteModification then records the outcome in ChangeState, ModificationState and
 * ModificationFailure.
 */
using System;
using System.Linq;
using Fdi.Ui.DataModel;
using Fdi.Ui.Presentation;
using Fdi.Ui.ViewModel.Layout;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFDI.Infrastructure.Frame;

namespace Fdi.Ui.ViewModel.Content
{
    public enum ModificationState { NotInModification, CompletingModification, ModificationFailed }

    public enum ModificationFailure { None, InvalidUserInput, WriteFailed }

    /// <summary>
    /// A parameter of a layout: shows its value (updated with the layout) and writes what the user enters
    /// into the edit context, then runs its post-edit actions.
    /// </summary>
    public class ParameterViewModelBase : ViewModelBase, IParameterViewModelBase
    {
        private readonly IUidRendererState _rendererState;
        private readonly DeviceContext _deviceContext;
        private ParameterT _parameter;
        private string _displayValue;
        private ChangeState _changeState;
        private ModificationState _modificationState;
        private ModificationFailure _modificationFailure;
        /// <summary>
        /// True from the start of a write until CompleteModification, so it stays false when input
        /// is rejected before writing.
        /// </summary>
        private bool _isUpdatingServerValue;

        internal ParameterViewModelBase(IUidRendererState rendererState, DeviceContext deviceContext, ParameterT parameter)
            : base(rendererState)
        {
            _rendererState = rendererState;
            _deviceContext = deviceContext;
            Update(parameter);
        }

        internal static IParameterViewModelBase CreateParameterViewModel(IUidRendererState rendererState, DeviceContext deviceContext, ParameterT parameter, MenuLayoutViewModelBase parent, bool isInActionRequest)
        {
            // The parameter is read-only when it is declared so, or when its parent layout is
            // disabled, unless it sits in an action request.
            return new ParameterViewModelBase(rendererState, deviceContext, parameter) { IsReadOnly = parameter.ReadOnly || (parent != null && !parent.IsEnabled && !isInActionRequest) };
        }

        public bool IsReadOnly { get; private set; }

        public string Unit => _parameter.Unit;

        public EnumerationItemT[] EnumerationItems => _parameter.EnumerationItemList?.EnumerationItem;

        /// <summary>
        /// Gets or sets the value as the user sees it; setting it writes the value.
        /// </summary>
        public string DisplayValue
        {
            get => _displayValue;
            set
            {
                // The text is stored and announced before parsing, so the user's entry stays
                // visible even if it is rejected.
                _displayValue = value;
                OnPropertyChanged("DisplayValue");
                WriteValue(value);
            }
        }

        public ChangeState ChangeState
        {
            get => _changeState;
            private set
            {
                _changeState = value;
                OnPropertyChanged("ChangeState");
            }
        }

        public ModificationState ModificationState
        {
            get => _modificationState;
            private set
            {
                _modificationState = value;
                OnPropertyChanged("ModificationState");
            }
        }

        public ModificationFailure ModificationFailure => _modificationFailure;

        public bool IsUpdatingServerValue => _isUpdatingServerValue;

        internal override void Update(object updatedLayout)
        {
            // Anything other than a ParameterT is ignored, and the view model is left as it was.
            if (!(updatedLayout is ParameterT parameter))
            {
                return;
            }

            base.Update(parameter);
            _parameter = parameter;
            // _parameter is always replaced, but the device value does not overwrite the text
            // while a write is pending or after an error, so a failed entry stays visible.
            if (_modificationState == ModificationState.NotInModification && _changeState != ChangeState.Error)
            {
                _displayValue = Format(parameter.Value);
                OnPropertyChanged("DisplayValue");
            }
        }

        private string Format(VariantT value)
        {
            if (value?.Item == null)
            {
                return string.Empty;
            }

            // Values are compared as strings, so a stored 3 matches an item value 3 of another
            // numeric type; a matching label is shown in place of the number.
            EnumerationItemT item = EnumerationItems?.FirstOrDefault(e => e.Value.ToString() == value.Item.ToString());
            return item != null ? item.Label : Convert.ToString(value.Item, CurrentCulture);
        }

        /// <summary>
        /// Parses the user's text as the parameter's type: an enumeration label, a number in the current culture, a date, a duration or a string.
        /// </summary>
        private bool TryParse(string text, out DataValue dataValue)
        {
            dataValue = null;
            // Labels are tried first, with an exact, case-sensitive match.
            EnumerationItemT item = EnumerationItems?.FirstOrDefault(e => e.Label == text);
            if (item != null)
            {
                dataValue = new DataValue { Value = item.Value, DataType = DataType.Enumerated };
                return true;
            }

            // With no value present, the text is parsed as a string.
            FdiVariantType variantType = _parameter.Value?.ItemElementName ?? FdiVariantType.String;
            try
            {
                switch (variantType)
                {
                    case FdiVariantType.Duration:
                        // A duration is parsed as a TimeSpan but sent with DataType String.
                        dataValue = new DataValue { Value = TimeSpan.Parse(text, CurrentCulture), DataType = DataType.String };
                        break;
                    case FdiVariantType.Time:
                    case FdiVariantType.Date:
                    case FdiVariantType.DateTime:
                        dataValue = new DataValue { Value = DateTime.Parse(text, CurrentCulture), DataType = DataType.DateTime };
                        break;
                    default:
                        var types = new[]
                        {
                            (typeof(long), DataType.Integer), (typeof(ulong), DataType.Unsigned), (typeof(float), DataType.Float),
                            (typeof(double), DataType.Double), (typeof(bool), DataType.Boolean), (typeof(string), DataType.String)
                        };
                        // The numeric value of the variant type indexes this table: index 0 gives
                        // long/Integer, and index 5 gives string/String.
                        var (type, dataType) = types[(int)variantType];
                        dataValue = new DataValue { Value = Convert.ChangeType(text, type, CurrentCulture), DataType = dataType };
                        break;
                }

                return true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
            {
                return false;
            }
        }

        private void WriteValue(string text)
        {
            // A read-only parameter is reported as invalid input, not as a failed write.
            if (IsReadOnly || !TryParse(text, out DataValue dataValue))
            {
                CompleteModification(ModificationFailure.InvalidUserInput);
                return;
            }

            ModificationState = ModificationState.CompletingModification;
            _isUpdatingServerValue = true;
            // A single write goes to the parameter's node path, carrying the device context's
            // online flag.
            var writes = new uDTMList<WriteSpecifier> { new WriteSpecifier(new NodeSpecifier(_parameter.NodePath, _deviceContext.IsOnline), dataValue) };
            try
            {
                // The completion is marshalled to the owner thread, so WriteCompleted and the
                // property change events run there. A synchronous throw counts as a failed write.
                _deviceContext.DeviceModel.BeginWrite(writes, false, ar => OwnerThread.BeginInvoke(new Action(() => WriteCompleted(ar))), null);
            }
            catch (Exception e)
            {
                Trace(TraceEventTypes.Error, $"Failed to write '{_parameter.NodePath}': {e.Message}");
                CompleteModification(ModificationFailure.WriteFailed);
            }
        }

        private void WriteCompleted(IAsyncResult asyncResult)
        {
            StatusCode status;
            try
            {
                // Single throws unless exactly one result comes back. That, like any EndWrite
                // failure, is treated as Bad.
                status = _deviceContext.DeviceModel.EndWrite(asyncResult).Single().StatusCode;
            }
            catch (Exception e)
            {
                Trace(TraceEventTypes.Error, $"Failed to write '{_parameter.NodePath}': {e.Message}");
                status = StatusCode.Bad;
            }

            // Only these four Good codes count as written.
            bool written = status == StatusCode.Good || status == StatusCode.GoodEdited || status == StatusCode.GoodLocalOverride || status == StatusCode.GoodDependentValueChanged;
            ActionT[] postEditActions = _parameter.PostEditActionList?.Action;
            if (!written || postEditActions == null || postEditActions.Length == 0)
            {
                CompleteModification(written ? ModificationFailure.None : ModificationFailure.WriteFailed);
                return;
            }

            // The outcome of the post-edit actions is ignored: once the write has succeeded, the
            // modification always completes without a failure.
            _deviceContext.ExecuteAction(postEditActions[0].Label, postEditActions[0].Help, postEditActions, ActionType.ImplicitAction, succeeded =>
            {
                CompleteModification(ModificationFailure.None);
                return null;
            });
        }

        private void CompleteModification(ModificationFailure failure)
        {
            _isUpdatingServerValue = false;
            _modificationFailure = failure;
            // No failure gives Changed and NotInModification; any failure gives Error and
            // ModificationFailed, which also stops Update from replacing the text.
            ChangeState = failure == ModificationFailure.None ? ChangeState.Changed : ChangeState.Error;
            ModificationState = failure == ModificationFailure.None ? ModificationState.NotInModification : ModificationState.ModificationFailed;
        }
    }
}
