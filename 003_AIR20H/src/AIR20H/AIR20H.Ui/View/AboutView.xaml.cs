namespace AIR20H.Ui.View
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Windows.Controls;
    using uDTM.Common;
    using uDTM.Core2;
    using uDTMBase.Common;
    using uFdiDtm.Common;
    using uFdiDtm.Common.Utility;

    /// <summary>
    /// Class:AboutView shows the device of the package the DTM runs (its catalog item) and the DTM's version, in the DTM's language.
    /// </summary>
    public partial class AboutView : UserControl
    {
        /// <summary>
        /// Field to store the ILogger object.
        /// </summary>
        private ILogger _Log;

        /// <summary>
        /// Field to store the information about the DTM and the current user
        /// </summary>
        private DtmInfo _DtmInfo;

        /// <summary>
        /// Field to store IUDtmUIConnector2 interface of the Business Object
        /// </summary>
        private IUDtmUIConnector2 _DtmUIConnector;

        /// <summary>
        /// Initializes a new instance of the AboutView class.
        /// </summary>
        /// <param name="log">Holds the instance of the logger object</param>
        /// <param name="dtmInfo">Information about the DTM and the current user</param>
        /// <param name="dtmUIConnector">The Business Object's connector</param>
        public AboutView(ILogger log, DtmInfo dtmInfo, IUDtmUIConnector2 dtmUIConnector)
        {
            this.InitializeComponent();
            this._Log = log;
            this._DtmInfo = dtmInfo;
            this._DtmUIConnector = dtmUIConnector;
        }

        /// <summary>
        /// Function: Fills the view with the package's catalog item and the DTM's version.
        /// </summary>
        /// <returns>Returns true in success and false for failure cases</returns>
        public bool Initialize()
        {
            this._Log.Info("AboutView (+) Initialize");
            try
            {
                PackageInfo packageInfo = DataContractSerializer<PackageInfo>.Deserialize(this._DtmUIConnector.GetPackageInstanceInfo(), null);
                if (packageInfo == null || packageInfo.CatalogItem == null)
                {
                    this._Log.Error("AboutView::Initialize: The catalog item of the package is not available");
                    return false;
                }

                bool isRussian = this._DtmInfo.LanguageID.ToString().Equals(Strings.RussionLanguageCode);
                this.TitleText.Text = isRussian ? Strings.RUAbout : Strings.ENAbout;
                this.DeviceInformationGroup.Header = isRussian ? Strings.RUDevice_Information : Strings.ENDevice_Information;
                this.DeviceNameLabel.Text = isRussian ? Strings.RUDevice_Name : Strings.ENDevice_Name;
                this.DeviceNameText.Text = packageInfo.CatalogItem.GetDeviceName();
                this.VendorText.Text = isRussian ? Strings.RUVendor : Strings.ENVendor;
                this.DeviceVersionLabel.Text = isRussian ? Strings.RUVersion : Strings.ENVersion;
                this.DeviceVersionText.Text = packageInfo.CatalogItem.Version;
                this.DescriptionLabel.Text = isRussian ? Strings.RUDescription : Strings.ENDescription;
                this.DescriptionText.Text = isRussian ? Strings.RUPressure_Transmitter : Strings.ENPressure_Transmitter;

                string dtmAssemblyPath = Path.Combine(this._DtmInfo.Path, this._DtmInfo.AssemblyName);
                this.DtmInformationGroup.Header = isRussian ? Strings.RUDTM_Information : Strings.ENDTM_Information;
                this.DtmVersionLabel.Text = isRussian ? Strings.RUDTM_Version : Strings.ENDTM_Version;
                this.DtmVersionText.Text = AssemblyName.GetAssemblyName(dtmAssemblyPath).Version.ToString();
                this.DateLabel.Text = isRussian ? Strings.RUDate : Strings.ENDate;
                this.DateText.Text = File.GetLastWriteTime(dtmAssemblyPath).ToString("d", new CultureInfo(this._DtmInfo.LanguageID.ToString()));
            }
            catch (Exception e)
            {
                this._Log.Exception("AboutView::Initialize: Failed to fill the view", e);
                return false;
            }

            this._Log.Info("AboutView (-) Initialize");
            return true;
        }
    }
}
