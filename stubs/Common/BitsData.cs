// Replacement of Intel.GALDETRO.Common.Data.BitsData: a value held as its bytes.
using System;

namespace Intel.GALDETRO.Common.Data
{
    public class BitsData
    {
        private byte[] data;

        public BitsData(byte[] data)
        {
            this.data = data;
        }

        /// <summary>Bytes of a hex string, in the string's order.</summary>
        public BitsData(string hexValue, bool isHex)
        {
            this.data = tutilities.Converter.HexStringToByteArray(hexValue);
        }

        public BitsData(UInt16 value)
            : this(value, 2)
        {
        }

        /// <summary>The low sizeInBytes bytes of value, little-endian.</summary>
        public BitsData(UInt16 value, int sizeInBytes)
        {
            this.data = new byte[sizeInBytes];
            Array.Copy(BitConverter.GetBytes(value), this.data, sizeInBytes);
        }

        public byte[] Data
        {
            get { return data; }
        }

        public int SizeInBytes
        {
            get { return data.Length; }
        }
    }
}
