/*
 * Drives a one-byte-offset EEPROM through an I2CInterface, with optional DDR4 paging that extends
 * offsets across two 256-byte pages. When ddr4 is set, reads and writes first select a page by
 * writing to PAGE0 or PAGE1, and currentPage caches the last successful selection so repeated
 * requests send nothing. Offsets always go to the device as their low byte. Open and Close both
 * return the device to page 0. Without ddr4, paging is skipped and an offset such as 300 reaches
 * the device as 44.
 */
using System;

using Intel.GALDETRO.Services.I2C;

namespace Intel.GALDETRO.Hardware.EEproms
{
    public class I2CPriOneByteOffset : EEpromBase
    {
        #region Private Members
        /// <summary>
        /// Bus addresses written to select page 0 and page 1 respectively.
        /// </summary>
        private const byte PAGE0 = 0x6c;
        private const byte PAGE1 = 0x6e;
        private I2CInterface i2cInterface;
        private byte deviceAddress;
        /// <summary>
        /// -1 means no page selected yet, so the first SetPage call always writes.
        /// </summary>
        private int currentPage = -1;
        /// <summary>
        /// False unless the three-argument constructor sets it.
        /// </summary>
        private bool ddr4;
        #endregion

        #region Public Members

        public I2CInterface I2cInterface
        {
            get { return i2cInterface; }
            set { i2cInterface = value; }
        }

        public byte DeviceAddress
        {
            get { return deviceAddress; }
            set { deviceAddress = value; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Leaves the interface null and the address 0; set I2cInterface and DeviceAddress before
        /// any read or write. ddr4 stays false.
        /// </summary>
        public I2CPriOneByteOffset()
        {
        }

        /// <summary>
        /// Constructor 
        /// </summary>
        public I2CPriOneByteOffset(byte deviceAddress, I2CInterface i2cInterface)
        {
            this.i2cInterface = i2cInterface;
            this.deviceAddress = deviceAddress;
        }

        /// <summary>
        /// Constructor 
        /// </summary>
        public I2CPriOneByteOffset(byte deviceAddress, I2CInterface i2cInterface, bool ddr4): this(deviceAddress, i2cInterface)
        {
            this.ddr4 = ddr4;
        }

        #endregion

        #region EEpromBase Members

        public override void Open()
        {
            SetPage(0);
        }

        public override void Close()
        {
            SetPage(0);
        }
        
        /// <summary>
        /// Tries a three-argument Write to the page address first and, if that throws, a
        /// two-argument Write; currentPage changes only after one succeeds, and when both fail the
        /// thrown exception carries both messages. With ddr4 off any page number returns at once;
        /// with it on, pages other than 0 or 1 throw.
        /// </summary>
        private void SetPage(int pageNum)
        {
            if (!ddr4)
                return;
            
            switch (pageNum)
            {
                case 0:
                    if (currentPage == 0)
                        return;

                    try
                    {                                                                        
                        i2cInterface.Write(PAGE0, 0, 0);                        
                        currentPage = 0;
                    }
                    catch (Exception ex1)
                    {
                        try
                        {
                            i2cInterface.Write(PAGE0, 0);
                            currentPage = 0;
                        }
                        catch (Exception ex2)
                        {
                            throw new Exception(String.Format("Cannot set page0 for SPD device with size > 256. (i2cInterface.Write(0x6c, 0, 0); or i2cInterface.Write(0x6c, 0););. error: {0},{1}", ex1.Message, ex2.Message));
                        }
                    }                    

                    break;

                case 1:
                    if (currentPage == 1)
                        return;

                    try
                    {                                                
                        i2cInterface.Write(PAGE1, 0, 0);                        
                        currentPage = 1;
                    }
                    catch (Exception ex1)
                    {
                        try
                        {
                            i2cInterface.Write(PAGE1, 0);
                            currentPage = 1;
                        }
                        catch (Exception ex2)
                        {
                            throw new Exception(String.Format("Cannot set page0 for SPD device with size > 256. (i2cInterface.Write(0x6e, 0, 0); or i2cInterface.Write(0x6e, 0););. error: {0},{1}", ex1.Message, ex2.Message));
                        }
                    }
                    break;

                default: throw new Exception("I2CPriOneByteOffset::SetPage - DDR4 page must be 0 or 1");
            }
                        
        }

        /// <summary>
        /// Read (generate) SMBUS I2C_TRANSACTION according to params.
        /// </summary>
        public override byte[] ReadBytes(uint offset, int size)
        {
            // Prepare buffer
            byte[] readBuffer = new byte[size];

            // Offsets from 256 select page 1 and send the low byte, e.g. 300 gives page 1 and
            // pointer 44. Each byte then comes from its own ReadByte on the device address.
            if (offset >= 256)
            {
                this.SetPage(1);

                i2cInterface.WriteByte(deviceAddress, (byte)(offset & 0x00000000FF)); 

                for (int i = 0; i < readBuffer.Length; i++)
                {
                    readBuffer[i] = i2cInterface.ReadByte(deviceAddress);
                }
            }
            else
            {
                this.SetPage(0);

                i2cInterface.WriteByte(deviceAddress, (byte)(offset & 0x00000000FF)); 

                for (int i = 0; i < readBuffer.Length; i++)
                {
                    // Switches to page 1 once the running address passes 0xFF, e.g. offset 250,
                    // size 10 switches at i = 6 (256); later iterations hit the cached page and
                    // send nothing.
                    if (i + offset > 0xFF)
                    {
                        SetPage(1);       
                    }

                    readBuffer[i] = i2cInterface.ReadByte(deviceAddress);
                }
            }

            return readBuffer;
        }

        /// <summary>
        /// Write Data to specific address in I2c device
        /// </summary>
        public override void WriteBytes(uint offset, params byte[] writeBytes)
        {
            // Writes always select page 0 first, even for high offsets, and the loop moves to page
            // 1 per byte. Example: offset 300, 2 bytes selects page 0, then page 1 at i = 0, and
            // writes at 44 and 45.
            this.SetPage(0);
            if (writeBytes.Length > 0)
            {
                for (int i = 0; i < writeBytes.Length; i++)
                {
                    if (offset + i > 0xFF)
                    {
                        SetPage(1);
                    }
                    // Each byte is a separate Write carrying the low byte of its own address.
                    i2cInterface.Write(deviceAddress, (byte)((offset + i) & 0x00000000FF), writeBytes[i]);
                }
            }
            else
            {
                // With no data, only the address pointer is sent, on the page the offset belongs
                // to.
                if (offset > 0xFF)
                    SetPage(1);

                i2cInterface.WriteByte(deviceAddress, (byte)(offset & 0x00000000FF));
            }
        }

        #endregion
    }
}
