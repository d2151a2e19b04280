// Replacement of stlibs HBDevicesAccess: SMBus-style dword transfers over an I2C adapter.
using System;
using Intel.GALDETRO.Services.I2C;

namespace stlibs
{
    public static class HBDevicesAccess
    {
        public static void SMBUS_DwordWriteBlockMode(I2CInterface connector, object smbus, byte address, byte command, byte[] data, int size)
        {
            throw new NotImplementedException();
        }

        public static void SMBUS_DwordWriteRampMode(I2CInterface connector, object smbus, byte address, byte command, byte[] data, int size)
        {
            throw new NotImplementedException();
        }

        public static byte[] SMBUS_DwordReadRampMode(I2CInterface connector, object smbus, byte address, byte command)
        {
            throw new NotImplementedException();
        }
    }
}
