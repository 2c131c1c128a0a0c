namespace uFdiDtm.DeviceUI
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using Fdi.Ui;
    using Fdi.Ui.DefaultUipManager;
    using uDTMBase.Common;
    using uFDI.Infrastructure.Datatypes;
    using uFDI.Infrastructure.DeviceAccess;
    using uFDI.Infrastructure.Frame;
    using uFdiDtm.DataContracts.Catalog;

    /// <summary>
    /// Class:UipClientSite gives the Fdi.Ui engine's UIP manager the startup information of a UIP of the instance's package:
    /// it gets the UIP package from the Business Object, unpacks it into a folder of the DTM's own and names its entry file.
    /// The UIP reaches the device through the host's device model.
    /// </summary>
    public class UipClientSite : IDefaultUipManagerClientSite, IDeviceAccess, IUserSettings
    {
        #region Private Fields

        /// <summary>
        /// Field to store the device model of the package instance
        /// </summary>
        private UiDmsHandler _UiDmsHandler;

        /// <summary>
        /// Field to store the information about the DTM: its application data path
        /// </summary>
        private DtmInfo _DtmInfo;

        /// <summary>
        /// Field to store the DTM's label, the system label of its UIPs
        /// </summary>
        private string _SystemLabel;

        #endregion Private Fields

        /// <summary>
        /// Initializes a new instance of the UipClientSite class.
        /// </summary>
        /// <param name="uiDmsHandler">The device model of the package instance</param>
        /// <param name="dtmInfo">Information about the DTM</param>
        /// <param name="systemLabel">The DTM's label</param>
        /// <param name="trace">The host's trace</param>
        public UipClientSite(UiDmsHandler uiDmsHandler, DtmInfo dtmInfo, string systemLabel, ITrace trace)
        {
            this._UiDmsHandler = uiDmsHandler;
            this._DtmInfo = dtmInfo;
            this._SystemLabel = systemLabel;
            this.Trace = trace;
            this.Titles = new Dictionary<Guid, string>();
        }

        #region Properties

        /// <summary>
        /// Gets the host's trace.
        /// </summary>
        public ITrace Trace { get; private set; }

        /// <summary>
        /// Gets the titles of the UIPs, the labels of their plug-in items, by the UIP's uuid.
        /// </summary>
        public Dictionary<Guid, string> Titles { get; private set; }

        /// <summary>
        /// Gets the device model a UIP works on: the host's.
        /// </summary>
        public IDeviceModel DeviceModel => this._UiDmsHandler;

        /// <summary>
        /// Gets the access control of a UIP: the Business Object's connector, which takes the locks.
        /// </summary>
        public object AccessControl => this._UiDmsHandler.DtmUIConnector;

        #endregion Properties

        #region IDefaultUipManagerClientSite

        /// <summary>
        /// Function: Begins to get the UIP package of a UIP from the Business Object.
        /// </summary>
        /// <param name="functionId">The UIP's uuid</param>
        /// <param name="callback">Called when the UIP package has arrived</param>
        /// <param name="asyncState">The caller's state</param>
        /// <returns>IAsyncResult</returns>
        public IAsyncResult BeginGetUipStartupInfo(Guid functionId, AsyncCallback callback, object asyncState)
        {
            return this._UiDmsHandler.BeginGetUipPackageStream(functionId, callback, asyncState);
        }

        /// <summary>
        /// Function: Unpacks the UIP package into the UIP's folder under the DTM's application data path and gives the UIP's startup information.
        /// </summary>
        /// <param name="asyncResult">The result of BeginGetUipStartupInfo</param>
        /// <returns>The entry file, title, system label, device access, folder and CPU information of the UIP</returns>
        public UipStartupInfo EndGetUipStartupInfo(IAsyncResult asyncResult)
        {
            UipDownloadResult uip = this._UiDmsHandler.EndGetUipPackageStream(asyncResult);
            string folder = Path.Combine(this._DtmInfo.AppDataPath, "Uip", uip.Uuid.ToString());
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }

            using (var zip = new ZipArchive(new MemoryStream(uip.UipStream)))
            {
                zip.ExtractToDirectory(folder);
            }

            string title;
            this.Titles.TryGetValue(uip.Uuid, out title);
            var hostProperties = new uDTMList<HostProperty> { new HostProperty { Key = "LocalClientDataPath", Value = folder } };
            return new UipStartupInfo(Path.Combine(folder, uip.StartElementName), title, false, this._SystemLabel, this, this, hostProperties, uip.CpuInformation ?? "MSIL");
        }

        #endregion IDefaultUipManagerClientSite
    }
}
