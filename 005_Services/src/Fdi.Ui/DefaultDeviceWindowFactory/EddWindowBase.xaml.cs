/*
 * Hosts the editing frame of an EDD window: a title, button rows and a status bar with a progress
 * bar, tied to an IEditContext and to the DeviceWindowFactory that created it. Button captions are
 * loaded once in the constructor from a resource set chosen by culture, and the control is its own
 * binding source for captions, visibilities and IsActionEnabled. OK and Apply start a commit on
 * the edit context and Revert starts a revert; their callbacks are sent back to the control's
 * Dispatcher before EndCommit or EndRevert runs, and for OK before the overlay is closed and
 * Closed is raised. The _okOrCancelOrCloseButtonClicked flag is shared by the button handlers and
 * BeginClose, so a close started from outside raises Cancelled only when no OK, Cancel or Close
 * click has already ended the window and OK/Apply/Cancel mode is on.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using Fdi.Ui.Common.Utilities;
using uFDI.Infrastructure.Dtm.Ui;
using uFDI.Infrastructure.Frame;

namespace Fdi.Ui.DefaultDeviceWindowFactory
{
    /// <summary>
    ///     Interaction logic for EddWindowBase.xaml
    /// </summary>
    internal partial class EddWindowBase : UserControl, IEddWindowBase, INotifyPropertyChanged
    {
        #region Instance fields and consts

        /// <summary>
        /// Chosen by GetResourceManger from the constructor's culture and read only through
        /// GetLocalizedString.
        /// </summary>
        private readonly ResourceManager _resourceManager;

        private readonly DeviceWindowFactory _windowFactory;
        private readonly IEditContext _editContext;

        /// <summary>
        /// Localized captions, loaded once in the constructor; RevertText, ApplyText, CancelText
        /// and CloseText expose them for binding.
        /// </summary>
        protected readonly string _revertText;
        protected readonly string _okText;
        protected readonly string _applyText;
        protected readonly string _cancelText;
        protected readonly string _closeText;

        /// <summary>
        /// A fresh Guid per instance, passed to the factory's overlay callback in CloseOverlay.
        /// </summary>
        protected Guid _invokeId;

        private bool _showOkApplyCancel;
        /// <summary>
        /// Set by the OK, Cancel and Close handlers; BeginClose reads it so an outside close
        /// doesn't raise Cancelled again after one of those buttons. Apply and Revert leave it
        /// unchanged.
        /// </summary>
        private bool _okOrCancelOrCloseButtonClicked;
        /// <summary>
        /// Backing delegate for the explicit IStatusUi.ProgressCancelRequested event, fired from
        /// the status bar's cancel button.
        /// </summary>
        private EventHandler _progressCancelRequested;
        private bool _isActionEnabled;


        #endregion Instance fields and consts

        #region Constructors and destructor
        public EddWindowBase(DeviceWindowFactory windowFactory, IEditContext editContext, CultureInfo culture)
        {
            // The resource manager has to exist before the GetLocalizedString calls below use it.
            _resourceManager = GetResourceManger(culture);

            _invokeId = Guid.NewGuid();

            _windowFactory = windowFactory;
            _editContext = editContext;
            _revertText = GetLocalizedString("RES_REVERT");
            _okText = GetLocalizedString("RES_OK");
            _applyText = GetLocalizedString("RES_APPLY");
            _cancelText = GetLocalizedString("RES_CANCEL");
            _closeText = GetLocalizedString("RES_CLOSE");
            // Keeps IsActionEnabled in step with the edit context's ActionEnabled notifications.
            _editContext.ActionEnabled += new ActionButtonDelegate(OnEditContext_ActionEnabled);

            // Set before InitializeComponent so the XAML bindings resolve against this control's
            // properties.
            this.DataContext = this;
            InitializeComponent();

            // StatusBar is created by InitializeComponent, so this hookup has to come after it.
            StatusBar.ProgressCancelButton.Click += (s, e) => RaiseProgressCancelRequested();
        }
        #endregion Constructors and destructor

        /// <summary>
        /// Compares the culture's exact name to six fixed names; any other culture, e.g. "en-GB" or
        /// a neutral "fr", falls back to the English resource set. ToString is called on culture,
        /// so it must not be null.
        /// </summary>
        private ResourceManager GetResourceManger(CultureInfo culture)
        {
            if (culture.ToString() == "en-US")
            {
                return new ResourceManager("Fdi.Ui.Resources.Resources-EN", typeof(EddWindowBase).Assembly);
            }
            else if (culture.ToString() == "ru-RU")
            {
                return new ResourceManager("Fdi.Ui.Resources.Resources-RU", typeof(EddWindowBase).Assembly);
            }
            else if (culture.ToString() == "zh-CN")
            {
                return new ResourceManager("Fdi.Ui.Resources.Resources-ZH", typeof(EddWindowBase).Assembly);
            }
            else if (culture.ToString() == "fr-FR")
            {
                return new ResourceManager("Fdi.Ui.Resources.Resources-FR", typeof(EddWindowBase).Assembly);
            }
            else if (culture.ToString() == "de-DE")
            {
                return new ResourceManager("Fdi.Ui.Resources.Resources-DE", typeof(EddWindowBase).Assembly);
            }
            else if (culture.ToString() == "ja-JP")
            {
                return new ResourceManager("Fdi.Ui.Resources.Resources-JA", typeof(EddWindowBase).Assembly);
            }
            else
            {
                return new ResourceManager("Fdi.Ui.Resources.Resources-EN", typeof(EddWindowBase).Assembly);
            }
        }

        private void OnEditContext_ActionEnabled(bool value)
        {
            IsActionEnabled = value;
        } 
        
        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value doesn't
        /// change.
        /// </summary>
        public bool IsActionEnabled
        {
            get { return _isActionEnabled; }
            set
            {
                _isActionEnabled = value;
                OnPropertyChanged("IsActionEnabled");
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the delegate to a local so it can't become null between the check and the call if
        /// a handler is removed meanwhile.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;

            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }

        [System.Diagnostics.Conditional("DEBUG")]
        [System.Diagnostics.DebuggerStepThrough]
        private void VerifyPropertyName(string propertyName)
        {
            // Verify that the property name matches a real,  
            // public, instance property on this object.
            if (TypeDescriptor.GetProperties(this)[propertyName] == null)
            {
                string msg = "Invalid property name: " + propertyName;
            }
        }

        #endregion

        #region IEDDWindowBase Members

        IEditContext IEddWindowBase.EditContext => _editContext;

        void IStatusUi.ShowStatus(StatusCode statusCode, params string[] arguments)
        {
            // NONE clears the text; any other code shows its enum name. The arguments are not used
            // here.
            StatusBar.StatusText.Text = statusCode == StatusCode.NONE ? "" : statusCode.ToString();
            return;
        }

        void IStatusUi.ShowStatus(string statusText)
        {
            StatusBar.StatusText.Text = statusText;
            return;
        }

        /// <summary>
        /// The bar is collapsed only when it is determinate at 0 %: UpdateProgress(false, 0) hides
        /// it, UpdateProgress(true, 0) shows a running indeterminate bar, UpdateProgress(false, 40)
        /// shows 40 %.
        /// </summary>
        void IStatusUi.UpdateProgress(bool isIndeteminante, int percentage)
        {
            StatusBar.ProgressBar.IsIndeterminate = isIndeteminante;
            StatusBar.ProgressBar.Value = percentage;
            StatusBar.ProgressBar.Visibility = (isIndeteminante || percentage != 0) ? Visibility.Visible : Visibility.Collapsed;
        }

        event EventHandler IStatusUi.ProgressCancelRequested
        {
            add { _progressCancelRequested += value; }
            remove { _progressCancelRequested -= value; }
        }

        #endregion

        #region IDeviceWindowBase Members

        /// <summary>
        /// Only one of the two button groups is visible at a time, so both visibility properties
        /// are notified; setting the current value again raises nothing.
        /// </summary>
        public bool ShowOkApplyCancel
        {
            get { return _showOkApplyCancel; }

            set
            {
                if (_showOkApplyCancel != value)
                {
                    _showOkApplyCancel = value;
                    OnPropertyChanged("OkApplyCancelButtonVisibility");
                    OnPropertyChanged("CloseButtonVisibility");
                }
            }
        }

        public Visibility OkApplyCancelButtonVisibility
        {
            get
            {
                if (!ShowOkApplyCancel) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        public Visibility CloseButtonVisibility
        {
            get
            {
                if (ShowOkApplyCancel) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        public string RevertText
        {
            get
            {
                return _revertText;
            }
        }
        public string ApplyText
        {
            get
            {
                return _applyText;
            }
        }
        public string CancelText
        {
            get
            {
                return _cancelText;
            }
        }
        public string CloseText
        {
            get
            {
                return _closeText;
            }
        }

        private string _title = string.Empty;
        /// <summary>
        /// The setter writes straight into txtTitle as well as the field; no PropertyChanged is
        /// raised.
        /// </summary>
        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                txtTitle.Text = _title = value;
            }
        }


        /// <summary>
        /// Can be called from any thread: the work is queued on the control's Dispatcher and the
        /// returned result is completed there. Cancelled is raised only if no OK, Cancel or Close
        /// click ended the window and OK/Apply/Cancel mode is on; then the overlay closes and
        /// Closed fires. An exception on this path is reported through the async result instead of
        /// being thrown to the caller.
        /// </summary>
        public IAsyncResult BeginClose(AsyncCallback callback, object asyncState)
        {
            ManualAsyncResult<bool> closeAsyncOperation = new ManualAsyncResult<bool>(callback, asyncState);

            this.Dispatcher.BeginInvoke(
                (Action)(() =>
                {
                    try
                    {
                        if (!_okOrCancelOrCloseButtonClicked)
                        {
                            if (_showOkApplyCancel)
                            {
                                RaiseCancelledEvent();
                            }
                        }

                        CloseOverlay();

                        Closed(this, null);

                        closeAsyncOperation.ReportCompletion(true);
                    }
                    catch (Exception ex)
                    {
                        closeAsyncOperation.ReportFailure(ex);
                    }
                }));

            return closeAsyncOperation;
        }

        /// <summary>
        /// Throws when called on the UI thread while the close is still pending, because the queued
        /// close needs that same thread to run.
        /// </summary>
        public void EndClose(IAsyncResult asyncResult)
        {
            var manualAsyncResult = (ManualAsyncResult<bool>)asyncResult;

            if (!manualAsyncResult.IsCompleted && this.Dispatcher.CheckAccess())
            {
                throw new InvalidOperationException("It is illegal to wait for the completion of asynchronous window closing on UI thread.");
            }

            bool result = manualAsyncResult.Result;
        }


        public event EventHandler<EventArgs> Cancelled;

        public event EventHandler Closed;
        #endregion IDeviceWindowBase Members

        #region Properties

        protected DeviceWindowFactory WindwoFactory => _windowFactory;

        #endregion Properties

        #region Methods

        private void RaiseCancelledEvent()
        {
            if (Cancelled != null)
            {
                Cancelled(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Marks the window as finished, then commits; the callback closes the overlay and raises
        /// Closed once the commit ends.
        /// </summary>
        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            _okOrCancelOrCloseButtonClicked = true;
            _editContext.BeginCommit(ar => CommitCompleted(ar, true), null);
        }

        /// <summary>
        /// Calls the factory's popup callback with true before committing; CommitCompleted calls it
        /// with false. The window stays open after Apply.
        /// </summary>
        private void OnApplyClick(object sender, RoutedEventArgs e)
        {
            _windowFactory.OverlayPopupHandlerCallback(true);
            _editContext.BeginCommit(ar => CommitCompleted(ar, false), null);
        }

        /// <summary>
        /// Passes false for closeWindowWhenDone, so Revert never closes the window and leaves the
        /// button flag unchanged.
        /// </summary>
        private void OnRevertClick(object sender, RoutedEventArgs e)
        {
            _editContext.BeginRevert(ar => RevertCompleted(ar, false), null);
        }

        /// <summary>
        /// Ends the window without touching the edit context: raises Cancelled, closes the overlay,
        /// then raises Closed.
        /// </summary>
        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            _okOrCancelOrCloseButtonClicked = true;

            RaiseCancelledEvent();

            CloseOverlay();

            Closed(this, null);
        }

        /// <summary>
        /// Same steps as Cancel, except that the factory updates the modality state of all windows
        /// before Closed is raised.
        /// </summary>
        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            _okOrCancelOrCloseButtonClicked = true;

            RaiseCancelledEvent();

            CloseOverlay();
            WindwoFactory.UpdateModalityStateOfAllWindows();
            Closed(this, null);
        }

        /// <summary>
        /// Virtual so derived windows can change how the overlay is dismissed; this version passes
        /// this window's _invokeId and false for the popup overlay.
        /// </summary>
        protected virtual void CloseOverlay()
        {
            _windowFactory.OverlayEventHandlerCallback(_invokeId, null, Overlay.PopupOverlay, false);
        }

        private void RevertCompleted(IAsyncResult ar, bool closeWindowWhenDone)
        {
            this.Dispatcher.BeginInvoke(
                (Action)(() =>
                {
                    RevertCompletedOnUiThread(ar, closeWindowWhenDone);
                }));
        }

        /// <summary>
        /// Runs on whatever thread the edit context calls back on. It queues the EndCommit work to
        /// the Dispatcher and then calls the popup callback with false at once, so that call can
        /// come before EndCommit has run on the UI thread.
        /// </summary>
        private void CommitCompleted(IAsyncResult ar, bool closeWindowWhenDone)
        {
            this.Dispatcher.BeginInvoke(
                (Action)(() =>
                {
                    CommitCompletedOnUiThread(ar, closeWindowWhenDone);
                }));
            _windowFactory.OverlayPopupHandlerCallback(false);
        }

        /// <summary>
        /// A failed commit is traced rather than rethrown, so after OK the window still closes even
        /// if the commit failed.
        /// </summary>
        private void CommitCompletedOnUiThread(IAsyncResult ar, bool closeWindowWhenDone)
        {
            try
            {
                _editContext.EndCommit(ar);
            }
            catch (Exception ex)
            {
                _windowFactory.Trace(TraceEventTypes.Error, "Failed to commit edit context.\n" + ex);
            }

            if (closeWindowWhenDone)
            {
                CloseOverlay();

                Closed(this, null);
            }
        }

        /// <summary>
        /// Follows the same pattern as CommitCompletedOnUiThread but without closing the overlay;
        /// OnRevertClick always passes false, so the close branch is not taken from that button.
        /// </summary>
        private void RevertCompletedOnUiThread(IAsyncResult ar, bool closeWindowWhenDone)
        {
            try
            {
                _editContext.EndRevert(ar);
            }
            catch (Exception ex)
            {
                _windowFactory.Trace(TraceEventTypes.Error, "Failed to commit edit context.\n" + ex);
            }

            if (closeWindowWhenDone)
            {
                Closed(this, null);
            }
        }

        /// <summary>
        /// ResourceManager.GetString returns null when the key isn't found in the selected resource
        /// set.
        /// </summary>
        private string GetLocalizedString(string resourceKey)
        {
            return _resourceManager.GetString(resourceKey);
        }

        private void RaiseProgressCancelRequested()
        {
            if (_progressCancelRequested != null)
            {
                _progressCancelRequested(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Does nothing and always reports success.
        /// </summary>
        public bool Activate()
        {
            return true;
        }

        /// <summary>
        /// Explicit interface property that forwards to the inherited FrameworkElement.ToolTip.
        /// </summary>
        object IDeviceWindowBase.ToolTip
        {
            get
            {
                return ToolTip;
            }

            set
            {
                ToolTip = value;
            }
        }
        #endregion Methods
    }

}
