// Stand-in for the Intec USB device: its devices and sub-devices, their EEPROM, TH EEPROM and TDAU registers and boot loaders.
using System;
using System.Collections.Generic;
using System.Numerics;
using Intel.GALDETRO.Data.Intec;
using Intel.GALDETRO.Services.I2C;

namespace Intel.GALDETRO.Hardware.Intec
{
    /// <summary>A device or a sub-device of the Intec USB device.</summary>
    public class IntecUnit
    {
        public IntecUnit(IntecUsbDeviceType type, string name, IntecDeviceOperationMode mode)
        {
            Type = type;
            Name = name;
            Mode = mode;
        }

        public IntecUsbDeviceType Type { get; private set; }
        public string Name { get; private set; }
        public IntecDeviceOperationMode Mode { get; private set; }
        public string Version { get; set; }
        public string BundleVersion { get; set; }
        public string SerialNumber { get; set; }

        /// <summary>Sub-devices by index (1 to 31).</summary>
        public Dictionary<int, IntecUnit> SubDevices { get; } = new Dictionary<int, IntecUnit>();

        /// <summary>The EEPROM at 0xF00.</summary>
        public MemoryEeprom Eeprom { get; } = new MemoryEeprom(0x10000, 2);

        /// <summary>The TH EEPROM behind 0x608 (status), 0x60A (command) and 0x60B (data).</summary>
        public MemoryEeprom ThEeprom { get; } = new MemoryEeprom(0x200, 2);
        public bool ThConnected { get; set; }
        public bool ThBusy { get; set; }

        /// <summary>The dword at 0x220: bit 0 set when a TDAU is connected, its version in bits 8-23.</summary>
        public uint Tdau { get; set; }

        public Pic32BootLoader BootLoader { get; set; }
    }

    /// <summary>
    /// Addresses: bits 16-31 pick the sub-device (bit index + 16) of the current device for 0xF00 and 0x608-0x60B;
    /// 0x220 is the current device's own; 0xB0/0x10105 (write) and 0xB1/0x10104 (read) carry boot loader frames
    /// of the current sub-device. A read at 0xF00 gives at most the size asked of the bytes the last read command got.
    /// </summary>
    public class IntecUsbDevice : IIntecDevice
    {
        private readonly List<IntecUnit> devices;
        private List<IntecUnit> opened = new List<IntecUnit>();
        private IntecUnit device;
        private IntecUnit subDevice;
        private byte[] answer = new byte[0];

        public IntecUsbDevice(params IntecUnit[] devices)
        {
            this.devices = new List<IntecUnit>(devices);
        }

        public void Open(IntecUsbDeviceType deviceType)
        {
            opened = devices.FindAll(delegate(IntecUnit unit) { return unit.Type == deviceType; });
        }

        public void Close()
        {
            opened = new List<IntecUnit>();
            device = null;
        }

        public int GetNumberOfConnectedDevices()
        {
            return opened.Count;
        }

        public void SetDeviceIndex(int index)
        {
            device = opened[index];
        }

        public int GetDeviceMode()
        {
            return (int)device.Mode;
        }

        public string GetDeviceName()
        {
            return device.Name;
        }

        public string GetDeviceVersion()
        {
            return device.Version;
        }

        public string GetIntecBundleVersion()
        {
            return device.BundleVersion;
        }

        public string GetDeviceSerialNumber(int index)
        {
            return device.SerialNumber;
        }

        public uint GetNumOfSubDevices()
        {
            uint mask = 0;
            foreach (int index in device.SubDevices.Keys)
            {
                mask |= 1u << index;
            }
            return mask;
        }

        public void SetSubDeviceIndex(int index)
        {
            subDevice = device.SubDevices[index];
        }

        public string GetSubDeviceName()
        {
            return subDevice.Name;
        }

        public string GetSubDeviceVersion()
        {
            return subDevice.Version;
        }

        public int GetSubDeviceMode()
        {
            return (int)subDevice.Mode;
        }

        public void WriteDevice(byte[] data)
        {
            device.BootLoader.Write(data);
        }

        public byte[] ReadDevice(int size)
        {
            return device.BootLoader.Read(size);
        }

        public void WriteDeviceByAddress(uint address, byte[] data)
        {
            if (address == 0xB0 || address == 0x10105)
            {
                subDevice.BootLoader.Write(data.AsSpan(1).ToArray());
                return;
            }
            IntecUnit unit = Unit(address);
            switch (address & 0xFFFF)
            {
                case 0xF00:
                    if ((data[3] & 0x80) == 0)
                    {
                        unit.Eeprom.Write(Join(data[1], data[2], data.AsSpan(4, data[3]).ToArray()));
                    }
                    else
                    {
                        unit.Eeprom.Write(new byte[] { data[1], data[2] });
                        answer = unit.Eeprom.Read(data[3] & 0x7F);
                    }
                    break;
                case 0x60A:
                    if (data[2] == 0)
                    {
                        unit.ThEeprom.Write(Join(data[1], data[0], data.AsSpan(4, data[3]).ToArray()));
                    }
                    else
                    {
                        unit.ThEeprom.Write(new byte[] { data[1], data[0] });
                        answer = Join(data[0], data[1], Join(data[2], data[3], unit.ThEeprom.Read(data[3])));
                    }
                    break;
                default:
                    throw new Exception(String.Format("Intec stand-in: no register to write at 0x{0:X}", address));
            }
        }

        public byte[] ReadDeviceByAddress(uint address, int size)
        {
            if (address == 0xB1 || address == 0x10104)
            {
                return subDevice.BootLoader.Read(size);
            }
            switch (address & 0xFFFF)
            {
                case 0x220:
                    return BitConverter.GetBytes(device.Tdau);
                case 0x608:
                    IntecUnit unit = Unit(address);
                    return BitConverter.GetBytes((unit.ThBusy ? 0x40 : 0) | (unit.ThConnected ? 0 : 0x20));
                case 0xF00:
                case 0x60B:
                    Unit(address);
                    byte[] data = answer;
                    answer = new byte[0];
                    return (address & 0xFFFF) == 0xF00 ? data.AsSpan(0, Math.Min(size, data.Length)).ToArray() : data;
                default:
                    throw new Exception(String.Format("Intec stand-in: no register to read at 0x{0:X}", address));
            }
        }

        private IntecUnit Unit(uint address)
        {
            IntecUnit unit;
            if (!device.SubDevices.TryGetValue(BitOperations.Log2(address >> 16), out unit))
            {
                throw new Exception(String.Format("Intec stand-in: no sub-device at 0x{0:X}", address));
            }
            return unit;
        }

        private static byte[] Join(byte first, byte second, byte[] rest)
        {
            byte[] bytes = new byte[rest.Length + 2];
            bytes[0] = first;
            bytes[1] = second;
            rest.CopyTo(bytes, 2);
            return bytes;
        }
    }
}
