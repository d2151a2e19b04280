// Replacement of stlibs HBDevicesAccess: SMBus-style dword transfers over an I2C adapter.
using System;
using Intel.GALDETRO.Services.I2C;

namespace stlibs
{
    public static class HBDevicesAccess
    {
        /// <summary>The SMBus bridge that block mode writes go through.</summary>
        private const byte BRIDGE_ADDRESS = 0xF0;

        /// <summary>Writes command and size bytes of data to the device at address behind the bridge: [address, size + 1, command, data].</summary>
        public static void SMBUS_DwordWriteBlockMode(I2CInterface connector, object smbus, byte address, byte command, byte[] data, int size)
        {
            byte[] bytes = new byte[size + 3];
            bytes[0] = address;
            bytes[1] = (byte)(size + 1);
            bytes[2] = command;
            Array.Copy(data, 0, bytes, 3, size);
            connector.Write(BRIDGE_ADDRESS, bytes);
        }

        /// <summary>An SMBus block write to the device in RAMP mode at address: [command, size, data].</summary>
        public static void SMBUS_DwordWriteRampMode(I2CInterface connector, object smbus, byte address, byte command, byte[] data, int size)
        {
            byte[] bytes = new byte[size + 2];
            bytes[0] = command;
            bytes[1] = (byte)size;
            Array.Copy(data, 0, bytes, 2, size);
            connector.Write(address, bytes);
        }

        /// <summary>An SMBus block read of a dword from the device in RAMP mode: the 4 bytes after the count byte.</summary>
        public static byte[] SMBUS_DwordReadRampMode(I2CInterface connector, object smbus, byte address, byte command)
        {
            byte[] block = connector.ReadBuffer(address, 5, new byte[] { command });
            if (block[0] != 4)
            {
                throw new Exception(String.Format("SMBus block read of 0x{0:X2} gave {1} bytes, not a dword", command, block[0]));
            }
            byte[] data = new byte[4];
            Array.Copy(block, 1, data, 0, 4);
            return data;
        }
    }
}
