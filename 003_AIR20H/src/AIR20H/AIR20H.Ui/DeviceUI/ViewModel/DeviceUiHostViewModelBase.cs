namespace uFdiDtm.DeviceUI.ViewModel
{
    /// <summary>
    /// DeviceUiHostViewModelBase holds the state of the device UI that the DTM's notifications and the edit contexts change.
    /// </summary>
    public class DeviceUiHostViewModelBase : ViewModelBase
    {
        private bool _IsNotObserverMode = true;
        private bool _IsActionInProgress;
        private bool _IsShowProgressView;

        /// <summary>
        /// Gets or sets a value indicating whether the user may change the device's data (false: observer mode, read-only).
        /// </summary>
        public bool IsNotObserverMode
        {
            get
            {
                return this._IsNotObserverMode;
            }

            set
            {
                this._IsNotObserverMode = value;
                this.OnPropertyChanged("IsNotObserverMode");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether a method of the device is running.
        /// </summary>
        public bool IsActionInProgress
        {
            get
            {
                return this._IsActionInProgress;
            }

            set
            {
                this._IsActionInProgress = value;
                this.OnPropertyChanged("IsActionInProgress");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the progress view is shown (while the changes are applied or reverted).
        /// </summary>
        public bool IsShowProgressView
        {
            get
            {
                return this._IsShowProgressView;
            }

            set
            {
                this._IsShowProgressView = value;
                this.OnPropertyChanged("IsShowProgressView");
            }
        }
    }
}
