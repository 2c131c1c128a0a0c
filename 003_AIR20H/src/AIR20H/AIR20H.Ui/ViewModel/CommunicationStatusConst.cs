namespace AIR20H.Ui.ViewModel
{
    /// <summary>
    /// CommunicationStatusConst
    /// </summary>
    public class CommunicationStatusConst
    {
        #region Public Properties
        /// <summary>
        /// Connection indicating the connected status        
        /// </summary>
        public const string Connected = "Connected";

        /// <summary>
        /// Connection indicating the Disconnected status        
        /// </summary>
        public const string Disconnected = "Disconnected";

        /// <summary>
        /// Connection indicating the Notconnected status        
        /// </summary>
        public const string NotConnected = "NotConnected";

        /// <summary>
        /// Connection indicating the Disturbed status        
        /// </summary>
        public const string Disturbed = "Disturbed";

        /// <summary>
        /// Connection indicating the Standby status        
        /// </summary>
        public const string Standby = "Standby";

        /// <summary>
        /// In FdtStatusBarViewModel, Aborted gets the disturbed-disconnected icon and InvalidDevice
        /// shares the standby icon. Both also have Russian texts there.
        /// </summary>
        public const string Aborted = "Aborted";
        public const string InvalidDevice = "InvalidDevice";
        #endregion Public Properties
    }
}
