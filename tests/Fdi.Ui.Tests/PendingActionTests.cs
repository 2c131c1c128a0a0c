/*
 * Tests the request view models of a pending UID action. Each test builds one request view model
 * on a PendingActionViewModel, changes its value as a user would, and deserializes the response
 * XML it creates. Request records which view model Next answers for. Next first checks that the
 * pending action's NextCommand can execute, so a value the view model rejects makes Next fail.
 * Input builds the input request that the input view models read their type, label and initial
 * value from, and culture comes from TestRendererState, invariant unless a test sets it.
 */
using System;
using System.Globalization;
using System.Linq;
using Fdi.Ui.Common;
using Fdi.Ui.Common.Utilities;
using Fdi.Ui.DataModel;
using Fdi.Ui.ViewModel.PendingAction;
using uFDI.Infrastructure.Dtm.Ui;
using uFDI.Infrastructure.Frame;
using Xunit;

namespace Fdi.Ui.Tests
{
    public class PendingActionTests
    {
        private readonly TestRendererState _State = new TestRendererState();
        private readonly PendingActionViewModel _Pending;

        public PendingActionTests()
        {
            // The cancel command's lambda reads _Pending only when it runs, after the constructor
            // has assigned it.
            this._Pending = new PendingActionViewModel(this._State, new DelegateCommand(p => this._Pending.CancelCurrentActionRequest()), "Method", "help");
        }

        // PendingActionViewModel.HandleActionRequest also names MenuDisplayRequestViewModel (a WPF renderer field),
        // which Mono cannot load: the request view models are made here as it makes them.
        private ActionRequestViewModel _Current;

        /// <summary>
        /// Keeps the created view model as the one Next builds its response from; each call
        /// replaces the previous one.
        /// </summary>
        private T Request<T>(Func<PendingActionViewModel, T> create) where T : ActionRequestViewModel
        {
            var vm = create(this._Pending);
            this._Current = vm;
            return vm;
        }

        /// <summary>
        /// A null type leaves InputValue.Type null; kind sets which variant element the initial
        /// value is stored as.
        /// </summary>
        private static InputRequestT Input(object type, object initial, FdiVariantType kind)
            => new InputRequestT { Prompt = "p", InputValue = new InputValueT { Label = "v", Type = type == null ? null : new InputTypeT { Item = type }, InitialValue = new VariantT { Item = initial, ItemElementName = kind } } };

        private ActionResponseT Next()
        {
            Assert.True(this._Pending.NextCommand.CanExecute(null));
            // The response XML is parsed back through the same serializer used for layouts, and
            // its Item is the action response.
            return (ActionResponseT)UidXmlSerializer.Deserialize(this._Current.CreateResponseUidXml(), true, null).Item;
        }

        [Fact]
        public void MessageRequestsAnswerWithTheirResponse()
        {
            this.Request(p => new AbortRequestViewModel(p, new AbortRequestT { Message = "m" }));
            Assert.Equal(ActionResponseType.AbortResponse, this.Next().ItemElementName);
            this.Request(p => new AcknowledgeRequestViewModel(p, new AcknowledgementRequestT { Message = "m" }));
            Assert.Equal(ActionResponseType.AcknowledgementResponse, this.Next().ItemElementName);
            this.Request(p => new InfoRequestViewModel(p, new InfoRequestT { Message = "m" }));
            Assert.Equal(ActionResponseType.InfoResponse, this.Next().ItemElementName);
            // The delay view model is disposed right after creation, and its response is still
            // built from it afterwards.
            this.Request(p => new DelayRequestViewModel(p, new DelayMessageRequestT { Message = "m", SecondsToWait = 60 })).Dispose();
            Assert.Equal(ActionResponseType.DelayMessageResponse, this.Next().ItemElementName);
        }

        [Fact]
        public void SelectionAnswersTheSelectedIndex()
        {
            var vm = this.Request(p => new SelectionRequestViewModel(p, new SelectionRequestT { OptionList = new OptionListT { Option = new[] { new LabelT { Label = "a" }, new LabelT { Label = "b" } } } }));
            // Index 1 selects "b"; the response carries the index, not the label.
            vm.IndexOfSelectedOption = 1;
            Assert.Equal(1UL, ((SelectionResponseT)this.Next().Item).SelectedOption);
        }

        [Fact]
        public void NumericInputParsesItsTypeInTheCulture()
        {
            this._State.CurrentCulture = new CultureInfo("de-DE");
            // With de-DE the float 1.5 displays as "1,5". Then "abc" puts the view model in Error
            // and disables Next, while "2,25" parses to 2.25f and keeps the Float kind.
            var vm = this.Request(p => new NumericInputRequestViewModel(p, Input(NumericDataT.FloatingPoint, 1.5f, FdiVariantType.Float)));
            Assert.Equal("1,5", vm.DisplayValue);
            vm.DisplayValue = "abc";
            Assert.Equal(ViewModel.ChangeState.Error, vm.ChangeState);
            Assert.False(this._Pending.NextCommand.CanExecute(null));
            vm.DisplayValue = "2,25";
            var value = ((InputResponseT)this.Next().Item).InputValue;
            Assert.Equal(FdiVariantType.Float, value.ItemElementName);
            Assert.Equal(2.25f, value.Item);
        }

        [Fact]
        public void NumericInputRejectsValuesOutOfItsTypeRange()
        {
            // No type is given, so the range comes from the UnsignedInteger kind. "-1" leaves
            // Value null, while "7" is answered as the string "7", the same form as the initial
            // "5".
            var vm = this.Request(p => new NumericInputRequestViewModel(p, Input(null, "5", FdiVariantType.UnsignedInteger)));
            vm.DisplayValue = "-1";
            Assert.Null(vm.Value);
            vm.DisplayValue = "7";
            Assert.Equal("7", ((InputResponseT)this.Next().Item).InputValue.Item);
        }

        [Fact]
        public void StringInputAnswersTheString()
        {
            // Length 8 of the string type becomes StringLength 8. An empty string is answered as
            // empty, not dropped.
            var vm = this.Request(p => new StringInputRequestViewModel(p, Input(new StringT { Length = 8 }, "tag", FdiVariantType.String)));
            Assert.Equal(8u, vm.StringLength);
            vm.Value = "PT-101";
            Assert.Equal("PT-101", ((InputResponseT)this.Next().Item).InputValue.Item);
            vm.Value = string.Empty;
            Assert.Equal(string.Empty, ((InputResponseT)this.Next().Item).InputValue.Item);
        }

        [Fact]
        public void DateTimeInputParsesTheCultureFormat()
        {
            // The invariant culture shows the initial date month first as "05/01/2024". "31.12"
            // doesn't parse in that culture and sets Error, while "12/31/2024" is answered as that
            // date.
            var vm = this.Request(p => new DateTimeInputRequestViewModel(p, Input(DateTimeDataT.Date, new DateTime(2024, 5, 1), FdiVariantType.Date)));
            Assert.Equal("05/01/2024", vm.DisplayValue);
            vm.DisplayValue = "31.12";
            Assert.Equal(ViewModel.ChangeState.Error, vm.ChangeState);
            vm.DisplayValue = "12/31/2024";
            Assert.Equal(new DateTime(2024, 12, 31), ((InputResponseT)this.Next().Item).InputValue.Item);
        }

        [Fact]
        public void EnumInputAnswersTheChosenItemsValue()
        {
            var items = new EnumerationItemListT { EnumerationItem = new[] { new EnumerationItemT { Value = 1, Label = "one" }, new EnumerationItemT { Value = 4, Label = "four" } } };
            // The initial "1" selects the item of value 1 ("one"); choosing the last item answers
            // its value 4 as "4".
            var vm = this.Request(p => new EnumInputRequestViewModel(p, Input(items, "1", FdiVariantType.UnsignedInteger)));
            Assert.Equal("one", vm.Value.Label);
            vm.Value = vm.EnumList.Last();
            Assert.Equal("4", ((InputResponseT)this.Next().Item).InputValue.Item);
        }

        [Fact]
        public void BitEnumInputChecksTheBitsOfTheMaskAndAnswersTheirSum()
        {
            var items = new BitEnumerationItemListT { BitEnumerationItem = new[] { new EnumerationItemT { Value = 1, Label = "a" }, new EnumerationItemT { Value = 2, Label = "b" }, new EnumerationItemT { Value = 8, Label = "c" } } };
            // The initial mask 9 is 1 + 8, so items a and c start checked. Unchecking a and
            // checking b gives 2 + 8 = 10.
            var vm = this.Request(p => new BitEnumInputRequestViewModel(p, Input(items, "9", FdiVariantType.UnsignedInteger)));
            Assert.Equal(new[] { true, false, true }, vm.BitEnumDescriptions.Select(d => d.CheckedState));
            vm.BitEnumDescriptions.First().CheckedState = false;
            vm.BitEnumDescriptions.ElementAt(1).CheckedState = true;
            Assert.Equal("10", ((InputResponseT)this.Next().Item).InputValue.Item);
        }

    }
}
