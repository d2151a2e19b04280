using System;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    internal static class HexText
    {
        /// <summary>One Intel HEX record line: count, 16-bit address, type, data, checksum.</summary>
        public static string Record(int address, int type, byte[] data)
        {
            byte[] bytes = new byte[data.Length + 5];
            bytes[0] = (byte)data.Length;
            bytes[1] = (byte)(address >> 8);
            bytes[2] = (byte)address;
            bytes[3] = (byte)type;
            data.CopyTo(bytes, 4);
            byte sum = 0;
            foreach (byte b in bytes)
            {
                sum += b;
            }
            bytes[bytes.Length - 1] = (byte)-sum;
            return ":" + Convert.ToHexString(bytes);
        }
    }
}
