// Stand-in for the UsbLibrary HID component, with only what the meter client calls. The HID work
// is handed on to the HidSharp package.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using HidSharp;

namespace UsbLibrary
{
    /// <summary>
    /// Carries one input report as read, report ID at index 0.
    /// </summary>
    public class DataRecievedEventArgs : EventArgs
    {
        public byte[] data;

        public DataRecievedEventArgs(byte[] data)
        {
            this.data = data;
        }
    }

    public delegate void DataRecievedEventHandler(object sender, DataRecievedEventArgs args);

    /// <summary>
    /// Watches for the device with VendorId and ProductId and talks to it once it is there.
    /// </summary>
    public class UsbHidPort
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private static readonly Guid HidClass = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        public int VendorId { get; set; }
        public int ProductId { get; set; }

        /// <summary>
        /// The open device, or null while it is absent.
        /// </summary>
        public SpecifiedDevice SpecifiedDevice { get; private set; }

        /// <summary>
        /// Raised on the read thread for each input report.
        /// </summary>
        public event DataRecievedEventHandler OnDataRecieved;
        public event EventHandler OnDataSend;
        public event EventHandler OnDeviceArrived;
        public event EventHandler OnDeviceRemoved;
        public event EventHandler OnSpecifiedDeviceArrived;
        public event EventHandler OnSpecifiedDeviceRemoved;

        /// <summary>
        /// Opens the device when it has come, or closes it when it has gone, and says so.
        /// </summary>
        public void CheckDevicePresent()
        {
            HidDevice device = DeviceList.Local.GetHidDeviceOrNull(VendorId, ProductId);
            HidStream stream;
            if (device != null && SpecifiedDevice == null && device.TryOpen(out stream))
            {
                SpecifiedDevice = new SpecifiedDevice(this, device, stream);
                OnSpecifiedDeviceArrived?.Invoke(this, EventArgs.Empty);
            }
            else if (device == null && SpecifiedDevice != null)
            {
                SpecifiedDevice.Close();
                SpecifiedDevice = null;
                OnSpecifiedDeviceRemoved?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Reacts to the device-change notices that RegisterHandle asked for.
        /// </summary>
        public void ParseMessages(ref Message m)
        {
            if (m.Msg != WM_DEVICECHANGE)
                return;
            if (m.WParam.ToInt32() == DBT_DEVICEARRIVAL)
                OnDeviceArrived?.Invoke(this, EventArgs.Empty);
            else if (m.WParam.ToInt32() == DBT_DEVICEREMOVECOMPLETE)
                OnDeviceRemoved?.Invoke(this, EventArgs.Empty);
            CheckDevicePresent();
        }

        /// <summary>
        /// Asks Windows to send the window WM_DEVICECHANGE for HID devices.
        /// </summary>
        public void RegisterHandle(IntPtr hwnd)
        {
            DeviceBroadcastInterface filter = new DeviceBroadcastInterface();
            filter.Size = Marshal.SizeOf(filter);
            filter.DeviceType = DBT_DEVTYP_DEVICEINTERFACE;
            filter.ClassGuid = HidClass;
            IntPtr buffer = Marshal.AllocHGlobal(filter.Size);
            Marshal.StructureToPtr(filter, buffer, false);
            RegisterDeviceNotification(hwnd, buffer, 0);
            Marshal.FreeHGlobal(buffer);
        }

        internal void DataRecieved(byte[] data)
        {
            OnDataRecieved?.Invoke(this, new DataRecievedEventArgs(data));
        }

        internal void DataSend()
        {
            OnDataSend?.Invoke(this, EventArgs.Empty);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DeviceBroadcastInterface
        {
            public int Size;
            public int DeviceType;
            public int Reserved;
            public Guid ClassGuid;
            public short Name;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr filter, int flags);
    }

    /// <summary>
    /// The open device: writes output reports and reads input reports on a background thread.
    /// </summary>
    public class SpecifiedDevice
    {
        private readonly UsbHidPort port;
        private readonly HidDevice device;
        private readonly HidStream stream;

        internal SpecifiedDevice(UsbHidPort port, HidDevice device, HidStream stream)
        {
            this.port = port;
            this.device = device;
            this.stream = stream;
            stream.ReadTimeout = Timeout.Infinite;
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Sends the bytes as one output report of the device's length, zero-padded or cut.
        /// </summary>
        public void SendData(byte[] data)
        {
            byte[] report = new byte[device.GetMaxOutputReportLength()];
            Array.Copy(data, report, Math.Min(data.Length, report.Length));
            stream.Write(report);
            port.DataSend();
        }

        internal void Close()
        {
            stream.Close();
        }

        private void ReadLoop()
        {
            byte[] report = new byte[device.GetMaxInputReportLength()];
            try
            {
                while (true)
                {
                    int count = stream.Read(report, 0, report.Length);
                    byte[] data = new byte[count];
                    Array.Copy(report, data, count);
                    port.DataRecieved(data);
                }
            }
            catch (Exception)
            {
                // The stream was closed or the device is gone.
            }
        }
    }
}
