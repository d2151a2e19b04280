// Replacement of Intel.GALDETRO.Services.Smbus: the SMBus contract, and its host's SMBus framed as the bytes it puts on the wire.
using System;
using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Services.I2C;

namespace Intel.GALDETRO.Services.Smbus
{
    public interface ISmbusInterface
    {
        void QuickWR(byte address);
        void ByteW(byte address, byte data);
        byte ByteR(byte address);
        void ByteDataW(byte address, byte command, byte data);
        void WordDataW(byte address, byte command, byte low, byte high);
        void BlockWrite(byte address, byte command, byte[] data);
        /// <summary>The answer with its byte count first.</summary>
        byte[] BlockRead(byte address, byte command);
        /// <summary>A block write, then a block read; the answer with its byte count first.</summary>
        byte[] BlockProcess(byte address, byte command, byte[] data);
        /// <summary>A process call: writes command and two bytes, reads two bytes.</summary>
        byte[] Process(byte address, byte command, byte data0, byte data1);
    }

    public class SmbusInterface : ISmbusInterface
    {
        private readonly WireBus bus;

        public SmbusInterface(WireBus bus)
        {
            this.bus = bus;
        }

        public void QuickWR(byte address)
        {
            bus.Write(address);
        }

        public void ByteW(byte address, byte data)
        {
            bus.Write(address, data);
        }

        public byte ByteR(byte address)
        {
            return bus.Read(address, 1)[0];
        }

        public void ByteDataW(byte address, byte command, byte data)
        {
            bus.Write(address, command, data);
        }

        public void WordDataW(byte address, byte command, byte low, byte high)
        {
            bus.Write(address, command, low, high);
        }

        public void BlockWrite(byte address, byte command, byte[] data)
        {
            byte[] bytes = new byte[data.Length + 2];
            bytes[0] = command;
            bytes[1] = (byte)data.Length;
            Array.Copy(data, 0, bytes, 2, data.Length);
            bus.Write(address, bytes);
        }

        public byte[] BlockRead(byte address, byte command)
        {
            bus.Write(address, command);
            return ReadBlock(address);
        }

        public byte[] BlockProcess(byte address, byte command, byte[] data)
        {
            BlockWrite(address, command, data);
            return ReadBlock(address);
        }

        public byte[] Process(byte address, byte command, byte data0, byte data1)
        {
            bus.Write(address, command, data0, data1);
            return bus.Read(address, 2);
        }

        private byte[] ReadBlock(byte address)
        {
            byte count = bus.Read(address, 1)[0];
            byte[] answer = new byte[count + 1];
            answer[0] = count;
            Array.Copy(bus.Read(address, count), 0, answer, 1, count);
            return answer;
        }
    }

    public static class SmbusInterfaceFactory
    {
        /// <summary>The SMBus of hif, a MemoryHost stand-in.</summary>
        public static ISmbusInterface OpenInterface(IHostInterface hif)
        {
            MemoryHost host = hif as MemoryHost;
            if (host == null)
            {
                throw new Exception("Cannot open the SMBus of this host");
            }
            return new SmbusInterface(host.Smbus);
        }

        public static void CloseInterface(ISmbusInterface smbus)
        {
        }
    }
}
