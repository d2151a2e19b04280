using System;
using System.IO;
using System.Text;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    internal static class HexText
    {
        /// <summary>One Intel HEX record line: count, 16-bit address, type, data, checksum.</summary>
        public static string Record(int address, int type, byte[] data)
        {
            byte[] bytes = new byte[data.Length + 5];
            bytes[0] = (byte)data.Length;
            // The address is written big-endian and cut to 16 bits, so higher addresses need a
            // type 4 record.
            bytes[1] = (byte)(address >> 8);
            bytes[2] = (byte)address;
            bytes[3] = (byte)type;
            data.CopyTo(bytes, 4);
            byte sum = 0;
            foreach (byte b in bytes)
            {
                sum += b;
            }
            // This is the two's complement of the byte sum, so all bytes including it add to 0 mod
            // 256. The end record 00 00 00 01 gets FF, which gives ":00000001FF".
            bytes[bytes.Length - 1] = (byte)-sum;
            // Convert.ToHexString gives uppercase hex digits.
            return ":" + Convert.ToHexString(bytes);
        }

        /// <summary>Writes data as a temp Intel HEX file of 16-byte records from address on; returns its path.</summary>
        public static string WriteImage(byte[] data, int address)
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < data.Length; i += 16)
            {
                byte[] record = new byte[Math.Min(16, data.Length - i)];
                Array.Copy(data, i, record, 0, record.Length);
                // address + i is cut to 16 bits and no type 4 record is written, so images must
                // end by 0xFFFF.
                text.AppendLine(Record(address + i, 0, record));
            }
            text.AppendLine(Record(0, 1, new byte[0]));
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text.ToString());
            return path;
        }
    }
}
