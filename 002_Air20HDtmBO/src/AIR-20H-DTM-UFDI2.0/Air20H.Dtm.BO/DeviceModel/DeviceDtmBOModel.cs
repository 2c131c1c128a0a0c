namespace AIR20H.Bo.DTMBO.DeviceModel
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using uDTM.Common;
    using uDTMBase.Common;
    using uDTMBase.DeviceDtm;
    using uDTMBase.DeviceDtm.DeviceModel;
    using uFDI.Infrastructure.DeviceAccess;
    using uFdiDtm.Common;
    using uFdiDtm.DataContracts;
    using uFdiDtm.DataContracts.PackageInstanceManagement;

    /// <summary>The DTM's device model: a session of uFdiDtm.Server, kept signalled, with the AIR-20H package instance
    /// loaded from the package repository beside the DTM, and the offline dataset of that instance.</summary>
    public class DeviceDtmBOModel : IUDeviceDtmBOModel
    {
        #region Fields

        /// <summary>The client id the server accepts for the DTM.</summary>
        private const string ClientId = "EF9CFA7B - 6B04-460F-AF46-B8D7E484BB96";

        /// <summary>The device model of the catalog item this DTM loads.</summary>
        private const string DeviceModelName = "AIR-20H";

        /// <summary>The signal interval asked of the server (ms).</summary>
        private const int RequestedSignalInterval = 30000;

        /// <summary>The DTM, for its status bar notices.</summary>
        private readonly UDeviceDtm _DeviceDtm;

        /// <summary>The DTM info.</summary>
        private readonly DtmInfo _DtmInfo;

        /// <summary>The logger.</summary>
        private readonly ILogger _Log;

        /// <summary>The timer that signals the session.</summary>
        private Timer _SignalTimer;

        /// <summary>The handlers waiting for the package instance.</summary>
        private Action _InitializedHandlers;

        #endregion

        /// <summary>Initializes a new instance of the <see cref="DeviceDtmBOModel" /> class: registers a session and loads the package instance.</summary>
        /// <param name="communication">The DTM's channel to its device, for the server's transactions.</param>
        /// <param name="deviceDtm">The DTM.</param>
        /// <param name="dtmInfo">The DTM info.</param>
        /// <param name="languageId">The language id (LCID).</param>
        /// <param name="log">The logger.</param>
        public DeviceDtmBOModel(IDeviceCommunication communication, UDeviceDtm deviceDtm, DtmInfo dtmInfo, int languageId, ILogger log)
        {
            this._DeviceDtm = deviceDtm;
            this._DtmInfo = dtmInfo;
            this._Log = log;
            this.LanguageId = languageId;
            this.FdiService = new FdiService(communication, log);
            this.FdiService.ServiceShutdown += this.OnServiceShutdown;
            // Does not throw when loading fails: Initialize logs the error and PackageInfo stays
            // null.
            this.Initialize();
        }

        /// <summary>Occurs when the package instance is loaded; a handler added after that is called at once.</summary>
        public event Action OnDeviceModelInitialized
        {
            add
            {
                // Once the instance is loaded, the handler runs at once on the caller's thread and
                // is not stored.
                if (this.PackageInfo != null)
                {
                    value();
                }
                else
                {
                    this._InitializedHandlers += value;
                }
            }

            remove
            {
                this._InitializedHandlers -= value;
            }
        }

        #region Properties

        /// <summary>Gets the server's client.</summary>
        public FdiService FdiService { get; private set; }

        /// <summary>Gets the loaded package (catalog item and instance), or null.</summary>
        public PackageInfo PackageInfo { get; private set; }

        /// <summary>Gets or sets the language id (LCID).</summary>
        public int LanguageId { get; set; }

        /// <summary>Gets or sets a value indicating whether an action runs.</summary>
        public bool IsActionInProgress { get; set; }

        /// <summary>Gets the package instance id, or null.</summary>
        private string InstanceId => this.PackageInfo?.InstanceInfo?.InstanceId;

        #endregion

        #region Offline dataset

        /// <summary>Begins to get the offline dataset.</summary>
        /// <param name="filter">Comma separated parameter names; empty for all.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="asyncState">The state.</param>
        /// <returns>The async result.</returns>
        public IAsyncResult BeginGetParameters(string filter, AsyncCallback callback, object asyncState)
        {
            // Example: "A,,B" gives ["A","B"]. Null or "" gives an empty list, which the parameter
            // doc says means all parameters.
            var parameterFilter = new ParameterFilter { Names = (filter ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList() };
            return this.FdiService.BeginGetParameter(this.InstanceId, EditContextReference.OfflineParameters, parameterFilter, callback, asyncState);
        }

        /// <summary>Ends getting the offline dataset.</summary>
        /// <param name="asyncResult">The async result.</param>
        /// <returns>The parameters.</returns>
        public DtmVariables EndGetParameters(IAsyncResult asyncResult) => new DtmVariables(this.FdiService.EndGetParameter(asyncResult));

        /// <summary>Begins to set parameters of the offline dataset.</summary>
        /// <param name="variables">The parameters.</param>
        /// <param name="failedParametersCallback">Called at the end with the parameters that were not set.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="asyncState">The state.</param>
        /// <returns>The async result.</returns>
        public IAsyncResult BeginSetParameters(DtmVariables variables, Action<List<SetParameterResult>> failedParametersCallback, AsyncCallback callback, object asyncState) =>
            this.FdiService.BeginSetParameter(this.InstanceId, variables, callback, asyncState, failedParametersCallback);

        /// <summary>Ends setting parameters; passes those not set to the failed parameters callback.</summary>
        /// <param name="asyncResult">The async result.</param>
        /// <returns>The results of all parameters.</returns>
        public List<SetParameterResult> EndSetParameters(IAsyncResult asyncResult)
        {
            var results = this.FdiService.EndSetParameter(asyncResult).ToList();
            var failed = results.Where(x => x.StatusCode != StatusCode.Good).ToList();
            if (failed.Count > 0)
            {
                this._Log.Error("DeviceDtmBOModel::EndSetParameters: not set: " + string.Join(", ", failed.Select(x => x.Name)));
                ((Action<List<SetParameterResult>>)((AsyncOperation)asyncResult).UserData)?.Invoke(failed);
            }

            return results;
        }

        #endregion

        #region Communication

        /// <summary>Begins to enable the instance's communication; loads the package instance first when that failed before.</summary>
        public IAsyncResult BeginEnableCommunication(AsyncCallback callback, object asyncState)
        {
            if (this.PackageInfo == null)
            {
                // If this load fails again, InstanceId stays null and null is passed on.
                this.Initialize();
            }

            return this.FdiService.BeginEnableCommunication(this.InstanceId, callback, asyncState);
        }

        /// <summary>Ends enabling communication.</summary>
        public bool EndEnableCommunication(IAsyncResult asyncResult) => this.FdiService.EndEnableCommunication(asyncResult);

        /// <summary>Begins to disable the instance's communication (released).</summary>
        public IAsyncResult BeginDisableCommunication(AsyncCallback callback, object asyncState) =>
            this.FdiService.BeginDisableCommunication(this.InstanceId, DisableReason.CommunicationReleased, callback, asyncState);

        /// <summary>Ends disabling communication.</summary>
        public bool EndDisableCommunication(IAsyncResult asyncResult) => this.FdiService.EndDisableCommunication(asyncResult);

        #endregion

        /// <summary>Unloads the package instance and ends the session.</summary>
        public void Dispose()
        {
            this._Log.Info("DeviceDtmBOModel (+) Dispose " + this.InstanceId);
            // Stopped first so no signal is sent while the session is being torn down.
            this._SignalTimer?.Dispose();
            try
            {
                // Waits up to 5 s for the unload. Exceptions are caught so FdiService is still
                // disposed.
                if (this.InstanceId != null && !this.FdiService.UnloadPackageInstance(this.InstanceId, TimeSpan.FromSeconds(5)))
                {
                    this._Log.Error("DeviceDtmBOModel::Dispose: no answer to the unload of " + this.InstanceId);
                }
            }
            catch (Exception exception)
            {
                this._Log.Exception("DeviceDtmBOModel::Dispose: unloading the package instance failed", exception);
            }

            this.PackageInfo = null;
            this.FdiService.Dispose();
            this._Log.Info("DeviceDtmBOModel (-) Dispose");
        }

        #region Local methods

        /// <summary>Registers the session, starts its signals and loads the AIR-20H package instance.</summary>
        private void Initialize()
        {
            try
            {
                // Connects only once. A later Initialize, after a failed load, only loads the
                // package again. OnServiceShutdown clears the timer so the next call reconnects.
                if (this._SignalTimer == null)
                {
                    int interval = RequestedSignalInterval;
                    // The interval is passed by ref; the server's revised value is what the timer
                    // uses.
                    this.FdiService.Connect(new ClientAppInfo { ClientApplicationName = ClientId, MachineName = Environment.MachineName }, ref interval);
                    // Signals twice per interval. Example: 30000 gives a signal every 15000 ms,
                    // the first one after 15000 ms.
                    this._SignalTimer = new Timer(state => this.SignalActiveSession(), null, interval / 2, interval / 2);
                }

                string repository = Path.Combine(this._DtmInfo.Path, "Packages");
                var catalogItem = this.FdiService.GetCatalogs(repository).FirstOrDefault(x => x.DeviceModel == DeviceModelName);
                if (catalogItem == null)
                {
                    this._Log.Error("DeviceDtmBOModel::Initialize: no " + DeviceModelName + " package in " + repository);
                    return;
                }

                // LCID to culture name, for example 1033 gives "en-US". An unknown LCID throws
                // CultureNotFoundException, which the catch below logs.
                var loadPackageInfo = new LoadPackageInfo { PackageId = catalogItem.PackageId, PackageRepositoryPath = repository, LanguageId = CultureInfo.GetCultureInfo(this.LanguageId).Name };
                this.PackageInfo = new PackageInfo { CatalogItem = catalogItem, InstanceInfo = this.FdiService.LoadPackageInstance(loadPackageInfo) };
                this._Log.Info("DeviceDtmBOModel::Initialize: package instance " + this.InstanceId);
                // Raised after PackageInfo is set, so handlers see the instance. Handlers are not
                // removed, so a later successful load raises them again.
                this._InitializedHandlers?.Invoke();
            }
            catch (Exception exception)
            {
                this._Log.Exception("DeviceDtmBOModel::Initialize: the device model is not available", exception);
            }
        }

        /// <summary>Signals the session.</summary>
        private void SignalActiveSession()
        {
            try
            {
                this.FdiService.SignalActiveSession();
            }
            catch (Exception exception)
            {
                this._Log.Exception("DeviceDtmBOModel::SignalActiveSession failed", exception);
            }
        }

        /// <summary>The server shut down: stops signalling, drops the instance and tells the status bar.</summary>
        private void OnServiceShutdown()
        {
            this._SignalTimer?.Dispose();
            this._SignalTimer = null;
            // PackageInfo is cleared so BeginEnableCommunication loads the instance again, and the
            // null timer makes Initialize reconnect.
            this.PackageInfo = null;
            this._DeviceDtm.NotifyStatusbarInfo(StatusBarEventTypes.ERROR_INFO, "uFdiDtm.Server shut down");
        }

        #endregion
    }
}
