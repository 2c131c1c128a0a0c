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
        private readonly IUidRendererState _RendererState;
        private readonly DeviceContext _DeviceContext;
        private ParameterT _Parameter;
        private string _DisplayValue;
        private ChangeState _ChangeState;
        private ModificationState _ModificationState;
        private ModificationFailure _ModificationFailure;
        private bool _IsUpdatingServerValue;

        internal ParameterViewModelBase(IUidRendererState rendererState, DeviceContext deviceContext, ParameterT parameter)
            : base(rendererState)
        {
            this._RendererState = rendererState;
            this._DeviceContext = deviceContext;
            this.Update(parameter);
        }

        internal static IParameterViewModelBase CreateParameterViewModel(IUidRendererState rendererState, DeviceContext deviceContext, ParameterT parameter, MenuLayoutViewModelBase parent, bool isInActionRequest)
        {
            return new ParameterViewModelBase(rendererState, deviceContext, parameter) { IsReadOnly = parameter.ReadOnly || (parent != null && !parent.IsEnabled && !isInActionRequest) };
        }

        public bool IsReadOnly { get; private set; }

        public string Unit => this._Parameter.Unit;

        public EnumerationItemT[] EnumerationItems => this._Parameter.EnumerationItemList?.EnumerationItem;

        /// <summary>
        /// Gets or sets the value as the user sees it; setting it writes the value.
        /// </summary>
        public string DisplayValue
        {
            get => this._DisplayValue;
            set
            {
                this._DisplayValue = value;
                this.OnPropertyChanged("DisplayValue");
                this.WriteValue(value);
            }
        }

        public ChangeState ChangeState
        {
            get => this._ChangeState;
            private set
            {
                this._ChangeState = value;
                this.OnPropertyChanged("ChangeState");
            }
        }

        public ModificationState ModificationState
        {
            get => this._ModificationState;
            private set
            {
                this._ModificationState = value;
                this.OnPropertyChanged("ModificationState");
            }
        }

        public ModificationFailure ModificationFailure => this._ModificationFailure;

        public bool IsUpdatingServerValue => this._IsUpdatingServerValue;

        internal override void Update(object updatedLayout)
        {
            if (!(updatedLayout is ParameterT parameter))
            {
                return;
            }

            base.Update(parameter);
            this._Parameter = parameter;
            if (this._ModificationState == ModificationState.NotInModification && this._ChangeState != ChangeState.Error)
            {
                this._DisplayValue = this.Format(parameter.Value);
                this.OnPropertyChanged("DisplayValue");
            }
        }

        private string Format(VariantT value)
        {
            if (value?.Item == null)
            {
                return string.Empty;
            }

            EnumerationItemT item = this.EnumerationItems?.FirstOrDefault(e => e.Value.ToString() == value.Item.ToString());
            return item != null ? item.Label : Convert.ToString(value.Item, this.CurrentCulture);
        }

        /// <summary>
        /// Parses the user's text as the parameter's type: an enumeration label, a number in the current culture, a date, a duration or a string.
        /// </summary>
        private bool TryParse(string text, out DataValue dataValue)
        {
            dataValue = null;
            EnumerationItemT item = this.EnumerationItems?.FirstOrDefault(e => e.Label == text);
            if (item != null)
            {
                dataValue = new DataValue { Value = item.Value, DataType = DataType.Enumerated };
                return true;
            }

            FdiVariantType variantType = this._Parameter.Value?.ItemElementName ?? FdiVariantType.String;
            try
            {
                switch (variantType)
                {
                    case FdiVariantType.Duration:
                        dataValue = new DataValue { Value = TimeSpan.Parse(text, this.CurrentCulture), DataType = DataType.String };
                        break;
                    case FdiVariantType.Time:
                    case FdiVariantType.Date:
                    case FdiVariantType.DateTime:
                        dataValue = new DataValue { Value = DateTime.Parse(text, this.CurrentCulture), DataType = DataType.DateTime };
                        break;
                    default:
                        var types = new[]
                        {
                            (typeof(long), DataType.Integer), (typeof(ulong), DataType.Unsigned), (typeof(float), DataType.Float),
                            (typeof(double), DataType.Double), (typeof(bool), DataType.Boolean), (typeof(string), DataType.String)
                        };
                        var (type, dataType) = types[(int)variantType];
                        dataValue = new DataValue { Value = Convert.ChangeType(text, type, this.CurrentCulture), DataType = dataType };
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
            if (this.IsReadOnly || !this.TryParse(text, out DataValue dataValue))
            {
                this.CompleteModification(ModificationFailure.InvalidUserInput);
                return;
            }

            this.ModificationState = ModificationState.CompletingModification;
            this._IsUpdatingServerValue = true;
            var writes = new uDTMList<WriteSpecifier> { new WriteSpecifier(new NodeSpecifier(this._Parameter.NodePath, this._DeviceContext.IsOnline), dataValue) };
            try
            {
                this._DeviceContext.DeviceModel.BeginWrite(writes, false, ar => this.OwnerThread.BeginInvoke(new Action(() => this.WriteCompleted(ar))), null);
            }
            catch (Exception e)
            {
                this.Trace(TraceEventTypes.Error, $"Failed to write '{this._Parameter.NodePath}': {e.Message}");
                this.CompleteModification(ModificationFailure.WriteFailed);
            }
        }

        private void WriteCompleted(IAsyncResult asyncResult)
        {
            StatusCode status;
            try
            {
                status = this._DeviceContext.DeviceModel.EndWrite(asyncResult).Single().StatusCode;
            }
            catch (Exception e)
            {
                this.Trace(TraceEventTypes.Error, $"Failed to write '{this._Parameter.NodePath}': {e.Message}");
                status = StatusCode.Bad;
            }

            bool written = status == StatusCode.Good || status == StatusCode.GoodEdited || status == StatusCode.GoodLocalOverride || status == StatusCode.GoodDependentValueChanged;
            ActionT[] postEditActions = this._Parameter.PostEditActionList?.Action;
            if (!written || postEditActions == null || postEditActions.Length == 0)
            {
                this.CompleteModification(written ? ModificationFailure.None : ModificationFailure.WriteFailed);
                return;
            }

            this._DeviceContext.ExecuteAction(postEditActions[0].Label, postEditActions[0].Help, postEditActions, ActionType.ImplicitAction, succeeded =>
            {
                this.CompleteModification(ModificationFailure.None);
                return null;
            });
        }

        private void CompleteModification(ModificationFailure failure)
        {
            this._IsUpdatingServerValue = false;
            this._ModificationFailure = failure;
            this.ChangeState = failure == ModificationFailure.None ? ChangeState.Changed : ChangeState.Error;
            this.ModificationState = failure == ModificationFailure.None ? ModificationState.NotInModification : ModificationState.ModificationFailed;
        }
    }
}
