// Stand-in for a HART field device, the AIR-20H pressure transmitter: it answers HART command frames
// (command number and data bytes) from its own value table, as the device behind an FDT HART channel does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace HartDevice
{
    /// <summary>A HART device: read commands answer a slot of bytes; write commands store bytes into a slot.</summary>
    public class Device
    {
        /// <summary>HART response codes the device answers with.</summary>
        public const byte Success = 0, TooLarge = 3, TooSmall = 4, TooFewBytes = 5, NotImplemented = 64;

        private readonly Dictionary<byte, byte[]> _Slots = new Dictionary<byte, byte[]>();
        private readonly Dictionary<byte, Tuple<byte, int, int, float, float>> _Writes = new Dictionary<byte, Tuple<byte, int, int, float, float>>();
        private readonly object _LockObject = new object();

        /// <summary>The commands answered so far, in order.</summary>
        public List<byte> Received { get; } = new List<byte>();

        /// <summary>An AIR-20H with its factory values; another device type code makes it a different device.</summary>
        public static Device CreateAir20H(byte manufacturerId = 0x3C, byte deviceType = 0x21)
        {
            var device = new Device();
            device.Define(0, new byte[] { 254, manufacturerId, deviceType, 5, 7, 1, 1, 8, 0, 0x12, 0x34, 0x56 });
            device.Define(1, new byte[] { 12 }.Concat(Float(0.0f)).ToArray());
            device.Define(12, Ascii("AIR-20H PRESSURE TRANSMITTER", 24));
            device.Define(13, Ascii("PT-100", 8));
            device.Define(15, Float(1.0f).Concat(Float(400.0f)).Concat(Float(0.0f)).ToArray());
            device.Define(48, new byte[] { 0 });
            device.DefineWrite(44, 1, 0, 1);
            device.DefineWrite(17, 12, 0, 24);
            device.DefineWrite(18, 13, 0, 8);
            device.DefineWrite(34, 15, 0, 4, 0, 32);
            device.DefineWrite(35, 15, 4, 4, -1000, 1000);
            device.DefineWrite(36, 15, 8, 4, -1000, 1000);
            return device;
        }

        /// <summary>Adds a read command and the bytes it answers.</summary>
        public void Define(byte command, byte[] data)
        {
            _Slots[command] = data;
        }

        /// <summary>Adds a write command that stores its bytes at an offset of a read command's slot, float values within limits.</summary>
        public void DefineWrite(byte command, byte readCommand, int offset, int size, float min = float.NaN, float max = float.NaN)
        {
            _Writes[command] = Tuple.Create(readCommand, offset, size, min, max);
        }

        /// <summary>Changes bytes of a slot, as the device's sensor or electronics do.</summary>
        public void Set(byte readCommand, int offset, byte[] bytes)
        {
            lock (_LockObject)
            {
                Array.Copy(bytes, 0, _Slots[readCommand], offset, bytes.Length);
            }
        }

        /// <summary>Answers one command frame: the response code and the response data.</summary>
        public byte[] Answer(byte command, byte[] data, out byte responseCode)
        {
            lock (_LockObject)
            {
                this.Received.Add(command);
                data = data ?? new byte[0];
                responseCode = Success;
                if (_Slots.TryGetValue(command, out byte[] slot))
                {
                    return (byte[])slot.Clone();
                }

                if (!_Writes.TryGetValue(command, out var write))
                {
                    responseCode = NotImplemented;
                    return new byte[0];
                }

                if (data.Length < write.Item3)
                {
                    responseCode = TooFewBytes;
                    return new byte[0];
                }

                if (!float.IsNaN(write.Item4))
                {
                    float value = ToFloat(data, 0);
                    responseCode = value < write.Item4 ? TooSmall : value > write.Item5 ? TooLarge : Success;
                    if (responseCode != Success)
                    {
                        return new byte[0];
                    }
                }

                Array.Copy(data, 0, _Slots[write.Item1], write.Item2, write.Item3);
                return data.Take(write.Item3).ToArray();
            }
        }

        /// <summary>A HART float: IEEE 754, most significant byte first.</summary>
        public static byte[] Float(float value)
        {
            return BitConverter.GetBytes(value).Reverse().ToArray();
        }

        /// <summary>Reads a HART float at an offset.</summary>
        public static float ToFloat(byte[] data, int offset)
        {
            return BitConverter.ToSingle(data.Skip(offset).Take(4).Reverse().ToArray(), 0);
        }

        private static byte[] Ascii(string text, int size)
        {
            return Encoding.ASCII.GetBytes(text.PadRight(size).Substring(0, size));
        }
    }
}
