// Stand-in for the SMBus bridge at 0xF0 (EEprom_AT24C02 EDOM_HERMON_SMBUS): forwards block writes and one-byte reads to the device behind it.
using System;
using System.Collections.Generic;

namespace Intel.GALDETRO.Services.I2C
{
    public class SmbusBridge : IWireDevice
    {
        private readonly WireBus target;
        private readonly Queue<byte> answer = new Queue<byte>();

        /// <summary>A bridge to the devices on target.</summary>
        public SmbusBridge(WireBus target)
        {
            this.target = target;
        }

        /// <summary>A block [address, count, bytes...]: the bytes go to the device at address; with the read bit set, the answer is [1, the device's next byte].</summary>
        public void Write(byte[] bytes)
        {
            byte[] data = new byte[bytes[1]];
            Array.Copy(bytes, 2, data, 0, data.Length);
            target.Write(bytes[0], data);
            if ((bytes[0] & 1) == 1)
            {
                answer.Clear();
                answer.Enqueue(1);
                answer.Enqueue(target.Read(bytes[0], 1)[0]);
            }
        }

        public byte[] Read(int count)
        {
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
            {
                bytes[i] = answer.Dequeue();
            }
            return bytes;
        }
    }
}
