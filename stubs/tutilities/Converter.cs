// Replacement of the tutilities Converter: byte, hex string and word conversions (little-endian).
using System;

namespace tutilities
{
    public static class Converter
    {
        public static string Remove0x(string value)
        {
            value = value.Trim();
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return value.Substring(2);
            }
            return value;
        }

        public static byte[] HexStringToByteArray(string hex)
        {
            hex = Remove0x(hex).Replace(" ", "");
            if (hex.Length % 2 != 0)
            {
                hex = "0" + hex;
            }
            return Convert.FromHexString(hex);
        }

        public static uint[] ByteArrayToUin32Array(byte[] bytes)
        {
            uint[] words = new uint[(bytes.Length + 3) / 4];
            Buffer.BlockCopy(bytes, 0, words, 0, bytes.Length);
            return words;
        }

        public static byte[] UInt32ArrayToByteArray(uint[] words)
        {
            byte[] bytes = new byte[words.Length * 4];
            Buffer.BlockCopy(words, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        public static byte[] UInt32ToByteArray(uint value)
        {
            return BitConverter.GetBytes(value);
        }

        public static byte[] Int32ToByteArray(int value)
        {
            return BitConverter.GetBytes(value);
        }

        public static uint ByteArrayToUInt32(byte[] bytes)
        {
            return BitConverter.ToUInt32(bytes, 0);
        }
    }
}
