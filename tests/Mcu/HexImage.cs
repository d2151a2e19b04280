using System;
using System.IO;
using System.Text;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    /// <summary>Writes data as an Intel HEX file of 16-byte records from address on.</summary>
    internal static class HexImage
    {
        public static string Write(byte[] data, int address)
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < data.Length; i += 16)
            {
                int count = Math.Min(16, data.Length - i);
                byte[] record = new byte[count + 5];
                record[0] = (byte)count;
                record[1] = (byte)((address + i) >> 8);
                record[2] = (byte)(address + i);
                Array.Copy(data, i, record, 4, count);
                byte sum = 0;
                for (int j = 0; j < record.Length - 1; j++)
                {
                    sum += record[j];
                }
                record[record.Length - 1] = (byte)-sum;
                text.AppendLine(":" + Convert.ToHexString(record));
            }
            text.AppendLine(":00000001FF");
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text.ToString());
            return path;
        }
    }
}
