// Stand-in for the uDTM framework assembly (uDTM.*): logging, the DTM/UI connector interfaces, the FDT function
// and message data types, and the HART device DTM implementation. Members that DeviceDtmBo, its UI and the frame call.
namespace uDTM.Common
{
    using System;
    using System.ComponentModel;
    using System.IO;

    /// <summary>The DTM's log.</summary>
    public interface ILogger
    {
        void Info(string message);

        void Error(string message);

        void Exception(string message, Exception exception);

        void LeaveBlockMessage(string message);
    }

    /// <summary>Writes the DTM's log lines to the file NAME.log in the log folder.</summary>
    public class Logger : ILogger
    {
        private static readonly object _Lock = new object();
        private readonly string _File;

        public Logger(string name, string logPath, string configFile)
        {
            this._File = Path.Combine(logPath, name + ".log");
        }

        public void Info(string message) => this.Write("INFO", message);

        public void Error(string message) => this.Write("ERROR", message);

        public void Exception(string message, Exception exception) => this.Write("ERROR", message + ": " + exception);

        public void LeaveBlockMessage(string message) => this.Write("INFO", message);

        private void Write(string level, string message)
        {
            lock (_Lock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(this._File));
                    File.AppendAllText(this._File, string.Format("{0:O} {1} {2}{3}", DateTime.Now, level, message, Environment.NewLine));
                }
                catch (IOException)
                {
                }
            }
        }
    }

    public static class EnumUtility
    {
        /// <summary>Gets the [Description] of an enum value, or its name.</summary>
        public static string GetEnumDescription(Enum value)
        {
            var attributes = (DescriptionAttribute[])value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
            return attributes.Length > 0 ? attributes[0].Description : value.ToString();
        }
    }

    /// <summary>The parts of the DTM UI's status bar; ShowText is the device status the BO sets.</summary>
    public enum StatusBarEventTypes
    {
        COMMUNICATION_INFO, DATASET_STATUS, DATA_SOURCE_STATUS, DEVICE_STATUS, ERROR_INFO, ShowText = DEVICE_STATUS
    }

    /// <summary>A UI connector that shows status bar notices.</summary>
    public interface IStatusBarNotifier
    {
        void Notify(StatusBarEventTypes eventType, string eventArg);
    }
}

namespace uDTM.Common.DataContracts
{
    using System.Collections.Generic;

    public enum BooleanType { btFalse, btTrue }

    public enum OperationMode { Online, Offline, Both }

    public enum FdtApplicationIds { FdtApDTMDevice, FdtApDTMOffline }

    public class Status
    {
        public BooleanType Enabled { get; set; }
    }

    public class FdtApplicationId
    {
        public FdtApplicationIds ApplicationId { get; set; }
    }

    /// <summary>A function of the DTM that the frame offers in its menus.</summary>
    public class Function
    {
        public string Name { get; set; }

        public string Label { get; set; }

        public string Help { get; set; }

        public BooleanType HasGUI { get; set; }

        public int FunctionId { get; set; }

        public BooleanType Resizable { get; set; }

        public BooleanType Printable { get; set; }

        public Status Status { get; set; }

        public OperationMode OperationMode { get; set; }
    }

    /// <summary>A standard FDT function (online or offline parameterization) of the DTM.</summary>
    public class StandardFunction
    {
        public string Name { get; set; }

        public string Help { get; set; }

        public int FunctionId { get; set; }

        public BooleanType PrintableStandardFunction { get; set; }

        public OperationMode OperationMode { get; set; }

        public Status Status { get; set; }

        public FdtApplicationId ApplicationId { get; set; }
    }

    public class Functions
    {
        public string Name { get; set; }

        public string Label { get; set; }

        public string Help { get; set; }

        public List<StandardFunction> StandardFunctionList { get; set; }

        public List<Function> FunctionList { get; set; }
    }

    /// <summary>The functions a DTM returns to the frame's GetFunctions.</summary>
    public class FdtDtmFunctions
    {
        public Functions Functions { get; set; }

        public int DefaultFunctionId { get; set; }

        public int OfflinedefaultFunctionId { get; set; }

        public int OnlinedefaultFunctionId { get; set; }
    }
}

namespace uDTM.Core
{
    using uDTM.Core2;
    using uDTMBase.Common;

    /// <summary>The events the DTM sends its UIs; CloseCommRequested asks them to agree to a release.</summary>
    public enum EventTypes { Busy, Idle, CloseCommRequested, ShowUserDialog }

    /// <summary>The BO's side of the BO-UI connection (first version).</summary>
    public interface IUDtmUIConnector
    {
        void OnActiveXInit(string invokeId, IUDtmBOConnector uDTMBOConnector);

        void OnActiveXRelease(string invokeId);

        /// <summary>Gets a copy of the DTM's info (language, user, state) for a UI the frame opens.</summary>
        DtmInfo GetDtmInfo();
    }
}

namespace uDTM.Core2
{
    using System;
    using uDTM.Core;

    /// <summary>The events the BO sends its UIs: the BO's names are aliases of the UI's.</summary>
    public enum EventTypes2
    {
        DataChange, ActionRequest, ShowWarningDialog, PackageInstanceInfoModified,
        OnDataChanged = DataChange, OnHandleActionRequested = ActionRequest, OnWarningMessageDialog = ShowWarningDialog, InvokeActionInProgress = PackageInstanceInfoModified
    }

    /// <summary>The UI's side of the BO-UI connection (first version): busy/idle and user dialogs.</summary>
    public interface IUDtmBOConnector
    {
        bool NotifyDtmEvent(EventTypes eventType, string eventArg);
    }

    /// <summary>The UI's side of the BO-UI connection: events and FDI responses.</summary>
    public interface IUDtmBOConnector2
    {
        bool NotifyDtmEvent(EventTypes2 eventType, object eventArg);

        void NotifyUI(string response);
    }

    /// <summary>The BO's side of the BO-UI connection: the FDI requests of the UI, answered through NotifyUI.</summary>
    public interface IUDtmUIConnector2 : IUDtmUIConnector
    {
        void OnActiveXInit(string invokeId, IUDtmBOConnector2 uDTMBOConnector);

        void OnActiveXRelease2(string invokeId);

        string GetPackageInstanceInfo();

        void Cancel(string invokeId);

        void Browse(string instanceId, string invokeId, string editContextReference, string nodeToBrowse);

        void Read(string instanceId, string invokeId, string editContextReference, string attributesToRead, bool returnInnerErrorInfo, uint maxAge);

        void Write(string instanceId, string invokeId, string editContextReference, string variablesToWrite, bool returnInnerErrorInfo);

        void CreateSubscription(string instanceId, string invokeId, string editContextReference, uint requestedUpdateRate);

        void DeleteSubscription(string instanceId, string invokeId, string subscriptionId);

        void Subscribe(string instanceId, string invokeId, string subscriptionId, string monitoredItemsToAdd, bool returnInnerErrorInfo);

        void Unsubscribe(string instanceId, string invokeId, string subscriptionId, string monitoredItemIds);

        void CreateEditContext(string instanceId, string invokeId, string parentEditContext);

        void CloseEditContext(string instanceId, string invokeId, string editContext);

        void CommitEditContext(string instanceId, string invokeId, string editContext, bool applyChanges);

        void InitLock(string instanceId, string invokeId, string node, string context);

        void ExitLock(string instanceId, string invokeId, string node);

        void InitDirectAccess(string instanceId, string invokeId, string context);

        void ExitDirectAccess(string instanceId, string invokeId, bool invalidateCache);

        void Transfer(string instanceId, string invokeId, string sendData);

        void InvokeAction(string invokeId, string instanceId, string editContext, Guid invokeActionId, string node);

        void SendActionResponse(string instanceId, string invokeId, Guid transactionId, string response);

        void GetUipPackageStream(string invokeId, Guid uuid, string packageId, string packagePath);
    }

    /// <summary>A DTM UI as the frame opens it (the ActiveX the DTM names by its ProgId): Init with the DTM, the function to show and the frame's invoke id; Release when the frame closes it.</summary>
    public interface IUDtmActiveXControl
    {
        void Init(IUDtmUIConnector2 dtm, string function, string invokeId);

        void Release();
    }
}

namespace uDTM.DataTypes
{
    using System.Collections.Generic;

    public enum Protocols { HART }

    /// <summary>FDT message buttons; the BO's btOK is the UI's Ok.</summary>
    public enum MessageButtons { Ok, OkCancel, YesNo, YesNoCancel, btOK = Ok }

    public enum MessageType { Information, Warning, Question, Error, mtErrorOperation = Error }

    public enum ResultMessage { Yes, No, Cancel, Ok, rmCancel = Cancel }

    public class TextLine
    {
        public string String { get; set; }
    }

    /// <summary>An FDT user dialog message.</summary>
    public class FDTUserMessage
    {
        public string Title { get; set; }

        public List<TextLine> TextLine { get; set; }

        public MessageButtons MessageButtons { get; set; }

        public MessageType MessageType { get; set; }

        public ResultMessage ResultMessage { get; set; }
    }
}

namespace uDTM.Hart.Core.DataTypes
{
    using System.ComponentModel;

    /// <summary>The FDT bus protocols, described by their FDT protocol category id.</summary>
    public enum BusProtocols
    {
        [Description("{036D1498-387B-11D4-86E1-00E0987270B9}")]
        HART
    }
}

namespace uDTM.Hart
{
    using System;
    using System.Collections.Generic;
    using Jigfdt.fdt100;
    using uDTM.Common;
    using uDTMBase.Common;
    using uDTMBase.DeviceDtm;
    using uDTMBase.DeviceDtm.DeviceModel;

    /// <summary>The HART part of a device DTM: its bus address, and the HART channel to its device.</summary>
    public class UHartDeviceDtmImpln : UDeviceDtmImpl
    {
        private const string BusAddressKey = "HartBusAddress";
        private const string DtmTypeKey = "DtmDevTypeID";
        private string _CommunicationReference;

        public UHartDeviceDtmImpln(DtmInfo dtmInfo, FrameInfo frameInfo, ParentDtmInfo parentDtmInfo, IUDeviceDtmBOModel deviceModel, IFdtContainer fdtContainer, FdtDtmPackage package, ILogger log, UDeviceDtm deviceDtm)
            : base(dtmInfo, frameInfo, parentDtmInfo, deviceModel, fdtContainer, package, log, deviceDtm)
        {
        }

        public override bool Save(ref List<PersistantStorage> fields)
        {
            fields.Add(new PersistantStorage { Key = BusAddressKey, Value = this._ParentDtmInfo.BusAddress.ToString() });
            return true;
        }

        public override bool Load(List<PersistantStorage> fields)
        {
            var field = fields.Find(f => f.Key == BusAddressKey);
            byte address;
            if (field == null || !byte.TryParse(field.Value, out address))
            {
                this._Log.Error("UHartDeviceDtmImpln::Load: no HART bus address in the persisted data");
                return false;
            }

            this._ParentDtmInfo.BusAddress = address;
            return true;
        }

        public override bool Export(ref List<PersistantStorage> fields)
        {
            fields.Add(new PersistantStorage { Key = DtmTypeKey, Value = this._DtmInfo.DtmDevTypeID });
            return this.Save(ref fields);
        }

        public override bool Import(List<PersistantStorage> fields)
        {
            var field = fields.Find(f => f.Key == DtmTypeKey);
            if (field == null || field.Value != this._DtmInfo.DtmDevTypeID)
            {
                this._Log.Error("UHartDeviceDtmImpln::Import: the data was exported by another DTM type");
                return false;
            }

            return this.Load(fields);
        }

        public override bool Connect()
        {
            this._CommunicationReference = this._DeviceDtm.Communication == null ? null : this._DeviceDtm.Communication.ConnectRequest(this._ParentDtmInfo.BusAddress);
            return this._CommunicationReference != null;
        }

        public override void Disconnect()
        {
            if (this._CommunicationReference != null && this._DeviceDtm.Communication != null)
            {
                this._DeviceDtm.Communication.DisconnectRequest(this._CommunicationReference);
            }

            this._CommunicationReference = null;
        }

        public override byte[] Transaction(byte command, byte[] data, out byte responseCode)
        {
            var channel = this._DeviceDtm.Communication;
            if (channel == null || this._CommunicationReference == null)
            {
                throw new InvalidOperationException("UHartDeviceDtmImpln::Transaction: no HART communication is set");
            }

            return channel.TransactionRequest(this._CommunicationReference, command, data, out responseCode);
        }
    }
}
