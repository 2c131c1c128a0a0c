namespace AIR20H.Ui
{
    using System;
    using System.Windows.Controls;
    using uDTM.Core;
    using uDTM.Core2;
    using uDTM.Common;

    /// <summary>
    /// uFDIDTMBOConnector is a class having callback methods which Business Object calls to notify the UI
    /// Uses the UIDeviceModel object for propagating the notification which Business Object sent to the lower layers of UI.
    /// </summary>
    public class uFDIDTMBOConnector : IUDtmBOConnector, IUDtmBOConnector2, IStatusBarNotifier
    {
        /// <summary>
        /// Field to hold the UIDeviceModel object.
        /// </summary>
        private UIDeviceModel _UIDeviceModel;

        /// <summary>
        /// Holds the logger object for dtm logging
        /// </summary>
        private ILogger _Log;

        /// <summary>
        /// Initializes a new instance of the uFDIDTMBOConnector class.
        /// </summary>
        /// <param name="uiDeviceModel"> Holds the UIDeviceModel object </param>
        /// <param name="log">Holds the instance of the logger object</param>
        public uFDIDTMBOConnector(UIDeviceModel uiDeviceModel,ILogger log)
        {
            // Neither argument is checked. Notify and NotifyUI tolerate a null model, but both
            // NotifyDtmEvent overloads dereference it directly.
            this._UIDeviceModel = uiDeviceModel;
            this._Log = log;
        }

        /// <summary>
        /// Function: Our BO calls this method when the screen has to be disabled
        /// or enabled, for example while busy. Use the eventType to identify the operation
        /// </summary>
        /// <param name="eventType">eventType can be Busy/Idle</param>
        /// <param name="eventArg">this could be boolean value to enabling or disabling the UI</param>
        /// <returns>boolean value</returns>
        public bool NotifyDtmEvent(uDTM.Core.EventTypes eventType, string eventArg)
        {
            // This overload always returns true, whatever the event type.
            bool value = true;
            switch (eventType)
            {
                case uDTM.Core.EventTypes.Busy:
                    bool enable = false;
                    // bool.TryParse ignores case and surrounding whitespace. A null or unparsable
                    // argument leaves the UI state as it is.
                    if (bool.TryParse(eventArg, out enable))
                    {
                        if (enable)
                        {
                            this._UIDeviceModel.DisableUserInterface(true);
                        }
                        else
                        {
                            this._UIDeviceModel.DisableUserInterface(false);
                        }
                    }
                    break;
                case uDTM.Core.EventTypes.Idle:
                    // Idle always re-enables the UI, whatever eventArg holds.
                    this._UIDeviceModel.DisableUserInterface(false);
                    break;
            }

            return value;
        }

        /// <summary>
        /// Function: Our BO calls this method when there is a data change, an action request,
        /// a warning dialog or a package instance change. Use the eventType to identify the operation
        /// </summary>
        /// <param name="eventType">eventType can be DataChange/ActionRequest/ShowWarningDialog/PackageInstanceInfoModified</param>
        /// <param name="eventArg">the serialized data belonging to the event</param>
        /// <returns>boolean value</returns>
        public bool NotifyDtmEvent(EventTypes2 eventType, object eventArg)
        {
            // This overload always returns false. Event types not listed here are ignored.
            bool value = false;
            switch (eventType)
            {
                case uDTM.Core2.EventTypes2.DataChange:
                    // eventArg is passed through unchanged, and UIDeviceModel decides how to read
                    // it.
                    this._UIDeviceModel.InvokeDataChangeCallback(eventArg);
                    break;
                case uDTM.Core2.EventTypes2.ActionRequest:
                    this._UIDeviceModel.InvokeHandleActionRequest(eventArg);
                    break;
                case uDTM.Core2.EventTypes2.ShowWarningDialog:
                    this._UIDeviceModel.InvokeWarningDialogMessage(eventArg);
                    break;
                case uDTM.Core2.EventTypes2.PackageInstanceInfoModified:
                    this._UIDeviceModel.InvokeActionNotification(eventArg);
                    break;
            }

            return value;
        }

        /// <summary>
        /// Function: Passes a response string/FdiResponse to the UI asynchronously
        /// (Request-response mechanism) through an async delegate
        /// </summary>
        /// <param name="response">The serialized FDI response or dataset status</param>
        public void NotifyUI(string response)
        {
            Action callback = () =>
            {
                // The model is read when the callback runs, not when NotifyUI is called, so the
                // check belongs inside the delegate.
                if (_UIDeviceModel == null)
                {
                    _Log.Error("uFDIDTMBOConnector :: NotifyUI: _UIDeviceModel is null");
                    return;
                }

                if (_UIDeviceModel != null)
                {
                    this._UIDeviceModel.InvokeFdiResponse(response);
                }
            };

            // The work runs on a thread-pool thread, so the caller is not blocked. EndInvoke in
            // the completion callback rethrows anything InvokeFdiResponse threw; logging it here
            // keeps the exception off the thread pool.
            callback.BeginInvoke(asyncResult =>
            {
                try
                {
                    callback.EndInvoke(asyncResult);
                }
                catch (Exception e)
                {
                    this._Log.Exception("uFDIDTMBOConnector :: NotifyUI: Failed to pass the response to the UI", e);
                }
            }, null);
        }

        /// <summary>
        /// Function:Update the status bar
        /// </summary>
        /// <param name="eventType">Identifies which part of the status bar to update</param>
        /// <param name="eventArg">Contains info on what to update in the status bar</param>
        public void Notify(StatusBarEventTypes eventType, string eventArg)
        {
            // Status bar updates are dropped until a DeviceUiHost is attached.
            if (this._UIDeviceModel == null || this._UIDeviceModel.DeviceUiHost == null)
            {
                return;
            }

            switch (eventType)
            {
                case StatusBarEventTypes.COMMUNICATION_INFO:
                    this._UIDeviceModel.DeviceUiHost.NotifyCommunicationStatus(eventArg);
                    break;
                case StatusBarEventTypes.DATASET_STATUS:
                    this._UIDeviceModel.DeviceUiHost.NotifyDtmDatasetState(eventArg);
                    break;
                case StatusBarEventTypes.DATA_SOURCE_STATUS:
                    this._UIDeviceModel.DeviceUiHost.NotifyDatasourceState(eventArg);
                    break;
                case StatusBarEventTypes.DEVICE_STATUS:
                    this._UIDeviceModel.DeviceUiHost.NotifyDeviceStatus(eventArg);
                    break;
                // ERROR_INFO is accepted but updates nothing. Unlisted values are treated the same
                // way.
                case StatusBarEventTypes.ERROR_INFO:
                    break;
            }
        }
    }
}
