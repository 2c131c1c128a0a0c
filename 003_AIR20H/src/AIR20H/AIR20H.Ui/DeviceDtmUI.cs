namespace AIR20H.Ui
{
    using System;
    using System.Runtime.InteropServices;
    using System.Windows;
    using uDTM.Common;
    using uDTM.Core2;
    using uDTMBase.DeviceDtm.DeviceModel;
    using uFdiDtm.DeviceUI;

    /// <summary>
    /// Class:DeviceDtmUI is the DTM's UI the frame creates by the ProgId the Business Object reports (ActivexProgId).
    /// It loads the view of a function through UIDeviceModel into its ElementHost and connects the model to the Business Object.
    /// </summary>
    [ComVisible(true)]
    [ProgId("ZALVORIO Res-AIR20H.UI.V10")]
    [Guid("7C1E5F2A-3B8D-4E61-9A07-D5F4C2B81E36")]
    public class DeviceDtmUI : DtmUIElementHost, IUDtmActiveXControl
    {
        /// <summary>
        /// Field to store IUDtmUIConnector2 interface of the Business Object
        /// </summary>
        private IUDtmUIConnector2 _DtmUIConnector;

        /// <summary>
        /// Field to store the model of the UI
        /// </summary>
        private IUDeviceDtmUIModel _UIDeviceModel;

        /// <summary>
        /// Field to store the invoke id the frame gave this UI
        /// </summary>
        private string _InvokeId;

        /// <summary>
        /// Field to store the ILogger object.
        /// </summary>
        private ILogger _Log;

        /// <summary>
        /// Function: The frame initialises the UI with its DTM, the function to show and an invoke id: loads the function's view;
        /// the connectors are registered with the Business Object once the view is hosted, so that its first notifications reach it.
        /// </summary>
        /// <param name="dtm">The Business Object</param>
        /// <param name="function">The function: About, OnlineMenuGroup, OfflineMenuGroup or Maintenance</param>
        /// <param name="invokeId">The invoke id of the UI</param>
        public void Init(IUDtmUIConnector2 dtm, string function, string invokeId)
        {
            // The connector and invoke id are stored before the load begins, because OnViewLoaded
            // uses them.
            this._DtmUIConnector = dtm;
            this._InvokeId = invokeId;
            this._UIDeviceModel = new UIDeviceModel(dtm);
            // The logger comes from the model, so the model must exist first.
            this._Log = this._UIDeviceModel.InitializeLogger();
            this._Log.Info("DeviceDtmUI (+) Init " + function);
            // End is called in the completion callback, so the load's result or fault is collected
            // there.
            this._UIDeviceModel.BeginLoadDeviceUI(invokeId, dtm.GetDtmInfo(), function, this.OnViewLoaded, asyncResult => this._UIDeviceModel.EndLoadDeviceUI(asyncResult), null);
            this._Log.Info("DeviceDtmUI (-) Init");
        }

        /// <summary>
        /// Function: The frame closes the UI: unloads the view; once its close has completed (a DeviceUiHost's renderer
        /// teardown needs the Business Object's answers), releases both connectors and disposes the model.
        /// </summary>
        public void Release()
        {
            this._Log.Info("DeviceDtmUI (+) Release");
            // This waits for the unload. The invoke id must parse as a Guid, or Guid.Parse throws.
            this._UIDeviceModel.EndUnloadDeviceUI(this._UIDeviceModel.BeginUnloadDeviceUI(Guid.Parse(this._InvokeId), null, null));
            var view = this.Child as FrameworkElement;
            var host = view as DeviceUiHost;
            if (view != null)
            {
                // The size handler is unhooked before the view is detached, so the detached view
                // no longer repaints this host.
                view.SizeChanged -= this.childFrameworkElement_SizeChanged;
                this.Child = null;
                if (host != null)
                {
                    // Subscribed before Dispose, so a close that Dispose completes still releases
                    // the connectors.
                    host.Closed += (sender, e) => this.ReleaseConnectors();
                }

                (view as IDisposable)?.Dispose();
            }

            // Without a DeviceUiHost, whether the view was another element or missing, nothing
            // raises Closed, so the connectors are released at once.
            if (host == null)
            {
                this.ReleaseConnectors();
            }

            this._Log.Info("DeviceDtmUI (-) Release");
        }

        /// <summary>
        /// Releases both connectors with the Business Object and disposes the model.
        /// </summary>
        private void ReleaseConnectors()
        {
            this._DtmUIConnector.OnActiveXRelease(this._InvokeId);
            this._DtmUIConnector.OnActiveXRelease2(this._InvokeId);
            this._UIDeviceModel.Dispose();
        }

        /// <summary>
        /// The model loaded the function's view: hosts it, then registers the UI's connectors with the Business Object.
        /// </summary>
        /// <param name="view">The view of the function</param>
        private void OnViewLoaded(object view)
        {
            // The loaded view must be a FrameworkElement, or the cast throws.
            var element = (FrameworkElement)view;
            element.SizeChanged += this.childFrameworkElement_SizeChanged;
            this.Child = element;
            // Both connectors are registered under the same invoke id, matching the two releases
            // in ReleaseConnectors.
            this._DtmUIConnector.OnActiveXInit(this._InvokeId, this._UIDeviceModel.GetDtmBOConnector());
            this._DtmUIConnector.OnActiveXInit(this._InvokeId, this._UIDeviceModel.GetDtmBOConnector2());
        }

        /// <summary>
        /// The hosted view changed its size: repaints the host.
        /// </summary>
        /// <param name="sender">The hosted view</param>
        /// <param name="e">Event arguments</param>
        private void childFrameworkElement_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.Invalidate();
        }
    }
}
