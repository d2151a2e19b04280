// Replacement of Intel.GALDETRO.Hardware.Intec and Intel.GALDETRO.Data.Intec: the Intec USB device contract and its data types.
using System.Collections.Generic;

namespace Intel.GALDETRO.Data.Intec
{
    public enum IntecUsbDeviceType
    {
        Unknown = 0,
        Pic32,
        Path,
        Main,
        TH,
        Water,
        TicMI,
        TDAU,
        FX2LP,
        FT2232H,
        FX1
    }

    public enum IntecDeviceOperationMode
    {
        Error = 0,
        Boot,
        Application,
        Download_HEX
    }

    public class IntecDevice
    {
        public int DeviceIndex { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string FwBundleVersion { get; set; }
        public string SerialNumber { get; set; }
        public IntecUsbDeviceType DeviceType { get; set; }
        public IntecDeviceOperationMode DeviceOperationMode { get; set; }
        public bool IsThConnected { get; set; }
        public IntecDevice Parent { get; set; }
        public List<IntecDevice> Childs { get; } = new List<IntecDevice>();
    }
}

namespace Intel.GALDETRO.Hardware.Intec
{
    using Intel.GALDETRO.Data.Intec;

    public interface IIntecDevice
    {
        void Open(IntecUsbDeviceType deviceType);
        void Close();
        int GetNumberOfConnectedDevices();
        void SetDeviceIndex(int index);
        int GetDeviceMode();
        string GetDeviceName();
        string GetDeviceVersion();
        string GetIntecBundleVersion();
        string GetDeviceSerialNumber(int index);
        uint GetNumOfSubDevices();
        void SetSubDeviceIndex(int index);
        string GetSubDeviceName();
        string GetSubDeviceVersion();
        int GetSubDeviceMode();
        void WriteDevice(byte[] data);
        byte[] ReadDevice(int size);
        void WriteDeviceByAddress(uint address, byte[] data);
        byte[] ReadDeviceByAddress(uint address, int size);
    }

    public static class IntecInterfaceControl
    {
        public static bool IsNull(IIntecDevice device)
        {
            return device == null;
        }
    }
}
