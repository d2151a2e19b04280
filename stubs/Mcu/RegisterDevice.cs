// Stand-in for a plain register device (a DDR VR): registers by a 1-byte offset, auto-incrementing, and the bytes sent alone.
using System.Collections.Generic;

namespace Intel.GALDETRO.Services.I2C
{
    public class RegisterDevice : IWireDevice
    {
        private readonly MemoryEeprom registers = new MemoryEeprom(256, 1);

        public byte[] Registers
        {
            get { return registers.Memory; }
        }

        /// <summary>The bytes written alone (SMBus send byte), in order.</summary>
        public List<byte> SentBytes { get; } = new List<byte>();

        public void Write(byte[] bytes)
        {
            if (bytes.Length == 1)
            {
                SentBytes.Add(bytes[0]);
            }
            registers.Write(bytes);
        }

        public byte[] Read(int count)
        {
            return registers.Read(count);
        }
    }
}
