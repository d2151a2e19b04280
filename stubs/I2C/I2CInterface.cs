// Replacement of Intel.GALDETRO.Services.I2C: the I2C adapter's calls, each framed as the bytes it puts on a WireBus.
using System;

namespace Intel.GALDETRO.Services.I2C
{
    public enum I2CDevice
    {
        FTDI = 0
    }

    public class I2CInterface
    {
        public I2CInterface(WireBus bus)
        {
            Bus = bus;
        }

        public WireBus Bus { get; private set; }

        /// <summary>The delay, in ms, the adapter keeps between an offset write and the read after it.</summary>
        public int DelayAfterOffsetWrite { get; private set; }

        public void _SetDelayAfterOffsetWrite(int delay)
        {
            DelayAfterOffsetWrite = delay;
        }

        public void Write(byte address, params byte[] data)
        {
            Bus.Write(address, data);
        }

        public void Write(byte address, byte offset, byte[] data, int size)
        {
            byte[] bytes = new byte[size + 1];
            bytes[0] = offset;
            Array.Copy(data, 0, bytes, 1, size);
            Bus.Write(address, bytes);
        }

        public void Write(byte address, byte register, byte[] data)
        {
            Write(address, register, data, data.Length);
        }

        /// <summary>A register write of size bytes: register, size, then value little-endian.</summary>
        public void Write(byte address, byte register, int size, uint value)
        {
            byte[] bytes = new byte[size + 2];
            bytes[0] = register;
            bytes[1] = (byte)size;
            Array.Copy(BitConverter.GetBytes(value), 0, bytes, 2, Math.Min(size, 4));
            Bus.Write(address, bytes);
        }

        /// <summary>A byte written at a two-byte offset.</summary>
        public void Write(byte address, byte offsetHigh, byte offsetLow, uint data)
        {
            Bus.Write(address, offsetHigh, offsetLow, (byte)data);
        }

        public void WriteByte(byte address, byte data)
        {
            Bus.Write(address, data);
        }

        public byte ReadByte(byte address)
        {
            return Bus.Read(address, 1)[0];
        }

        public byte[] ReadBuffer(byte address, int size)
        {
            return Bus.Read(address, size);
        }

        /// <summary>Writes writeBuffer, then reads size bytes after a repeated start.</summary>
        public byte[] ReadBuffer(byte address, int size, byte[] writeBuffer)
        {
            Bus.Write(address, writeBuffer);
            return Bus.Read(address, size);
        }

        public void SendStop(bool wait)
        {
        }
    }

    public static class I2CInterfaceFactory
    {
        /// <summary>The wire behind each adapter OpenInterface opens.</summary>
        public static WireBus FtdiBus = new WireBus();

        public static I2CInterface OpenInterface(I2CDevice device)
        {
            return new I2CInterface(FtdiBus);
        }
    }

    /// <summary>Register access to an FPGA reached over I2C.</summary>
    public interface IFpgaI2CInterfaceAccess
    {
        uint ReadFPGAReg(uint offset);
        void WriteFPGAReg(uint offset, uint data);
    }
}
