/*
 * Drives an EEPROM with a two-byte offset through an I2CInterface, sending the offset as high byte
 * then low byte, so no paging is involved up to 0xFFFF. Open and Close do nothing here, so the
 * object is ready as soon as the two-argument constructor has set the interface and device
 * address.
 */
using Intel.GALDETRO.Services.I2C;

namespace Intel.GALDETRO.Hardware.EEproms
{
    public class I2CPriTwoBytesOffset : EEpromBase
    {
        #region Private Members
        private I2CInterface i2cInterface;
        private byte deviceAddress;
        #endregion

        #region Public Members

        #endregion

        #region Constructors

        /// <summary>
        /// Leaves the interface null and the address 0; reads and writes need the two-argument
        /// constructor.
        /// </summary>
        public I2CPriTwoBytesOffset()
        {
        }

        /// <summary>
        /// Constructor 
        /// </summary>
        public I2CPriTwoBytesOffset(byte deviceAddress, I2CInterface i2cInterface)
        {
            this.i2cInterface = i2cInterface;
            this.deviceAddress = deviceAddress;
        }

        #endregion

        #region EEpromBase Members

        public override void Open()
        {
        }

        public override void Close()
        {
        }
        
        /// <summary>
        /// Read (generate) SMBUS I2C_TRANSACTION according to params.
        /// </summary>
        public override byte[] ReadBytes(uint offset, int size)
        {
            // Prepare buffer
            byte[] readBuffer = new byte[size];

            // Example: offset 0x1234 sends 0x12 then 0x34; bits above 16 are dropped. The result
            // then comes from size separate ReadByte calls.
            i2cInterface.Write(deviceAddress, (byte)((offset & 0x0000FF00) >> 8), (byte)(offset & 0x00000000FF));

            for (int i = 0; i < readBuffer.Length; i++)
            {
                readBuffer[i] = i2cInterface.ReadByte(deviceAddress);

            }

            return readBuffer;
        }

        /// <summary>
        /// Write Data to specific address in I2c device
        /// </summary>
        public override void WriteBytes(uint offset, params byte[] writeBytes)
        {
            if (writeBytes.Length > 0)
            {
                for (int i = 0; i < writeBytes.Length; i++)
                {
                    // Each byte goes in its own Write with its own two address bytes; offset
                    // 0x00FF with 2 bytes writes at 0x00,0xFF then 0x01,0x00.
                    i2cInterface.Write(deviceAddress, (byte)(((offset + i) & 0x0000FF00) >> 8), (byte)((offset + i) & 0x00000000FF), (uint)writeBytes[i]);
                }
            }
            else
            {
                // With no data, only the two address bytes are sent.
                i2cInterface.Write(deviceAddress, (byte)((offset & 0x0000FF00) >> 8), (byte)(offset & 0x00000000FF));
            }
        }

        #endregion
    }

}
