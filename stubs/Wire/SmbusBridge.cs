// Stand-in for the SMBus bridge at 0xF0/0xF1: [target, count, bytes] writes the bytes to target behind it (with target's read bit, the answer is [1, target's next byte]); [target, 0x11, register] reads two bytes of that register, [target without read bit, 1, register] one byte.
using System;

namespace Intel.GALDETRO.Services.I2C
{
    public class SmbusBridge : IWireDevice
    {
        private const byte READ_REQUEST = 0x11;
        private const byte READ_BYTE_REQUEST = 1;

        private byte[] answer = new byte[0];
        private int answerIndex;

        /// <summary>A bridge to the devices on behind.</summary>
        public SmbusBridge(WireBus behind)
        {
            Behind = behind;
        }

        public WireBus Behind { get; private set; }

        public void Write(byte[] bytes)
        {
            answerIndex = 0;
            if (bytes.Length == 3 && (bytes[1] == READ_REQUEST || bytes[1] == READ_BYTE_REQUEST && (bytes[0] & 1) == 0))
            {
                Behind.Write(bytes[0], bytes[2]);
                answer = Behind.Read(bytes[0], bytes[1] == READ_REQUEST ? 2 : 1);
                return;
            }
            if (bytes.Length < 2 || bytes.Length != bytes[1] + 2)
            {
                throw new Exception("SMBus bridge: the byte count does not match");
            }
            byte[] payload = new byte[bytes[1]];
            Array.Copy(bytes, 2, payload, 0, payload.Length);
            Behind.Write(bytes[0], payload);
            if ((bytes[0] & 1) == 1)
            {
                answer = new byte[] { 1, Behind.Read(bytes[0], 1)[0] };
            }
        }

        public byte[] Read(int count)
        {
            byte[] bytes = new byte[count];
            Array.Copy(answer, answerIndex, bytes, 0, Math.Max(0, Math.Min(count, answer.Length - answerIndex)));
            answerIndex += count;
            return bytes;
        }
    }
}
