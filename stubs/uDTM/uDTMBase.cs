// Stand-in for the uDTMBase assembly of the uDTM framework: the device DTM base class UDeviceDtm with the FDT frame's
// calls (environment, init, user, language, communication, functions, persistence, release, abort, dispose) dispatched
// to the hooks a DTM overrides, its persistence managers on a COM stream or property bag, the DTM's info types, and the
// model a DTM UI implements (its views loaded per function, its connectors to the DTM).
namespace uDTMBase.Common
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Xml.Serialization;
    using Jigfdt.COMInterop;
    using uDTM.Common;
    using uDTM.DataTypes;

    /// <summary>The DTM's states; the BO's OffLine and Disabled are the status bar's initialised and connected.</summary>
    public enum DTMState
    {
        DTM_NotActivated, DTM_NotInitialized, DTM_Initialized, DTM_NotConfigured, DTM_MinRPAgumentsReady, DTM_SetupReady, DTM_Connected, DTM_Disconnected,
        OffLine = DTM_Initialized, Disabled = DTM_Connected
    }

    /// <summary>What the BO tells a UI of the dataset; InActiveForEdit (BO) and Loaded (UI) both make the UI read-only.</summary>
    public enum DataSetStatus { Loaded, InActiveForEdit = Loaded }

    public enum UserLevel { observer, @operator, maintenance, planningEngineer, administrator, OEM }

    /// <summary>The states of the DTM's instance dataset (FDT dataset states).</summary>
    public static class DtmDataState
    {
        public const string Default = "default";

        public const string AllDataLoaded = "allDataLoaded";
    }

    /// <summary>A language id: its number is the Windows LCID, its text the culture name (1049 and "ru-RU").</summary>
    public struct LanguageIdentifier
    {
        public int Lcid { get; set; }

        public static implicit operator LanguageIdentifier(int lcid) => new LanguageIdentifier { Lcid = lcid };

        public static explicit operator int(LanguageIdentifier id) => id.Lcid;

        public override string ToString() => CultureInfo.GetCultureInfo(this.Lcid).Name;
    }

    public class FDTUserInformation
    {
        public string UserName { get; set; }

        public UserLevel UserLevel { get; set; }
    }

    public class UserInfo
    {
        public FDTUserInformation FDTUserInformation { get; set; }
    }

    /// <summary>What the DTM knows of itself; persisted with its instance.</summary>
    public class DtmInfo
    {
        public string Path { get; set; }

        public string AssemblyName { get; set; }

        public string ActivexProgId { get; set; }

        public string DtmDevTypeID { get; set; }

        public string AppDataPath { get; set; }

        public LanguageIdentifier LanguageID { get; set; } = 1033;

        public Protocols Protocol { get; set; }

        public DTMState StateMachine { get; set; } = DTMState.DTM_NotInitialized;

        /// <summary>Gets or sets the state of the instance dataset, one of <see cref="Common.DtmDataState" />.</summary>
        public string DtmDataState { get; set; } = Common.DtmDataState.Default;

        public UserInfo UserInfo { get; set; }

        public DtmInfo Clone() => Serializer<DtmInfo>.Deserialize(Serializer<DtmInfo>.Serialize(this));
    }

    /// <summary>What the frame told the DTM of itself.</summary>
    public class FrameInfo
    {
        public string SystemTag { get; set; }
    }

    /// <summary>The parent channel the DTM communicates on, and its bus address there.</summary>
    public class ParentDtmInfo
    {
        public string ChannelSystemTag { get; set; }

        public byte BusAddress { get; set; }
    }

    public class PersistantStorage
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }

    /// <summary>XML serialization of the DTM's own types.</summary>
    public static class Serializer<T>
    {
        public static string Serialize(T value)
        {
            try
            {
                using (var writer = new StringWriter())
                {
                    new XmlSerializer(typeof(T)).Serialize(writer, value);
                    return writer.ToString();
                }
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        public static T Deserialize(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }

    /// <summary>The DTM assembly's identity (name, version) as the frame's information request reports it.</summary>
    public class FdtDtmPackage
    {
        private readonly string _Path;
        private readonly ILogger _Log;

        public FdtDtmPackage(string path, ILogger log)
        {
            this._Path = path;
            this._Log = log;
        }

        public string Name { get; private set; }

        public string Version { get; private set; }

        public bool Load()
        {
            try
            {
                var name = AssemblyName.GetAssemblyName(this._Path);
                this.Name = name.Name;
                this.Version = name.Version.ToString();
                return true;
            }
            catch (Exception exception) when (exception is IOException || exception is BadImageFormatException || exception is ArgumentException)
            {
                this._Log.Exception("FdtDtmPackage::Load: cannot read the DTM assembly " + this._Path, exception);
                return false;
            }
        }
    }

    /// <summary>Writes named strings to a COM stream (as length-prefixed UTF-8 records) or to a property bag.</summary>
    public sealed class WritePersistManager : IDisposable
    {
        private readonly UCOMIStream _Stream;
        private readonly UCOMIPropertyBag _PropertyBag;
        private readonly ILogger _Log;

        public WritePersistManager(UCOMIStream stream, bool clearDirty, ILogger log)
        {
            this._Stream = stream;
            this._Log = log;
        }

        public WritePersistManager(UCOMIPropertyBag propertyBag, bool clearDirty, bool saveAllProperties, ILogger log)
        {
            this._PropertyBag = propertyBag;
            this._Log = log;
        }

        public bool Write(string key, string data)
        {
            try
            {
                if (this._PropertyBag != null)
                {
                    object value = data;
                    this._PropertyBag.Write(key, ref value);
                    return true;
                }

                foreach (string text in new[] { key, data })
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
                    this._Stream.Write(BitConverter.GetBytes(bytes.Length), 4, IntPtr.Zero);
                    this._Stream.Write(bytes, bytes.Length, IntPtr.Zero);
                }

                return true;
            }
            catch (Exception exception)
            {
                this._Log.Exception("WritePersistManager::Write: failed to write " + key, exception);
                return false;
            }
        }

        public void Dispose()
        {
            this._Stream?.Commit(0);
        }
    }

    /// <summary>Reads the named strings a <see cref="WritePersistManager" /> wrote.</summary>
    public sealed class ReadPersistManager : IDisposable
    {
        private readonly Dictionary<string, string> _Records = new Dictionary<string, string>();
        private readonly UCOMIPropertyBag _PropertyBag;
        private readonly UCOMIErrorLog _ErrorLog;
        private readonly ILogger _Log;

        public ReadPersistManager(UCOMIStream stream, ILogger log)
        {
            this._Log = log;
            IntPtr count = Marshal.AllocHGlobal(4);
            try
            {
                Func<int, byte[]> read = length =>
                {
                    var buffer = new byte[length];
                    stream.Read(buffer, length, count);
                    return Marshal.ReadInt32(count) == length ? buffer : null;
                };
                byte[] keyLength, key, dataLength, data;
                while ((keyLength = read(4)) != null && (key = read(BitConverter.ToInt32(keyLength, 0))) != null
                    && (dataLength = read(4)) != null && (data = read(BitConverter.ToInt32(dataLength, 0))) != null)
                {
                    this._Records[Encoding.UTF8.GetString(key)] = Encoding.UTF8.GetString(data);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(count);
            }
        }

        public ReadPersistManager(UCOMIPropertyBag propertyBag, UCOMIErrorLog errorLog, ILogger log)
        {
            this._PropertyBag = propertyBag;
            this._ErrorLog = errorLog;
            this._Log = log;
        }

        public bool Read(string key, ref object data)
        {
            if (this._PropertyBag == null)
            {
                string text;
                data = this._Records.TryGetValue(key, out text) ? text : null;
                return data != null;
            }

            try
            {
                this._PropertyBag.Read(key, out data, this._ErrorLog);
                return data != null;
            }
            catch (Exception exception)
            {
                this._ErrorLog?.AddError(key, exception.Message);
                this._Log.Exception("ReadPersistManager::Read: failed to read " + key, exception);
                return false;
            }
        }

        public void Dispose()
        {
            this._Records.Clear();
        }
    }
}

namespace uDTMBase.DeviceDtm.DeviceModel
{
    using System;
    using uDTM.Common;
    using uDTM.Core2;
    using uDTMBase.Common;

    /// <summary>The device model a DTM creates: what the DTM framework asks of it.</summary>
    public interface IUDeviceDtmBOModel : IDisposable
    {
        int LanguageId { get; set; }

        bool IsActionInProgress { get; set; }

        IAsyncResult BeginEnableCommunication(AsyncCallback callback, object asyncState);

        bool EndEnableCommunication(IAsyncResult asyncResult);

        IAsyncResult BeginDisableCommunication(AsyncCallback callback, object asyncState);

        bool EndDisableCommunication(IAsyncResult asyncResult);
    }

    /// <summary>Takes the view a DTM UI loaded for a function (a WPF element) to host it.</summary>
    public delegate void LoadViewCallback(object view);

    /// <summary>The functions of a DTM that have a UI, named as the DTM names them.</summary>
    public enum MenuGroup { About, OnlineMenuGroup, OfflineMenuGroup, Maintenance }

    /// <summary>The model of a DTM UI: its log, the view of a function, and its connectors to the DTM.</summary>
    public interface IUDeviceDtmUIModel : IDisposable
    {
        ILogger InitializeLogger();

        IAsyncResult BeginLoadDeviceUI(string invokeId, DtmInfo dtmInfo, string menu, LoadViewCallback loadViewCallback, AsyncCallback callBack, object asyncState);

        bool EndLoadDeviceUI(IAsyncResult asyncResult);

        IAsyncResult BeginUnloadDeviceUI(Guid invokeId, AsyncCallback callBack, object asyncState);

        bool EndUnloadDeviceUI(IAsyncResult asyncResult);

        IUDtmBOConnector GetDtmBOConnector();

        IUDtmBOConnector2 GetDtmBOConnector2();
    }
}

namespace uDTMBase.DeviceDtm
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using Jigfdt.COMInterop;
    using Jigfdt.fdt100;
    using uDTM.Common;
    using uDTM.Common.DataContracts;
    using uDTM.Core;
    using uDTM.Core2;
    using uDTM.DataTypes;
    using uDTM.Hart.Core.DataTypes;
    using uDTMBase.Common;
    using uDTMBase.DeviceDtm.DeviceModel;

    /// <summary>Sends command frames to the DTM's device.</summary>
    public interface IDeviceCommunication
    {
        byte[] Transaction(byte command, byte[] data, out byte responseCode);
    }

    /// <summary>The protocol specific part of a device DTM: its persisted fields, dataset locks and device channel.</summary>
    public abstract class UDeviceDtmImpl
    {
        protected DtmInfo _DtmInfo;
        protected FrameInfo _FrameInfo;
        protected ParentDtmInfo _ParentDtmInfo;
        protected IUDeviceDtmBOModel _DeviceModel;
        protected IFdtContainer _FdtContainer;
        protected FdtDtmPackage _Package;
        protected ILogger _Log;
        protected UDeviceDtm _DeviceDtm;

        protected UDeviceDtmImpl(DtmInfo dtmInfo, FrameInfo frameInfo, ParentDtmInfo parentDtmInfo, IUDeviceDtmBOModel deviceModel, IFdtContainer fdtContainer, FdtDtmPackage package, ILogger log, UDeviceDtm deviceDtm)
        {
            this._DtmInfo = dtmInfo;
            this._FrameInfo = frameInfo;
            this._ParentDtmInfo = parentDtmInfo;
            this._DeviceModel = deviceModel;
            this._FdtContainer = fdtContainer;
            this._Package = package;
            this._Log = log;
            this._DeviceDtm = deviceDtm;
        }

        public bool IsInterpreterDtm { get; set; }

        public abstract bool Save(ref List<PersistantStorage> fields);

        public abstract bool Load(List<PersistantStorage> fields);

        public abstract bool Export(ref List<PersistantStorage> fields);

        public abstract bool Import(List<PersistantStorage> fields);

        public abstract bool Connect();

        public abstract void Disconnect();

        public abstract byte[] Transaction(byte command, byte[] data, out byte responseCode);

        /// <summary>Asks the frame for the dataset lock of this DTM instance.</summary>
        public bool LockDataSet() => this._FdtContainer != null && this._FdtContainer.LockDataSet(this._FrameInfo.SystemTag);

        public void UnlockDataSet() => this._FdtContainer?.UnlockDataSet(this._FrameInfo.SystemTag);

        /// <summary>Tells the frame that the instance data changed.</summary>
        public void OnParameterChanged() => this._FdtContainer?.OnParameterChanged(this._FrameInfo.SystemTag);
    }

    /// <summary>The device DTM base class: the frame's calls, dispatched to the hooks the DTM overrides, and the DTM's UI connectors.</summary>
    public abstract class UDeviceDtm : IUDtmUIConnector, IDeviceCommunication, IDisposable
    {
        protected DtmInfo _DtmInfo = new DtmInfo();
        protected FrameInfo _FrameInfo = new FrameInfo();
        protected ParentDtmInfo _ParentDtmnfo = new ParentDtmInfo();
        protected IFdtContainer _FdtContainer;
        protected FdtDtmPackage _Package;
        protected ILogger _Log;
        protected IUDeviceDtmBOModel _DeviceModel;
        protected UDeviceDtmImpl _DeviceDtmImpl;
        protected FdtDtmFunctions _DtmFunctions;
        protected bool _IsInterpreterDtm;
        protected string _ChannelConfigurationFile;
        private readonly Dictionary<string, IUDtmBOConnector> _UiConnectors = new Dictionary<string, IUDtmBOConnector>();

        /// <summary>Gets the parent's channel set by the frame, or null.</summary>
        public IFdtCommunication Communication { get; private set; }

        #region Frame calls

        public bool Environment(string systemTag, IFdtContainer container)
        {
            this._FrameInfo.SystemTag = systemTag;
            this._FdtContainer = container;
            this.InitializeLogger();
            this.InitializeDtmFunctions();
            this._Log.Info("UDeviceDtm::Environment " + systemTag);
            return true;
        }

        public bool InitNew(Protocols protocol)
        {
            this._DtmInfo.Protocol = protocol;
            this._DeviceModel = this.CreateDeviceModel();
            this._Package = new FdtDtmPackage(System.IO.Path.Combine(this._DtmInfo.Path, this._DtmInfo.AssemblyName), this._Log);
            this._Package.Load();
            this._DeviceDtmImpl = this.GetProtocolSpecificDeviceDtmImpln(protocol);
            if (this._DeviceDtmImpl == null)
            {
                this._Log.Error("UDeviceDtm::InitNew: protocol not supported: " + protocol);
                return false;
            }

            this._DeviceDtmImpl.IsInterpreterDtm = this._IsInterpreterDtm;
            this._DtmInfo.StateMachine = DTMState.DTM_Initialized;
            return true;
        }

        public string GetInformation() => string.Format("{0} {1} ({2}, {3})", this._Package?.Name, this._Package?.Version, this._DtmInfo.Protocol, this._DtmInfo.StateMachine);

        public bool Config(UserInfo userInfo)
        {
            this._DtmInfo.UserInfo = userInfo;
            return true;
        }

        public virtual bool SetLanguage(int languageId)
        {
            this._DtmInfo.LanguageID = languageId;
            return true;
        }

        public FdtDtmFunctions GetFunctions() => this._DtmFunctions;

        /// <summary>Sets the parent's channel and connects to the device at the bus address.</summary>
        public bool SetCommunication(IFdtCommunication communication, byte busAddress)
        {
            if (communication == null || this._DeviceDtmImpl == null || communication.ProtocolId != EnumUtility.GetEnumDescription((BusProtocols)this._DtmInfo.Protocol))
            {
                this._Log.Error("UDeviceDtm::SetCommunication: no channel, no DTM instance, or a channel of another protocol");
                return false;
            }

            this.Communication = communication;
            this._ParentDtmnfo.ChannelSystemTag = communication.SystemTag;
            this._ParentDtmnfo.BusAddress = busAddress;
            if (!this._DeviceDtmImpl.Connect())
            {
                this.Communication = null;
                return false;
            }

            this.SetModelCommunication(true);
            this._DtmInfo.StateMachine = DTMState.DTM_Connected;
            this.NotifyStatusbarInfo(StatusBarEventTypes.COMMUNICATION_INFO, "Connected");
            return true;
        }

        public abstract void Save(UCOMIStream pStream, bool fClearDirty);

        public abstract void Save(UCOMIPropertyBag pPropBag, bool fClearDirty, bool fSaveAllProperties);

        public abstract void Load(UCOMIStream pStream);

        public abstract void Load(UCOMIPropertyBag pPropBag, UCOMIErrorLog pErrorLog);

        public abstract bool Export(UCOMIStream stream);

        public abstract bool Import(UCOMIStream stream);

        public virtual bool PrepareToReleaseCommunication() => this.Communication != null;

        public virtual bool ReleaseCommunication()
        {
            if (this.Communication == null)
            {
                return false;
            }

            this._DeviceDtmImpl.Disconnect();
            this.Communication = null;
            this.OnCommunicationLost();
            return this.SetModelCommunication(false);
        }

        /// <summary>The frame aborts the communication: the channel is gone without a disconnect.</summary>
        public virtual void OnAbort(string communicationReference)
        {
            this._Log.Info("UDeviceDtm::OnAbort " + communicationReference);
            this.Communication = null;
            this._DeviceDtmImpl?.Disconnect();
            this.OnCommunicationLost();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region DTM calls

        public bool NotifyDtmEvent(EventTypes eventType, string eventArg) => this._UiConnectors.Values.ToList().Aggregate(true, (all, ui) => ui.NotifyDtmEvent(eventType, eventArg) && all);

        public void NotifyStatusbarInfo(StatusBarEventTypes eventType, string eventArg)
        {
            foreach (var notifier in this._UiConnectors.Values.OfType<IStatusBarNotifier>().ToList())
            {
                notifier.Notify(eventType, eventArg);
            }
        }

        /// <summary>Shows an FDT user message (XML) through the frame, the DTM's container.</summary>
        public void ShowUserDialog(string message) => (this._FdtContainer as IFdtDialog)?.UserDialog(message);

        public byte[] Transaction(byte command, byte[] data, out byte responseCode)
        {
            if (this._DeviceDtmImpl == null)
            {
                throw new InvalidOperationException("UDeviceDtm::Transaction: the DTM is not initialized");
            }

            return this._DeviceDtmImpl.Transaction(command, data, out responseCode);
        }

        public void OnActiveXInit(string invokeId, IUDtmBOConnector uDTMBOConnector) => this._UiConnectors[invokeId] = uDTMBOConnector;

        public void OnActiveXRelease(string invokeId) => this._UiConnectors.Remove(invokeId);

        public DtmInfo GetDtmInfo() => this._DtmInfo.Clone();

        #endregion

        #region Hooks

        protected abstract void InitializeLogger();

        protected abstract void InitializeDtmFunctions();

        protected abstract IUDeviceDtmBOModel CreateDeviceModel();

        protected abstract UDeviceDtmImpl GetProtocolSpecificDeviceDtmImpln(Protocols protocol);

        protected virtual void Dispose(bool isDisposable)
        {
            if (isDisposable)
            {
                this._UiConnectors.Clear();
                this._DeviceModel?.Dispose();
                this._DeviceModel = null;
                this._DeviceDtmImpl = null;
            }
        }

        /// <summary>Enables or disables the device model's communication; false when the model refuses or fails.</summary>
        private bool SetModelCommunication(bool enable)
        {
            try
            {
                return enable ? this._DeviceModel.EndEnableCommunication(this._DeviceModel.BeginEnableCommunication(null, null))
                    : this._DeviceModel.EndDisableCommunication(this._DeviceModel.BeginDisableCommunication(null, null));
            }
            catch (Exception exception)
            {
                this._Log.Exception("UDeviceDtm: the device model failed to " + (enable ? "enable" : "disable") + " communication", exception);
                return false;
            }
        }

        private void OnCommunicationLost()
        {
            this._DtmInfo.StateMachine = DTMState.DTM_Disconnected;
            this.NotifyStatusbarInfo(StatusBarEventTypes.COMMUNICATION_INFO, "Disconnected");
        }

        #endregion
    }
}
