/*
 * View model behind a status bar that exposes bindable texts and icons for communication state,
 * data source, dataset state, device health, user role and an unsaved-changes marker. The
 * constructor stores the DtmInfo, dispatcher and EditContextManager, then calls
 * UpdateStatusBarInfo. That method derives the first values from DtmInfo's state machine, data
 * state and user information, and subscribes to active-context changes. Each public update method
 * works only on the dispatcher thread; called from another thread, it re-posts itself with
 * BeginInvoke and returns at once. When the language ID matches Strings.RussionLanguageCode,
 * English texts are replaced with Russian resource strings. Dispose detaches the events and clears
 * the images.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows;
using uDTM.DataTypes;
using uDTMBase.Common;
using uFdiDtm.DeviceUI.Model;
using uFdiDtm.DeviceUI.ViewModel;

namespace AIR20H.Ui.ViewModel
{
   /// <summary>
   /// FdtStatusBarViewModel Holds the logic of the user interface to update the status of FDT metadata
   /// </summary>
    public class FdtStatusBarViewModel : ViewModelBase, IDisposable
    {
       /// <summary>
       /// Read by the update methods for LanguageID and StateMachine. UpdateStatusBarInfo uses its
       /// StateMachine without a null check, so it must not be null at construction.
       /// </summary>
       private DtmInfo _DtmInfo;
       /// <summary>
       /// Owner thread for every bound property. Updates requested on other threads are posted
       /// here.
       /// </summary>
       private Dispatcher _Dispatcher;
       private EditContextManager _EditContextManager;
       /// <summary>
       /// Context whose Changed event drives the ChangesInDevice marker.
       /// </summary>
       private EditContext _ActiveEditContext;
       private string _CommunicationStatus;
       private ImageSource _CommStatusIcon;
       private ImageSource _InstanceDataSetState;
       private ImageSource _DatasourceState;
       private string _DataSourceStatus;
       private string _DtmDatasetTooltip;
       private string _User;
        private ImageSource _DeviceHealth;
        private string _DeviceHealthTooltip;
        /// <summary>
        /// Starts as Collapsed. Its setter accepts new values only while the status reads as
        /// connected.
        /// </summary>
        private Visibility _CommunicationInProgress = Visibility.Collapsed;
        private ImageSource _ChangesInDevice;
        private ImageSource _DirectMode;

        /// <summary>
        /// Gets or sets the CommunicationStatus
        /// </summary>
        public string CommunicationStatus
        {
            get
            {
                return _CommunicationStatus;
            }

            set
            {
                _CommunicationStatus = value;
                // Every setter raises PropertyChanged with the exact property name on each
                // assignment, even when the value is unchanged. The string must match the property
                // name for bindings to refresh.
                OnPropertyChanged("CommunicationStatus");
            }
        }


        /// <summary>
        /// Gets or sets the communication status icon
        /// </summary>
        public ImageSource CommStatusIcon
        {
            get
            {
                return _CommStatusIcon;
            }

            set
            {
                _CommStatusIcon = value;
                OnPropertyChanged("CommStatusIcon");
            }
        }

        /// <summary>
        /// Gets or sets datasetstatus 
        /// </summary>
        public ImageSource InstanceDataSetState
        {
            get
            {
                return _InstanceDataSetState;
            }

            set
            {
                _InstanceDataSetState = value;
                OnPropertyChanged("InstanceDataSetState");
            }
        }

        /// <summary>
        /// Gets or sets DataSourcestate
        /// </summary>
        public ImageSource DatasourceState
        {
            get
            {
                return _DatasourceState;
            }

            set
            {
                _DatasourceState = value;
                OnPropertyChanged("DatasourceState");
            }
        }

        /// <summary>
        /// Gets or sets DataSourceStatus
        /// </summary>
        public string DataSourceStatus
        {
            get
            {
                return _DataSourceStatus;
            }

            set
            {
                _DataSourceStatus = value;
                OnPropertyChanged("DataSourceStatus");
            }
        }

        /// <summary>
        /// Gets or sets DtmDataSetTooltip
        /// </summary>
        public string DtmDataSetTooltip
        {
            get
            {
                return _DtmDatasetTooltip;
            }

            set
            {
                _DtmDatasetTooltip = value;
                OnPropertyChanged("DtmDataSetTooltip");
            }
        }

        /// <summary>
        /// Gets or sets User
        /// </summary>
        public string User
        {
            get
            {
                // Returns the formatted caption, not the value that was assigned. Assigning it
                // back would pass through GetUserLevel's default case and become Administrator.
                return _User;
            }

            set
            {
                // The incoming value is a raw level name. Example: "operator" becomes "Operator"
                // and then "User Role: Operator"; an unrecognised value becomes "Administrator".
                string userLevel = GetUserLevel(value);
                // For Russian, the English label is swapped for its resource string and prefixed
                // with Strings.RUUserRole instead of the English caption.
                if (_DtmInfo.LanguageID.ToString().Equals(Strings.RussionLanguageCode))
                {
                    switch (userLevel)
                    {
                        case "Planning Engineer":
                            userLevel = Strings.RUPlanningEngineer;
                            break;
                        case "Operator":
                            userLevel = Strings.RUOperator;
                            break;
                        case "Observer":
                            userLevel = Strings.RUObserver;
                            break;
                        case "Maintenance":
                            userLevel = Strings.RUMaintenance;
                            break;
                        case "Administrator":
                            userLevel = Strings.RUAdministrator;
                            break;
                    }
                    _User = string.Format("{0} {1}", Strings.RUUserRole, userLevel);
                    OnPropertyChanged("User");
                }
                else
                {
                    _User = string.Format("User Role: {0}", userLevel);
                    OnPropertyChanged("User");
                }
            }
        }

        /// <summary>
        /// Gets or sets DeviceHealth
        /// </summary>
        public ImageSource DeviceHealth
        {
            get
            {
                return _DeviceHealth;
            }

            set
            {
                _DeviceHealth = value;
                OnPropertyChanged("DeviceHealth");
            }
        }

        /// <summary>
        /// Gets or sets DeviceHealthTooltip
        /// </summary>
        public string DeviceHealthTooltip
        {
            get
            {
                return _DeviceHealthTooltip;
            }

            set
            {
                _DeviceHealthTooltip = value;
                OnPropertyChanged("DeviceHealthTooltip");
            }
        }

        /// <summary>
        /// Gets or sets CommunicationInProgress
        /// </summary>
        public Visibility CommunicationInProgress
        {
            get
            {
                return _CommunicationInProgress;
            }

            set
            {
                // Values are ignored, with no notification, unless the current status text is
                // Connected or its Russian form. So progress can only be shown or hidden while
                // connected.
                if (_CommunicationStatus == CommunicationStatusConst.Connected || _CommunicationStatus == Strings.RUConnected)
                {
                    _CommunicationInProgress = value;
                    OnPropertyChanged("CommunicationInProgress");
                }
            }
        }

        /// <summary>
        /// Gets or sets ChangesInDevice
        /// </summary>
        public ImageSource ChangesInDevice
        {
            get
            {
                return _ChangesInDevice;
            }

            set
            {
                _ChangesInDevice = value;
                OnPropertyChanged("ChangesInDevice");
            }
        }

        /// <summary>
        /// Gets or sets DirectMode
        /// </summary>
        public ImageSource DirectMode
        {
            get
            {
                return _DirectMode;
            }

            set
            {
                _DirectMode = value;
                OnPropertyChanged("DirectMode");
            }
        }


        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="FdtStatusBarViewModel"/> class.
        /// </summary>
        /// <param name="dtmInfo">Information about the DTM</param>
        /// <param name="dispatcher">Dispatcher of current thread</param>
        /// <param name="editContextManager">Manager of the edit contexts</param>
        public FdtStatusBarViewModel(DtmInfo dtmInfo, Dispatcher dispatcher, EditContextManager editContextManager)
        {
            _DtmInfo = dtmInfo;
            _Dispatcher = dispatcher;
            _EditContextManager = editContextManager;
            // Runs after all three fields are set, because it reads DtmInfo and subscribes to the
            // manager.
            UpdateStatusBarInfo();
        }
        #endregion Constructor

        #region Public Functions

        public void UpdateStatusBarInfo()
        {
            // User is set only when the whole user-information chain exists; otherwise it stays
            // null.
            if (_DtmInfo != null && _DtmInfo.UserInfo != null && _DtmInfo.UserInfo.FDTUserInformation != null)
            {
                // The level's ToString text goes through the User setter, which formats and
                // translates it.
                User = _DtmInfo.UserInfo.FDTUserInformation.UserLevel.ToString();
            }
            // States before setup is complete show not connected, with the dataset as source.
            // Disconnected shows Standby and leaves the data source as it was. Connected shows the
            // device as source. Any other state falls back to the not-connected display.
            switch (_DtmInfo.StateMachine)
            {
                case DTMState.DTM_NotActivated:
                case DTMState.DTM_NotInitialized:
                case DTMState.DTM_Initialized:
                case DTMState.DTM_SetupReady:
                case DTMState.DTM_NotConfigured:
                case DTMState.DTM_MinRPAgumentsReady:
                    UpdateCommunicationStatus("NotConnected");
                    UpdateDataSourceState("Dataset");
                    break;
                case DTMState.DTM_Disconnected:
                    UpdateCommunicationStatus("Standby");
                    break;
                case DTMState.DTM_Connected:
                    UpdateCommunicationStatus("Connected");
                    UpdateDataSourceState("Device");
                    break;
                default:
                    UpdateCommunicationStatus("NotConnected");
                    UpdateDataSourceState("Dataset");
                    break;
            }

            // The data state string from DtmInfo is passed straight through; the icon and tooltip
            // are derived in UpdateDtmDatasetState.
            UpdateDtmDatasetState(_DtmInfo.DtmDataState);
            // Health starts at code 0, which shows the intermediate icon until a real status is
            // reported.
            UpdateDeviceStatus(0);
            // A handler is added on every call. The constructor calls this once, and Dispose
            // removes one handler.
            if(_EditContextManager != null)
            {
                _EditContextManager.ActiveEditContextChanged += ActiveEditContextChanged;
            }
        }

        private void ActiveEditContextChanged(EditContext oldContext, EditContext newContext)
        {
            // The Changed handler follows the active context, so only its edits update the marker.
            // The marker is not recomputed here; it keeps its previous image until the new context
            // raises Changed.
            if (oldContext != null)
            {
                oldContext.Changed -= OnEditContextChanged;
            }
            if (newContext != null)
            {
                newContext.Changed += OnEditContextChanged;
            }
            _ActiveEditContext = newContext;
        }

        private void OnEditContextChanged()
        {
            // Also guards the re-posted call, since the active context may have been cleared by
            // the time the dispatcher runs it.
            if (_ActiveEditContext == null)
            {
                return;
            }
            // The BitmapImage is created on the dispatcher thread so it belongs to the thread that
            // displays it. From other threads the method re-posts itself, and the active context
            // is read again when it runs.
            if (_Dispatcher.CheckAccess())
            {
                // A null image hides the marker when the context has no pending changes.
                ChangesInDevice = _ActiveEditContext.HasChanges ?
                                  new BitmapImage(new Uri("pack://application:,,,/AIR20H.Ui;component/Resources/value is changed by user.ico")) : null;
            }
            else
            {
                // BeginInvoke queues the call and returns immediately, so the marker changes only
                // after this method has returned.
                _Dispatcher.BeginInvoke((Action)(() =>
                {
                    OnEditContextChanged();
                }));
            }
        }

        /// <summary>
        /// Function to update communication status in status bar
        /// </summary>
        /// <param name="status">Communication status. Possible values: Connected, Disturbed, NotConnected</param>
        public void UpdateCommunicationStatus(string status)
        {
            // A null or empty status is ignored and leaves the display unchanged.
            if (string.IsNullOrEmpty(status))
            {
                return;
            }

            if (_Dispatcher.CheckAccess())
            {
                // Collapsing must happen before CommunicationStatus is overwritten, because the
                // CommunicationInProgress setter checks the old status. Example: going from
                // Connected to Standby, the status still reads Connected here, so the collapse is
                // accepted.
                if (status != CommunicationStatusConst.Connected)
                {
                    CommunicationInProgress = Visibility.Collapsed;
                }
                // NotConnected is displayed as Disconnected, but the icon is still chosen from the
                // original argument. Example: NotConnected gives Disconnected.ico, and Disturbed
                // has no icon case, so it also gets Disconnected.ico.
                CommunicationStatus = status == CommunicationStatusConst.NotConnected ? CommunicationStatusConst.Disconnected : status;

                // updates the image source based on status
                CommStatusIcon = GetCommStatusIcon(status);
                // For Russian, the displayed English constant is replaced with the matching
                // resource string; the icon chosen above is kept.
                if (_DtmInfo.LanguageID.ToString().Equals(Strings.RussionLanguageCode))
                {
                    if (CommunicationStatus.Equals(CommunicationStatusConst.Connected))
                    {
                        status = CommunicationStatus = Strings.RUConnected;
                    }
                    if (CommunicationStatus.Equals(CommunicationStatusConst.Disconnected))
                    {
                        status = CommunicationStatus = Strings.RUDisconnected;
                    }
                    if (CommunicationStatus.Equals(CommunicationStatusConst.Aborted))
                    {
                        status = CommunicationStatus = Strings.RUAborted;
                    }
                    if (CommunicationStatus.Equals(CommunicationStatusConst.Disturbed))
                    {
                        status = CommunicationStatus = Strings.RUDisturbed;
                    }
                    if (CommunicationStatus.Equals(CommunicationStatusConst.InvalidDevice))
                    {
                        status = CommunicationStatus = Strings.RUInvalidDevice;
                    }
                    if (CommunicationStatus.Equals(CommunicationStatusConst.NotConnected))
                    {
                        status = CommunicationStatus = Strings.RUNotConnected;
                    }
                    if (CommunicationStatus.Equals(CommunicationStatusConst.Standby))
                    {
                        status = CommunicationStatus = Strings.RUStandby;
                    }
                }
            }
            else
            {
                // The captured argument is replayed on the dispatcher thread, where the whole
                // method runs again, including the Russian mapping.
                _Dispatcher.BeginInvoke((Action)(() =>
                {
                    UpdateCommunicationStatus(status);
                }));
            }
        }

        /// <summary>
        /// Function to set the image source of dataset icon
        /// </summary>
        /// <param name="state">state. Possible values: Dirty, Valid, Invalid</param>
        public void UpdateDtmDatasetState(string state)
        {
            // The dataset icon is shown for every state other than DtmDataState.AllDataLoaded and
            // is set to null, hiding it, for that state.
            if (_Dispatcher.CheckAccess())
            {
                InstanceDataSetState = state != DtmDataState.AllDataLoaded ? new BitmapImage(new Uri("pack://application:,,,/AIR20H.Ui;component/Resources/DataSetUnequalDevice.ico")) :
                                       null;
                // The tooltip starts as the English label from GetDtmDatasetString. The Russian
                // switch below keys on those labels, so the two lists must stay in step.
                DtmDataSetTooltip = GetDtmDatasetString(state);
                if (_DtmInfo.LanguageID.ToString().Equals(Strings.RussionLanguageCode))
                {
                    switch (DtmDataSetTooltip)
                    {
                        case "Initial Data":
                            DtmDataSetTooltip = Strings.RUInitialData;
                            break;
                        case "Valid Modified":
                            DtmDataSetTooltip = Strings.RUValidModified;
                            break;
                        case "Invalid Modified":
                            DtmDataSetTooltip = Strings.RUInvalidModified;
                            break;
                        case "AllDataLoaded":
                            DtmDataSetTooltip = Strings.RuAllDataLoaded;
                            break;
                        case "Zombie":
                            DtmDataSetTooltip = Strings.RUZombie;
                            break;
                    }
                }
            }
            else
            {
                _Dispatcher.BeginInvoke((Action)(() =>
                {
                    UpdateDtmDatasetState(state);
                }));
            }
        }

        /// <summary>
        /// Function to update datasource state
        /// </summary>
        /// <param name="datasourceState">State of datasourc ,Possible values are  Dataset, Device, Datasetlocked, Datasetunlocked</param>
        public void UpdateDataSourceState(string datasourceState)
        {
            // Null or empty values leave both the text and the icon unchanged.
            if (string.IsNullOrEmpty(datasourceState))
            {
                return;
            }

            if (_Dispatcher.CheckAccess())
            {
                // The raw argument is stored as the text first. A value that matches none of the
                // branches below keeps that text and leaves the previous icon in place.
                DataSourceStatus = datasourceState;
                if (datasourceState.Equals("Dataset"))
                {
                    DatasourceState = new BitmapImage(new Uri("pack://application:,,,/AIR20H.Ui;component/Resources/database.ico"));
                }
                else if (datasourceState.Equals("Datasetlocked"))
                {
                    DatasourceState = new BitmapImage(new Uri("pack://application:,,,/AIR20H.Ui;component/Resources/Locked.ico"));
                }
                else if (datasourceState.Equals("Device"))
                {
                    DatasourceState = new BitmapImage(new Uri("pack://application:,,,/AIR20H.Ui;component/Resources/device.ico"));

                }
                else if (datasourceState.Equals("Datasetunlocked"))
                {
                    // Unlocking shows whichever source is live: the device when the state machine
                    // is connected, otherwise the dataset. Only this branch translates the text
                    // into Russian; the other branches keep the English argument.
                    DatasourceState = _DtmInfo.StateMachine == DTMState.DTM_Connected ? new BitmapImage(new Uri("pack://application:,,,/AIR20H.Ui;component/Resources/device.ico")) :
                                      new BitmapImage(new Uri("pack://application:,,,/AIR20H.Ui;component/Resources/database.ico"));
                    DataSourceStatus = _DtmInfo.StateMachine == DTMState.DTM_Connected ? "Device" : "Dataset";
                    if (_DtmInfo.LanguageID.ToString().Equals(Strings.RussionLanguageCode))
                    {
                        if (DataSourceStatus.Equals("Device"))
                        {
                            DataSourceStatus = Strings.RUDevice;
                        }
                        if (DataSourceStatus.Equals("Dataset"))
                        {
                            DataSourceStatus = Strings.RUDataSet;
                        }
                    }
                }
            }
            else
            {
                _Dispatcher.BeginInvoke((Action)(() =>
                {
                    UpdateDataSourceState(datasourceState);
                }));
            }
        }

        /// <summary>
        /// Function to update device health 
        /// </summary>
        /// <param name="status">status code of the device health. Possible values: 0 Intermediate, 1 Failure, 2 Check function,
        /// 3 Out of specification, 4 Maintenance required, 5 Good</param>
        public void UpdateDeviceStatus(int status)
        {
            // Codes 1 to 5 select a specific icon and tooltip. Code 0 and any other value, such as
            // -1 or 6, show the passive diagnosis icon with the Intermediate tooltip. Each call
            // creates a new BitmapImage.
            if (_Dispatcher.CheckAccess())
            {
                switch (status)
                {
                    case 0:
                        DeviceHealth = new BitmapImage(new Uri("pack://application:,,,/AIR20H.Ui;component/Resources/device diagnosis passiv.ico"));
                        DeviceHealthTooltip = _DtmInfo.LanguageID.ToString().Equals(Strings.RussionLanguageCode) ? Strings.RUIntermediate : "Intermediate";
                        break;
                    case 1:
                        DeviceHealth = new BitmapImage(new Uri("pack://application:,,,/AIR20H.Ui;component/Resources/device failure.ico"));
                        DeviceHealthTooltip = _DtmInfo.LanguageID.ToString().Equals(Strings.RussionLanguageCode) ? Strings.RUFailure : "Failure";
                        break;
                    case 2:
                        DeviceHealth = new BitmapImage(new Uri("pack://application:,,,/AIR20H.Ui;component/Resources/device under test.ico"));
                        DeviceHealthTooltip = _DtmInfo.LanguageID.ToString().Equals(Strings.RussionLanguageCode) ? Strings.RUFunctionCheck : "Check function";
                        break;
                    case 3:
                        DeviceHealth = new BitmapImage(new Uri("pack://application:,,,/AIR20H.Ui;component/Resources/device off specification.ico"));
                        DeviceHealthTooltip = _DtmInfo.LanguageID.ToString().Equals(Strings.RussionLanguageCode) ? Strings.RUOutofSpecification : "Out of specification";
                        break;
                    case 4:
                        DeviceHealth = new BitmapImage(new Uri("pack://application:,,,/AIR20H.Ui;component/Resources/device maintenance required.ico"));
                        DeviceHealthTooltip = _DtmInfo.LanguageID.ToString().Equals(Strings.RussionLanguageCode) ? Strings.RUMaintenanceRequired : "Maintenance required";
                        break;
                    case 5:
                        DeviceHealth = new BitmapImage(new Uri("pack://application:,,,/AIR20H.Ui;component/Resources/device ok.ico"));
                        DeviceHealthTooltip = _DtmInfo.LanguageID.ToString().Equals(Strings.RussionLanguageCode) ? Strings.RUGood : "Good";
                        break;
                    default:
                        DeviceHealth = new BitmapImage(new Uri("pack://application:,,,/AIR20H.Ui;component/Resources/device diagnosis passiv.ico"));
                        DeviceHealthTooltip = _DtmInfo.LanguageID.ToString().Equals(Strings.RussionLanguageCode) ? Strings.RUIntermediate : "Intermediate";
                        break;
                }
            }
            else
            {
                _Dispatcher.BeginInvoke((Action)(() =>
                {
                    UpdateDeviceStatus(status);
                }));
            }
        }
        #endregion Public Functions

        #region Private functions
        /// <summary>
        /// Gets the communication status icon of device DTM
        /// </summary>
        /// <param name="status">Communication status </param>
        /// <returns>gets communicationstaus icon</returns>
        private ImageSource GetCommStatusIcon(string status)
        {
            // Matching is exact and case-sensitive. Standby and InvalidDevice share one icon, and
            // any unlisted text gets Disconnected.ico.
            switch (status)
            {
                case CommunicationStatusConst.Connected:
                    return new BitmapImage(new Uri("pack://application:,,,/AIR20H.Ui;component/Resources/Connected.ico"));
                case CommunicationStatusConst.NotConnected:
                    return new BitmapImage(new Uri("pack://application:,,,/AIR20H.Ui;component/Resources/Disconnected.ico"));
                case CommunicationStatusConst.Aborted:
                    return new BitmapImage(new Uri("pack://application:,,,/AIR20H.Ui;component/Resources/DisconnectedDisturbed.ico"));
                case CommunicationStatusConst.Standby:
                case CommunicationStatusConst.InvalidDevice:
                    return new BitmapImage(new Uri("pack://application:,,,/AIR20H.Ui;component/Resources/Standby.ico"));
                default:
                    return new BitmapImage(new Uri("pack://application:,,,/AIR20H.Ui;component/Resources/Disconnected.ico"));
            }

        }


        /// <summary>
        /// Gets the dtm dataset string based on status
        /// </summary>
        /// <param name="state">dtm dataset state</param>
        /// <returns>dataset state</returns>
        private string GetDtmDatasetString(string state)
        {
            // Inputs are in lower camel case and matched case-sensitively. Null or any unlisted
            // value, such as "Default", yields "Initial Data".
            switch (state)
            {
                case "default":
                    return "Initial Data";
                case "validModified":
                    return "Valid Modified";
                case "invalidModified":
                    return "Invalid Modified";
                case "allDataLoaded":
                    return "AllDataLoaded";
                case "zombie":
                    return "Zombie";
                default:
                    return "Initial Data";
            }
        }


        /// <summary>
        /// Gets the user level 
        /// </summary>
        /// <param name="value">Value of level</param>
        /// <returns>user level</returns>
        private string GetUserLevel(string value)
        {
            // Case-sensitive: "Operator" with a capital letter, null, and any unlisted text all
            // fall to the default and yield "Administrator".
            switch (value)
            {
                case "planningEngineer":
                    return "Planning Engineer";
                case "operator":
                    return "Operator";
                case "observer":
                    return "Observer";
                case "maintenance":
                    return "Maintenance";
                case "Administrator":
                    return "Administrator";
                default:
                    return "Administrator";
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool isDisposable)
        {
            // Only the true path does work, and the public Dispose always passes true. The null
            // checks make a second call skip the event removal.
            if (isDisposable)
            {
                if(_EditContextManager != null)
                {
                    _EditContextManager.ActiveEditContextChanged -= ActiveEditContextChanged;
                    _EditContextManager = null;
                }
                if (_ActiveEditContext != null)
                {
                    _ActiveEditContext.Changed -= OnEditContextChanged;
                    _ActiveEditContext = null;
                }
                // Clearing the images through their setters raises PropertyChanged, so bound
                // elements drop the images.
                CommStatusIcon = null;
                ChangesInDevice = null;
                DirectMode = null;
                DeviceHealth = null;
                InstanceDataSetState = null;
                DatasourceState = null;
                // The update methods read both of these fields.
                _DtmInfo = null;
                _Dispatcher = null;
            }
        }

        #endregion Private functions
    }
}
