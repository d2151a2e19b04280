// Stand-in for a host (PCIe / memory-mapped board): a little-endian register space, PCI config dwords and an SMBus.
using System;
using System.Collections.Generic;
using Intel.GALDETRO.Services.I2C;

namespace Intel.GALDETRO.Services.HostInterface
{
    /// <summary>A device stand-in that takes over the reads and writes of a window of the host's register space.</summary>
    public interface IRegisterDevice
    {
        uint Read(ulong address, int size);
        void Write(ulong address, uint value, int size);
    }

    public class MemoryHost : IHostInterface
    {
        private readonly Dictionary<ulong, byte> memory = new Dictionary<ulong, byte>();
        private readonly List<Tuple<ulong, ulong, IRegisterDevice>> windows = new List<Tuple<ulong, ulong, IRegisterDevice>>();
        private readonly HostInterfaceType type;

        public MemoryHost(HostInterfaceType type = HostInterfaceType.BAR0)
        {
            this.type = type;
        }

        /// <summary>PCI config dwords by (bus, device, function, offset).</summary>
        public Dictionary<Tuple<byte, byte, byte, uint>, uint> PciConfig { get; } = new Dictionary<Tuple<byte, byte, byte, uint>, uint>();

        /// <summary>The devices on the host's SMBus, by 8-bit address.</summary>
        public WireBus Smbus { get; } = new WireBus();

        /// <summary>Hands the addresses [address, address + length) to device.</summary>
        public void Map(ulong address, ulong length, IRegisterDevice device)
        {
            windows.Add(Tuple.Create(address, length, device));
        }

        private IRegisterDevice Owner(ulong address)
        {
            foreach (Tuple<ulong, ulong, IRegisterDevice> window in windows)
            {
                if (address >= window.Item1 && address < window.Item1 + window.Item2)
                {
                    return window.Item3;
                }
            }
            return null;
        }

        public uint Read(ulong address, int size)
        {
            IRegisterDevice device = Owner(address);
            if (device != null)
            {
                return device.Read(address, size);
            }
            uint value = 0;
            for (int i = size - 1; i >= 0; i--)
            {
                byte b;
                memory.TryGetValue(address + (ulong)i, out b);
                value = value << 8 | b;
            }
            return value;
        }

        public void Write(ulong address, uint value, int size)
        {
            IRegisterDevice device = Owner(address);
            if (device != null)
            {
                device.Write(address, value, size);
                return;
            }
            for (int i = 0; i < size; i++)
            {
                memory[address + (ulong)i] = (byte)(value >> (8 * i));
            }
        }

        public HostInterfaceType GetInterfaceType()
        {
            return type;
        }

        public uint HTreadUint(ulong address)
        {
            return Read(address, 4);
        }

        public void HTwriteUint(ulong address, uint data)
        {
            Write(address, data, 4);
        }

        public ushort HTreadUshort(ulong address)
        {
            return (ushort)Read(address, 2);
        }

        public void HTwriteUshort(ulong address, ushort data)
        {
            Write(address, data, 2);
        }

        public byte[] HTreadBuffer(ulong address, int size)
        {
            byte[] buffer = new byte[size];
            for (int i = 0; i < size; i += 4)
            {
                byte[] word = BitConverter.GetBytes(Read(address + (ulong)i, 4));
                Array.Copy(word, 0, buffer, i, Math.Min(4, size - i));
            }
            return buffer;
        }

        public void HTwriteBuffer(ulong address, byte[] buffer)
        {
            for (int i = 0; i < buffer.Length; i += 4)
            {
                byte[] word = new byte[4];
                Array.Copy(buffer, i, word, 0, Math.Min(4, buffer.Length - i));
                Write(address + (ulong)i, BitConverter.ToUInt32(word, 0), Math.Min(4, buffer.Length - i));
            }
        }

        public void HTwrite(uint value, int size, ulong address)
        {
            Write(address, value, size);
        }

        /// <summary>
        /// A key missing from PciConfig reads as 0 in this stub, while a real PCI config read of a
        /// function that is not present gives all ones (0xFFFFFFFF).
        /// </summary>
        public uint ReadPciDword(byte bus, byte device, byte function, uint offset)
        {
            uint value;
            PciConfig.TryGetValue(Tuple.Create(bus, device, function, offset), out value);
            return value;
        }
    }
}
