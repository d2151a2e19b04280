// Stand-in for the wire of an I2C bus or SMBus: hands each transfer to the device stand-in at its address.
using System;
using System.Collections.Generic;

namespace Intel.GALDETRO.Services.I2C
{
    /// <summary>A device stand-in on the wire: takes the bytes written to it and answers reads.</summary>
    public interface IWireDevice
    {
        void Write(byte[] bytes);
        byte[] Read(int count);
    }

    public class WireBus
    {
        private readonly Dictionary<byte, IWireDevice> devices = new Dictionary<byte, IWireDevice>();

        /// <summary>Puts device at the 8-bit address (the read bit is ignored).</summary>
        public void Attach(byte address, IWireDevice device)
        {
            devices[(byte)(address & 0xFE)] = device;
        }

        public IWireDevice Device(byte address)
        {
            IWireDevice device;
            if (!devices.TryGetValue((byte)(address & 0xFE), out device))
            {
                throw new Exception(String.Format("No device acknowledges address 0x{0:X2}", address));
            }
            return device;
        }

        public void Write(byte address, params byte[] bytes)
        {
            Device(address).Write(bytes);
        }

        public byte[] Read(byte address, int count)
        {
            return Device(address).Read(count);
        }
    }
}
