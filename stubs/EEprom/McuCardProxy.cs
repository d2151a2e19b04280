// Stand-in for the MCU card's SMBus proxy (EEprom_AT24C256 SMBUS_SEC_MCUCARD_PROXY): runs a requested transaction on the card's bus, answers its result by id on command 0x0B.
using System;
using System.Collections.Generic;

namespace Intel.GALDETRO.Services.I2C
{
    public class McuCardProxy : IWireDevice
    {
        private const byte STATUS_COMMAND = 0x0B;
        private const byte STATUS_DONE = 0;
        private const byte STATUS_PENDING = 1;
        private readonly WireBus cardBus;
        private readonly Dictionary<byte, byte[]> results = new Dictionary<byte, byte[]>();
        private byte nextId;
        private readonly Queue<byte> answer = new Queue<byte>();

        /// <summary>A proxy whose card has the devices of cardBus.</summary>
        public McuCardProxy(WireBus cardBus)
        {
            this.cardBus = cardBus;
        }

        /// <summary>
        /// A block [command, count, ...]. Command 0x0B with [id]: answers [done, the bytes read] of transaction id.
        /// Any other command: a request [bridge, device, n, n - 1 bytes to write, count to read], run on the card's bus
        /// at device (the bridge byte is not needed: the card has one bus), answered [pending, id].
        /// </summary>
        public void Write(byte[] bytes)
        {
            if (bytes[0] == STATUS_COMMAND)
            {
                Answer(STATUS_DONE, results[bytes[2]]);
                return;
            }
            byte device = bytes[3];
            int n = bytes[4];
            byte[] data = new byte[n - 1];
            Array.Copy(bytes, 5, data, 0, data.Length);
            int readCount = bytes[4 + n];
            cardBus.Write(device, data);
            results[nextId] = readCount > 0 ? cardBus.Read(device, readCount) : new byte[0];
            Answer(STATUS_PENDING, new byte[] { nextId++ });
        }

        /// <summary>The answer of a block read: its count, the status, then data.</summary>
        private void Answer(byte status, byte[] data)
        {
            answer.Clear();
            answer.Enqueue((byte)(data.Length + 1));
            answer.Enqueue(status);
            foreach (byte b in data)
            {
                answer.Enqueue(b);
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
