/*
 * Shows the engine's device windows as host overlays and its message boxes. Open windows are kept
 * in _windows in creation order: each new window is added, the enabled state of all windows is
 * recomputed from the topmost modal one, and the overlay event tells the host to show the window.
 * When a window closes, it is removed, the enabled states are recomputed, and any nested edit
 * context made for it is disposed. Opening or closing a modal UIP raises PopupBusyChanged so that
 * the host blocks or frees its own input.
 */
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
        internal Guid InvokeId => _invokeId;

        /// <summary>A modal window disables the windows below it.</summary>
        internal bool IsModal { get; set; }
    }

    /// <summary>
    /// Shows the device windows of the engine as overlays of the host, and its message boxes.
    /// </summary>
    internal sealed class DeviceWindowFactory : IDeviceWindowFactory
    {
        private readonly EditContextProvider _editContextProvider;
        private readonly ITrace _trace;
        private readonly string _captionOfMessageBox;
        private readonly CultureInfo _culture;
        /// <summary>
        /// Creation order matters: the last entry is the newest window, and
        /// UpdateModalityStateOfAllWindows relies on that order.
        /// </summary>
        private readonly List<EddWindowBase> _windows = new List<EddWindowBase>();

        internal DeviceWindowFactory(EditContextProvider editContextProvider, ITrace trace, string captionOfMessageBox, CultureInfo currentCulture)
        {
            _editContextProvider = editContextProvider;
            _trace = trace;
            _captionOfMessageBox = captionOfMessageBox;
            // A null culture falls back to the current thread's UI culture, which then drives
            // resource choice and message formatting.
            _culture = currentCulture ?? Thread.CurrentThread.CurrentUICulture;
        }

        /// <summary>
        /// Backs the explicitly implemented interface event, so that the internal
        /// OverlayEventHandlerCallback method can raise it.
        /// </summary>
        private Action<Guid, FrameworkElement, Overlay, bool> _overlayEventHandlers;

        /// <summary>Raised by OverlayEventHandlerCallback: the views hide their WinForms charts while an overlay is shown.</summary>
        event Action<Guid, FrameworkElement, Overlay, bool> IDeviceWindowFactory.OverlayEventHandlerCallback
        {
            add => _overlayEventHandlers += value;
            remove => _overlayEventHandlers -= value;
        }

        public event Action<bool> PopupBusyChanged;

        /// <summary>
        /// Shows content in a new window; a window with OK/Apply/Cancel works in a nested edit context of the provider,
        /// closed with the window (which discards what OK or Apply did not commit).
        /// </summary>
        public IEddWindowBase CreateDeviceWindow(FrameworkElement content, IEditContext editContext, string title, bool isModal, bool showOkApplyCancel)
        {
            // The conditional operator binds more loosely than ??, so with OK/Apply/Cancel the
            // provider's nested context is used, and the caller's context is used when the
            // provider is null or returns null. Without the buttons, the caller's context is
            // always used.
            IEditContext windowEditContext = showOkApplyCancel ? _editContextProvider?.Invoke(editContext) ?? editContext : editContext;
            var window = new EddWindowBase(this, windowEditContext, _culture) { Title = title, ShowOkApplyCancel = showOkApplyCancel, IsModal = isModal };
            window.ContentControl.Content = content;
            // Disposes only a context made here, never the caller's, and recomputes the enabled
            // states so that windows below a closed modal window come back.
            window.Closed += (sender, e) =>
            {
                _windows.Remove(window);
                UpdateModalityStateOfAllWindows();
                if (windowEditContext != editContext)
                {
                    (windowEditContext as IDisposable)?.Dispose();
                }
            };
            // Added before the recompute so that a new modal window disables the windows under it,
            // and only then shown through the overlay event.
            _windows.Add(window);
            UpdateModalityStateOfAllWindows();
            OverlayEventHandlerCallback(window.InvokeId, window, Overlay.PopupOverlay, true);
            return window;
        }

        public IAsyncResult BeginShowMessageBox(MessageBoxKind messageBoxKind, MessageBoxImage image, MessageBoxButton button, IEditContext editContext, object[] args, AsyncCallback callback, object asyncState)
        {
            var result = new ManualAsyncResult<MessageBoxResult>(callback, asyncState);
            // Russian resources for the "ru" culture, English resources for every other culture.
            var resources = new ResourceManager(_culture.TwoLetterISOLanguageName == "ru" ? "Fdi.Ui.Resources.Resources-RU" : "Fdi.Ui.Resources.Resources-EN", typeof(DeviceWindowFactory).Assembly);
            // The key is "RES_" plus the kind name, for example RES_FailedToInitializeMenu; when
            // it is missing, the bare kind name is used as the format. A format that needs more
            // arguments than given throws FormatException here, from Begin itself.
            string text = string.Format(_culture, resources.GetString("RES_" + messageBoxKind) ?? messageBoxKind.ToString(), args ?? new object[0]);
            // Queued on the calling thread's dispatcher, so Begin returns before the box is shown,
            // and completion follows when the user closes it.
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    result.ReportCompletion(MessageBox.Show(text, _captionOfMessageBox, button, image));
                }
                catch (Exception e)
                {
                    // A failure to show the box is reported through the async result instead of
                    // escaping the dispatcher callback.
                    result.ReportFailure(e);
                }
            }));
            return result;
        }

        /// <summary>
        /// Accepts only results made by BeginShowMessageBox; any other IAsyncResult fails the cast.
        /// </summary>
        public MessageBoxResult EndShowMessageBox(IAsyncResult asyncResult) => ((ManualAsyncResult<MessageBoxResult>)asyncResult).Result;

        /// <summary>
        /// A modal UIP keeps the host busy while it is open.
        /// </summary>
        public IAsyncResult BeginUipWindowOpened(IRemoteUipWindow uipWindow, AsyncCallback callback, object asyncState) => UipWindowChanged(uipWindow, true, callback, asyncState);

        /// <summary>
        /// Reads Result only for its effect; the boolean itself carries nothing.
        /// </summary>
        public void EndUipWindowOpened(IAsyncResult asyncResult) => _ = ((ManualAsyncResult<bool>)asyncResult).Result;

        public IAsyncResult BeginUipWindowClosed(IRemoteUipWindow uipWindow, AsyncCallback callback, object asyncState) => UipWindowChanged(uipWindow, false, callback, asyncState);

        public void EndUipWindowClosed(IAsyncResult asyncResult) => _ = ((ManualAsyncResult<bool>)asyncResult).Result;

        private IAsyncResult UipWindowChanged(IRemoteUipWindow uipWindow, bool opened, AsyncCallback callback, object asyncState)
        {
            var result = new ManualAsyncResult<bool>(callback, asyncState);
            // Non-modal UIP windows leave the host's busy state alone.
            if (uipWindow.UipInfo.IsModal)
            {
                OverlayPopupHandlerCallback(opened);
            }

            // No work is awaited, so the result is completed before it is returned.
            result.ReportCompletion(true);
            return result;
        }

        internal void OverlayEventHandlerCallback(Guid invokeId, FrameworkElement content, Overlay overlay, bool show) => _overlayEventHandlers?.Invoke(invokeId, content, overlay, show);

        internal void OverlayPopupHandlerCallback(bool busy) => PopupBusyChanged?.Invoke(busy);

        /// <summary>
        /// Enables the topmost modal window and the ones above it; disables the ones below.
        /// </summary>
        internal void UpdateModalityStateOfAllWindows()
        {
            // FindLastIndex gives -1 when no window is modal, so every window is enabled. With
            // windows [A, modal B, C], topModal is 1: A is disabled, and B and C are enabled.
            int topModal = _windows.FindLastIndex(w => w.IsModal);
            for (int i = 0; i < _windows.Count; i++)
            {
                _windows[i].IsEnabled = i >= topModal;
            }
        }

        /// <summary>
        /// Every trace entry from here uses DeviceWindowFactory as its source.
        /// </summary>
        internal void Trace(TraceEventTypes eventType, string message) => _trace?.TraceEvent(eventType, "DeviceWindowFactory", message);
    }
}
