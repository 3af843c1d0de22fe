// Stand-in for LibUsbDotNet 2.x (not served by NuGet here) and for the USB devices this machine lacks,
// the PS4 camera (05A9:0580) and the PS Move controller (054C:03D5), with only the members OpenDay
// Tracking calls. The setting LIBUSB_DEVICES names a folder; a device is attached when that folder
// holds a sub-folder vvvv_pppp (lower-case hex). Host-to-device control transfers append
// "RT RQ VALUE INDEX DATA" to control.log there, device-to-host ones answer with the bytes of the file
// in_VALUE, and endpoint writes append their bytes to epNN.log, all in hex.
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public interface IUsbDevice
    {
        bool IsOpen { get; }
        bool Open();
        bool Close();
        bool SetConfiguration(byte config);
        bool ClaimInterface(int interfaceId);
        bool ReleaseInterface(int interfaceId);
        bool DetachKernelDriver(int interfaceId);
        bool ControlTransfer(ref UsbSetupPacket setupPacket, byte[] buffer, int bufferLength, out int lengthTransferred);
    }

    public class UsbDevice : IUsbDevice
    {
        private readonly string _folder;

        private UsbDevice(string folder)
        {
            _folder = folder;
            IsOpen = true;
        }

        public string Info => Path.GetFileName(_folder);

        public bool IsOpen { get; private set; }

        public static UsbDevice? OpenUsbDevice(UsbDeviceFinder finder)
        {
            string? devices = Environment.GetEnvironmentVariable("LIBUSB_DEVICES");
            if (devices == null) return null;
            string folder = Path.Combine(devices, $"{finder.Vid:x4}_{finder.Pid:x4}");
            return Directory.Exists(folder) ? new UsbDevice(folder) : null;
        }

        public bool Open() => IsOpen = true;

        public bool Close()
        {
            IsOpen = false;
            return true;
        }

        public bool SetConfiguration(byte config) => IsOpen;

        public bool ClaimInterface(int interfaceId) => IsOpen;

        public bool ReleaseInterface(int interfaceId) => IsOpen;

        public bool DetachKernelDriver(int interfaceId) => IsOpen;

        public bool ControlTransfer(ref UsbSetupPacket setupPacket, byte[] buffer, int bufferLength, out int lengthTransferred)
        {
            lengthTransferred = 0;
            if (!IsOpen) return false;
            if ((setupPacket.RequestType & 0x80) != 0)
            {
                string answer = Path.Combine(_folder, $"in_{(ushort)setupPacket.Value:x4}");
                if (!File.Exists(answer)) return false;
                byte[] data = File.ReadAllBytes(answer);
                lengthTransferred = Math.Min(bufferLength, data.Length);
                Array.Copy(data, buffer, lengthTransferred);
                return true;
            }
            File.AppendAllText(Path.Combine(_folder, "control.log"),
                $"{setupPacket.RequestType:x2} {setupPacket.Request:x2} {(ushort)setupPacket.Value:x4} " +
                $"{(ushort)setupPacket.Index:x4} {Hex(buffer, bufferLength)}\n");
            lengthTransferred = bufferLength;
            return true;
        }

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID endpointId) =>
            new(this, Path.Combine(_folder, $"ep{(byte)endpointId:x2}.log"));

        internal static string Hex(byte[] data, int length) =>
            string.Join(" ", data.Take(length).Select(b => b.ToString("x2")));
    }

    public class UsbEndpointWriter
    {
        private readonly UsbDevice _device;
        private readonly string _log;

        internal UsbEndpointWriter(UsbDevice device, string log)
        {
            _device = device;
            _log = log;
        }

        // A device whose folder is gone has been unplugged.
        public ErrorCode Write(byte[] buffer, int timeout, out int transferLength)
        {
            transferLength = 0;
            if (!_device.IsOpen) return ErrorCode.IoError;
            try
            {
                File.AppendAllText(_log, UsbDevice.Hex(buffer, buffer.Length) + "\n");
            }
            catch (IOException)
            {
                return ErrorCode.IoError;
            }
            transferLength = buffer.Length;
            return ErrorCode.None;
        }
    }
}

namespace LibUsbDotNet.Main
{
    public enum ErrorCode
    {
        None = 0,
        IoError = -1,
    }

    public enum WriteEndpointID : byte
    {
        Ep02 = 0x02,
    }

    public class UsbDeviceFinder
    {
        public UsbDeviceFinder(int vid, int pid)
        {
            Vid = vid;
            Pid = pid;
        }

        public int Vid { get; }

        public int Pid { get; }
    }

    public struct UsbSetupPacket
    {
        public byte RequestType;
        public byte Request;
        public short Value;
        public short Index;
        public short Length;

        public UsbSetupPacket(byte requestType, byte request, int value, int index, int length)
        {
            RequestType = requestType;
            Request = request;
            Value = (short)value;
            Index = (short)index;
            Length = (short)length;
        }
    }
}
