// Stand-in for an FDT frame application: the parts of a frame a device DTM talks to (container with dataset locks and user dialogs,
// a HART communication channel to the HART device stand-in, COM stream and property bag for persistence, and
// regasm's registration of the DTM's COM class), used by the example Program and by the DTM's tests.
namespace FdtFrame
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using Jigfdt.COMInterop;
    using Jigfdt.fdt100;
    using Microsoft.Win32;
    using uDTM.DataTypes;
    using uDTMBase.Common;

    /// <summary>The frame's container: one dataset lock per system tag, and the parameter change notices and user dialogs it got.</summary>
    public class FrameContainer : IFdtContainer, IFdtDialog
    {
        private readonly HashSet<string> _Locked = new HashSet<string>();

        public List<string> ParameterChanges { get; } = new List<string>();

        /// <summary>Gets the texts of the DTM's user dialogs the frame showed.</summary>
        public List<string> UserDialogs { get; } = new List<string>();

        public bool LockDataSet(string systemTag)
        {
            lock (this._Locked)
            {
                return this._Locked.Add(systemTag);
            }
        }

        public void UnlockDataSet(string systemTag)
        {
            lock (this._Locked)
            {
                this._Locked.Remove(systemTag);
            }
        }

        public void OnParameterChanged(string systemTag) => this.ParameterChanges.Add(systemTag);

        /// <summary>Shows a DTM's user dialog (FDT user message XML): in a message box where the frame's window runs, else on the console.</summary>
        public void UserDialog(string xmlDocument)
        {
            var message = Serializer<FDTUserMessage>.Deserialize(xmlDocument);
            string text = string.Join(Environment.NewLine, message.TextLine.Select(x => x.String));
            this.UserDialogs.Add(text);
            if (Application.OpenForms.Count > 0) MessageBox.Show(text, message.Title); else Console.WriteLine("User dialog: {0}: {1}", message.Title, text);
        }
    }

    /// <summary>A HART channel of a communication DTM, with HART devices at bus addresses.</summary>
    public class HartChannel : IFdtCommunication
    {
        private readonly Dictionary<byte, HartDevice.Device> _Devices = new Dictionary<byte, HartDevice.Device>();
        private readonly Dictionary<string, HartDevice.Device> _Connections = new Dictionary<string, HartDevice.Device>();

        public HartChannel(string systemTag, byte busAddress, HartDevice.Device device)
        {
            this.SystemTag = systemTag;
            this._Devices[busAddress] = device;
        }

        public string SystemTag { get; private set; }

        public string ProtocolId => "{036D1498-387B-11D4-86E1-00E0987270B9}";

        public string ConnectRequest(byte busAddress)
        {
            HartDevice.Device device;
            if (!this._Devices.TryGetValue(busAddress, out device))
            {
                return null;
            }

            string reference = Guid.NewGuid().ToString();
            this._Connections[reference] = device;
            return reference;
        }

        public byte[] TransactionRequest(string communicationReference, byte command, byte[] data, out byte responseCode)
        {
            HartDevice.Device device;
            if (communicationReference == null || !this._Connections.TryGetValue(communicationReference, out device))
            {
                throw new InvalidOperationException("HartChannel: not connected: " + communicationReference);
            }

            return device.Answer(command, data, out responseCode);
        }

        public void DisconnectRequest(string communicationReference) => this._Connections.Remove(communicationReference);
    }

    /// <summary>A COM stream (IStream) over memory.</summary>
    public class ComStream : UCOMIStream
    {
        private readonly MemoryStream _Stream;

        public ComStream(MemoryStream stream = null)
        {
            this._Stream = stream ?? new MemoryStream();
        }

        public long Length => this._Stream.Length;

        public void Read(byte[] pv, int cb, IntPtr pcbRead) => WriteCount(pcbRead, this._Stream.Read(pv, 0, cb));

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            this._Stream.Write(pv, 0, cb);
            WriteCount(pcbWritten, cb);
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            long position = this._Stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
            if (plibNewPosition != IntPtr.Zero)
            {
                Marshal.WriteInt64(plibNewPosition, position);
            }
        }

        public void SetSize(long libNewSize) => this._Stream.SetLength(libNewSize);

        public void CopyTo(UCOMIStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            var buffer = new byte[cb];
            int count = this._Stream.Read(buffer, 0, (int)cb);
            pstm.Write(buffer, count, pcbWritten);
            WriteCount(pcbRead, count);
        }

        public void Commit(int grfCommitFlags) => this._Stream.Flush();

        public void Revert() => throw new NotSupportedException("a memory stream has no transactions to revert");

        public void LockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException("a memory stream has no region locks");

        public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException("a memory stream has no region locks");

        public void Stat(out STATSTG pstatstg, int grfStatFlag) => pstatstg = new STATSTG { cbSize = this._Stream.Length, type = 2 };

        public void Clone(out UCOMIStream ppstm) => ppstm = new ComStream(new MemoryStream(this._Stream.ToArray()));

        /// <summary>Moves to the start, for a load after a save.</summary>
        public ComStream Rewind()
        {
            this._Stream.Position = 0;
            return this;
        }

        private static void WriteCount(IntPtr pointer, int count)
        {
            if (pointer != IntPtr.Zero)
            {
                Marshal.WriteInt32(pointer, count);
            }
        }
    }

    /// <summary>A property bag (IPropertyBag) with an error log (IErrorLog).</summary>
    public class PropertyBag : UCOMIPropertyBag, UCOMIErrorLog
    {
        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public List<string> Errors { get; } = new List<string>();

        public void Read(string propertyName, out object value, UCOMIErrorLog errorLog)
        {
            if (!this.Properties.TryGetValue(propertyName, out value))
            {
                errorLog?.AddError(propertyName, "no such property");
            }
        }

        public void Write(string propertyName, ref object value) => this.Properties[propertyName] = value;

        public void AddError(string propertyName, string description) => this.Errors.Add(propertyName + ": " + description);
    }

    /// <summary>regasm's part: the CLSID keys of a COM visible class, then its [ComRegisterFunction] (or the reverse).</summary>
    public static class Regasm
    {
        public static string ClsidKey(Type type) => @"CLSID\{" + type.GUID.ToString().ToUpperInvariant() + "}";

        public static void Register(Type type)
        {
            using (var clsid = Registry.ClassesRoot.CreateSubKey(ClsidKey(type)))
            {
                clsid.SetValue(string.Empty, type.FullName);
                // Unlike regasm, which also writes ThreadingModel (Both) and RuntimeVersion values
                // under InprocServer32, this stub writes only the four values below.
                using (var server = clsid.CreateSubKey("InprocServer32"))
                {
                    server.SetValue(string.Empty, "mscoree.dll");
                    server.SetValue("Class", type.FullName);
                    server.SetValue("Assembly", type.Assembly.FullName);
                    server.SetValue("CodeBase", new Uri(type.Assembly.Location).AbsoluteUri);
                }

                clsid.CreateSubKey("Implemented Categories\\{62C8FE65-4EBB-45e7-B440-6E39B2CDBF29}").Close();
                // Without a [ProgId] attribute this throws, whereas regasm uses the full type name
                // as the ProgId; regasm also writes a key named by the ProgId that points back to
                // the CLSID, which this stub does not.
                var progId = (ProgIdAttribute)Attribute.GetCustomAttribute(type, typeof(ProgIdAttribute));
                clsid.CreateSubKey("ProgId").SetValue(string.Empty, progId.Value);
            }

            Invoke(type, typeof(ComRegisterFunctionAttribute));
        }

        /// <summary>
        /// Only the class's unregister functions run here; regasm also deletes the CLSID and ProgId
        /// keys that registration wrote.
        /// </summary>
        public static void Unregister(Type type) => Invoke(type, typeof(ComUnregisterFunctionAttribute));

        private static void Invoke(Type type, Type attribute)
        {
            // GetMethods finds only public methods, while regasm also calls non-public static
            // registration functions.
            foreach (var method in type.GetMethods())
            {
                if (Attribute.IsDefined(method, attribute))
                {
                    method.Invoke(null, new object[] { @"HKEY_CLASSES_ROOT\" + ClsidKey(type) });
                }
            }
        }
    }
}
