namespace AIR20H.Ui.ViewModel
{
    /// <summary>
    /// DeviceHealthConst
    /// </summary>
    public class DeviceHealthConst
    {
        #region Public Properties

        /// <summary>
        /// Device health indicating the Failure status        
        /// </summary>
        public const string Failure = "Failure";

        /// <summary>
        /// Device health indicating the CheckFunction status        
        /// </summary>
        public const string Checkfunction = "Check function";

        /// <summary>
        /// Device health indicating the Outofspecification status        
        /// </summary>
        public const string Outofspecification = "Out of specification";

        /// <summary>
        /// Device health indicating the Maintenancerequired status        
        /// </summary>
        public const string Maintenancerequired = "Maintenance required";

        /// <summary>
        /// Device health indicating the Diadnosisactive status        
        /// </summary>
        public const string Diagnosisactive = "Diagnosis active";

        /// <summary>
        /// Device health indicating the Good status        
        /// </summary>
        public const string Good = "Good";
        #endregion Public Properties
    }
}
