using System;
using System.Globalization;
using System.Threading;
using System.Windows.Threading;
using Fdi.Ui;
using Fdi.Ui.DataModel;
using Fdi.Ui.Presentation;
using Fdi.Ui.View;
using Fdi.Ui.ViewModel;
using Fdi.Ui.ViewModel.Layout;
using uFDI.Infrastructure.Dtm.Ui;
using uFDI.Infrastructure.Frame;

namespace Fdi.Ui.Tests
{
    /// <summary>The renderer state the view models see, without a renderer (no WPF element).</summary>
    internal sealed class TestRendererState : IUidRendererState
    {
        public Context Context { get; set; } = Context.Online;
        public ITrace Trace => null;
        public RegionInfo CurrentCountry => new RegionInfo("US");
        public CultureInfo CurrentCulture { get; set; } = CultureInfo.InvariantCulture;
        public LocalizedResources LocalizedResources => null;
        public ViewsFactory ViewFactory => null;
        public DeviceInstanceUiManager DeviceInstanceUiManager => null;
        public UidSettings UidSettings => null;
        public UidLayoutSettings LayoutSettings => UidLayoutSettings.HartLayoutSettings;
        public bool Specialist => true;
        public bool ValidateUidInput => true;
        public bool IsUiEnabled { get; set; } = true;
        public Dispatcher Dispatcher { get; } = Dispatcher.CurrentDispatcher;
        public void OpenDetailsWindow(DeviceContext callerDeviceContext, MenuLayoutViewModelBase parentViewModel, MenuReferenceT menuReference, bool isModal) => throw new NotSupportedException();
        public void OpenSingleLayoutItemWindow(SingleLayoutItemViewModel singleLayoutItemViewModel, DeviceContext callerDeviceContext, MenuLayoutViewModelBase parentViewModel) => throw new NotSupportedException();
        public void DisplayWindow(MenuReferenceT menuReference, MenuLayoutViewModelBase parentMenuLayoutViewModel) => throw new NotSupportedException();
        public void ShowMessageBox(MessageBoxKind messageBoxKind, params object[] args) => throw new NotSupportedException();
        public MenuActionController GetMenuActionController(MenuLayoutViewModelBase menuLayoutViewModel, DeviceContext deviceContext) => throw new NotSupportedException();
        public bool RemoveMenuActionController(string nodepath, DeviceContext deviceContext) => false;
        public void RaiseUnhandledExceptionEvent(object sender, UnhandledExceptionEventArgs e) => throw e.ExceptionObject as Exception;

        /// <summary>Runs what was posted to the dispatcher.</summary>
        public void Pump()
        {
            for (int i = 0; i < 5; i++)
            {
                var frame = new DispatcherFrame();
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
            }
        }
    }
}
