/*
 * Drives a two-byte-offset EEPROM over SMBus, using an ISmbusInterface that Open gets from
 * SmbusInterfaceFactory and Close hands back. Reads send the offset's high and low bytes through
 * ByteDataW to set the address, then collect bytes with ByteR. Writes send each byte with
 * WordDataW carrying its full address. ReadBytes and WriteBytes throw until Open has run.
 */
using System;

using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Services.Smbus;
using Intel.GALDETRO.Services;


namespace Intel.GALDETRO.Hardware.EEproms
{
    public class SmbusPriTwoBytesOffset : EEpromBase
    {
        #region Private Members
        private IHostInterface hostInterface;
        private ISmbusInterface smbusInterface;
        private byte deviceAddress;
        #endregion

        #region Public Members

        #endregion

        #region Constructors

        /// <summary>
        /// Leaves the host interface unset and the address 0; the two-argument constructor supplies
        /// both.
        /// </summary>
        public SmbusPriTwoBytesOffset()
        {
        }

        /// <summary>
        /// Constructor 
        /// </summary>
        public SmbusPriTwoBytesOffset(byte deviceAddress, IHostInterface hostInterface)
        {
            this.hostInterface = hostInterface;
            this.deviceAddress = deviceAddress;
        }

        #endregion

        #region EEpromBase Members

        public override void Open()
        {
            smbusInterface = SmbusInterfaceFactory.OpenInterface(hostInterface);
        }

        public override void Close()
        {
            SmbusInterfaceFactory.CloseInterface(smbusInterface);
        }
        
        /// <summary>
        /// Read (generate) SMBUS I2C_TRANSACTION according to params.
        /// </summary>
        public override byte[] ReadBytes(uint offset, int size)
        {
            if (smbusInterface == null)
            {
                throw new Exception("SmbusPriTwoBytesOffset::ReadBytes -> Call 'Open' function prior to 'ReadBytes'");
            }

            // Prepare buffer
            byte[] readBuffer = new byte[size];

            // Example: offset 0x0102 passes 0x01 and 0x02; bits above 16 are dropped. The result
            // then comes from size separate ByteR calls.
            smbusInterface.ByteDataW(deviceAddress, (byte)((offset & 0x0000FF00) >> 8), (byte)(offset & 0x00000000FF));

            for (int i = 0; i < readBuffer.Length; i++)
            {
                readBuffer[i] = smbusInterface.ByteR(deviceAddress);
            }

            return readBuffer;
        }

        /// <summary>
        /// Write Data to specific address in I2c device
        /// </summary>
        public override void WriteBytes(uint offset, params byte[] writeBytes)
        {
            if (smbusInterface == null)
            {
                throw new Exception("SmbusPriTwoBytesOffset::WriteBytes -> Call 'Open' function prior to 'WriteBytes'");
            }

            if (writeBytes.Length > 0)
            {
                for (int i = 0; i < writeBytes.Length; i++)
                {
                    // One WordDataW per byte, each with its own high and low address bytes; offset
                    // 0x00FF with 2 bytes uses 0x00,0xFF then 0x01,0x00.
                    smbusInterface.WordDataW(deviceAddress, (byte)(((offset + i) & 0x0000FF00) >> 8), (byte)((offset + i) & 0x00000000FF), writeBytes[i]);
                }
            }
            else
            {
                // With no data, only the two address bytes are sent.
                smbusInterface.ByteDataW(deviceAddress, (byte)((offset & 0x0000FF00) >> 8), (byte)(offset & 0x00000000FF));
            }
        }

        #endregion
    }

}
