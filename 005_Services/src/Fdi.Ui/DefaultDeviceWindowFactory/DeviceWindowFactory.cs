using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Fdi.Ui.Common.Utilities;
using Fdi.Ui.Presentation;
using uFDI.Infrastructure.Frame;

namespace Fdi.Ui.DefaultDeviceWindowFactory
{
    internal partial class EddWindowBase
    {
        /// <summary>Identifies the window's overlay in the host.</summary>
        internal Guid InvokeId => this._invokeId;

        /// <summary>A modal window disables the windows below it.</summary>
        internal bool IsModal { get; set; }
    }

    /// <summary>
    /// Shows the device windows of the engine as overlays of the host, and its message boxes.
    /// </summary>
    internal sealed class DeviceWindowFactory : IDeviceWindowFactory
    {
        private readonly EditContextProvider _EditContextProvider;
        private readonly ITrace _Trace;
        private readonly string _CaptionOfMessageBox;
        private readonly CultureInfo _Culture;
        private readonly List<EddWindowBase> _Windows = new List<EddWindowBase>();

        internal DeviceWindowFactory(EditContextProvider editContextProvider, ITrace trace, string captionOfMessageBox, CultureInfo currentCulture)
        {
            this._EditContextProvider = editContextProvider;
            this._Trace = trace;
            this._CaptionOfMessageBox = captionOfMessageBox;
            this._Culture = currentCulture ?? Thread.CurrentThread.CurrentUICulture;
        }

        private Action<Guid, FrameworkElement, Overlay, bool> _OverlayEventHandlers;

        /// <summary>Raised by OverlayEventHandlerCallback: the views hide their WinForms charts while an overlay is shown.</summary>
        event Action<Guid, FrameworkElement, Overlay, bool> IDeviceWindowFactory.OverlayEventHandlerCallback
        {
            add => this._OverlayEventHandlers += value;
            remove => this._OverlayEventHandlers -= value;
        }

        public event Action<bool> PopupBusyChanged;

        /// <summary>
        /// Shows content in a new window; a window with OK/Apply/Cancel works in a nested edit context of the provider,
        /// closed with the window (which discards what OK or Apply did not commit).
        /// </summary>
        public IEddWindowBase CreateDeviceWindow(FrameworkElement content, IEditContext editContext, string title, bool isModal, bool showOkApplyCancel)
        {
            IEditContext windowEditContext = showOkApplyCancel ? this._EditContextProvider?.Invoke(editContext) ?? editContext : editContext;
            var window = new EddWindowBase(this, windowEditContext, this._Culture) { Title = title, ShowOkApplyCancel = showOkApplyCancel, IsModal = isModal };
            window.ContentControl.Content = content;
            window.Closed += (sender, e) =>
            {
                this._Windows.Remove(window);
                this.UpdateModalityStateOfAllWindows();
                if (windowEditContext != editContext)
                {
                    (windowEditContext as IDisposable)?.Dispose();
                }
            };
            this._Windows.Add(window);
            this.UpdateModalityStateOfAllWindows();
            this.OverlayEventHandlerCallback(window.InvokeId, window, Overlay.PopupOverlay, true);
            return window;
        }

        public IAsyncResult BeginShowMessageBox(MessageBoxKind messageBoxKind, MessageBoxImage image, MessageBoxButton button, IEditContext editContext, object[] args, AsyncCallback callback, object asyncState)
        {
            var result = new ManualAsyncResult<MessageBoxResult>(callback, asyncState);
            var resources = new ResourceManager(this._Culture.TwoLetterISOLanguageName == "ru" ? "Fdi.Ui.Resources.Resources-RU" : "Fdi.Ui.Resources.Resources-EN", typeof(DeviceWindowFactory).Assembly);
            string text = string.Format(this._Culture, resources.GetString("RES_" + messageBoxKind) ?? messageBoxKind.ToString(), args ?? new object[0]);
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    result.ReportCompletion(MessageBox.Show(text, this._CaptionOfMessageBox, button, image));
                }
                catch (Exception e)
                {
                    result.ReportFailure(e);
                }
            }));
            return result;
        }

        public MessageBoxResult EndShowMessageBox(IAsyncResult asyncResult) => ((ManualAsyncResult<MessageBoxResult>)asyncResult).Result;

        /// <summary>
        /// A modal UIP keeps the host busy while it is open.
        /// </summary>
        public IAsyncResult BeginUipWindowOpened(IRemoteUipWindow uipWindow, AsyncCallback callback, object asyncState) => this.UipWindowChanged(uipWindow, true, callback, asyncState);

        public void EndUipWindowOpened(IAsyncResult asyncResult) => _ = ((ManualAsyncResult<bool>)asyncResult).Result;

        public IAsyncResult BeginUipWindowClosed(IRemoteUipWindow uipWindow, AsyncCallback callback, object asyncState) => this.UipWindowChanged(uipWindow, false, callback, asyncState);

        public void EndUipWindowClosed(IAsyncResult asyncResult) => _ = ((ManualAsyncResult<bool>)asyncResult).Result;

        private IAsyncResult UipWindowChanged(IRemoteUipWindow uipWindow, bool opened, AsyncCallback callback, object asyncState)
        {
            var result = new ManualAsyncResult<bool>(callback, asyncState);
            if (uipWindow.UipInfo.IsModal)
            {
                this.OverlayPopupHandlerCallback(opened);
            }

            result.ReportCompletion(true);
            return result;
        }

        internal void OverlayEventHandlerCallback(Guid invokeId, FrameworkElement content, Overlay overlay, bool show) => this._OverlayEventHandlers?.Invoke(invokeId, content, overlay, show);

        internal void OverlayPopupHandlerCallback(bool busy) => this.PopupBusyChanged?.Invoke(busy);

        /// <summary>
        /// Enables the topmost modal window and the ones above it; disables the ones below.
        /// </summary>
        internal void UpdateModalityStateOfAllWindows()
        {
            int topModal = this._Windows.FindLastIndex(w => w.IsModal);
            for (int i = 0; i < this._Windows.Count; i++)
            {
                this._Windows[i].IsEnabled = i >= topModal;
            }
        }

        internal void Trace(TraceEventTypes eventType, string message) => this._Trace?.TraceEvent(eventType, "DeviceWindowFactory", message);
    }
}
