// Stand-in for Jigfdt, the FDT interop assembly: the COM persistence interfaces a frame hands to a DTM
// (property bag, error log; the stream is .NET's UCOMIStream) and the frame's container and HART channel interfaces.
namespace Jigfdt.COMInterop
{
    /// <summary>The frame's property bag (COM IPropertyBag).</summary>
    public interface UCOMIPropertyBag
    {
        void Read(string propertyName, out object value, UCOMIErrorLog errorLog);

        void Write(string propertyName, ref object value);
    }

    /// <summary>The frame's error log for property bag reads (COM IErrorLog).</summary>
    public interface UCOMIErrorLog
    {
        /// <summary>
        /// Takes a plain description here, where COM's IErrorLog::AddError takes an EXCEPINFO
        /// structure.
        /// </summary>
        void AddError(string propertyName, string description);
    }
}

namespace Jigfdt.fdt100
{
    /// <summary>The frame as the DTM's container (FDT IFdtContainer): dataset locks and parameter change notices.</summary>
    public interface IFdtContainer
    {
        bool LockDataSet(string systemTag);

        void UnlockDataSet(string systemTag);

        void OnParameterChanged(string systemTag);
    }

    /// <summary>The frame's dialog service (FDT IFdtDialog), which the frame's container implements: shows a DTM's user dialog.</summary>
    public interface IFdtDialog
    {
        /// <summary>Shows an FDT user message (XML) to the user.</summary>
        void UserDialog(string xmlDocument);
    }

    /// <summary>A communication channel of the parent DTM (FDT IFdtCommunication) on which the DTM reaches its device.</summary>
    public interface IFdtCommunication
    {
        /// <summary>Gets the system tag of the channel.</summary>
        string SystemTag { get; }

        /// <summary>Gets the FDT protocol id of the channel.</summary>
        string ProtocolId { get; }

        /// <summary>Connects to the device at a bus address; returns the communication reference, or null.</summary>
        string ConnectRequest(byte busAddress);

        /// <summary>Sends a command frame to the connected device and returns its answer.</summary>
        byte[] TransactionRequest(string communicationReference, byte command, byte[] data, out byte responseCode);

        void DisconnectRequest(string communicationReference);
    }
}
