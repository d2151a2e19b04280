/*
 * Drives a one-byte-offset EEPROM over SMBus, getting an ISmbusInterface from
 * SmbusInterfaceFactory on Open and releasing it on Close, with the same optional DDR4 two-page
 * scheme as I2CPriOneByteOffset. ReadBytes and WriteBytes throw until Open has produced an
 * interface. When ddr4 is set, SetPage writes to PAGE0 or PAGE1 and caches the result in
 * currentPage. Offsets reach the device as their low byte through ByteW, ByteR and ByteDataW
 * transactions.
 */
using System;

using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Services.Smbus;
using Intel.GALDETRO.Services;


namespace Intel.GALDETRO.Hardware.EEproms
{
    public class SmbusPriOneByteOffset : EEpromBase
    {
        #region Private Members
        private const byte PAGE0 = 0x6c;
        private const byte PAGE1 = 0x6e;

        private IHostInterface hostInterface;
        private ISmbusInterface smbusInterface;
        private byte deviceAddress;
        /// <summary>
        /// -1 until the first successful selection. Close does not reset it, so after Close leaves
        /// page 0 a later Open finds the cache at 0 and sends no page write.
        /// </summary>
        private int currentPage = -1;
        bool ddr4 = false;
        #endregion

        #region Public Members

        #endregion

        #region Constructors

        /// <summary>
        /// Leaves the host interface unset and the address 0; Open then has no host to pass to the
        /// factory.
        /// </summary>
        public SmbusPriOneByteOffset()
        {
        }

        /// <summary>
        /// Constructor 
        /// </summary>
        public SmbusPriOneByteOffset(byte deviceAddress, IHostInterface hostInterface)
        {
            this.hostInterface = hostInterface;
            this.deviceAddress = deviceAddress;
        }

        /// <summary>
        /// Constructor 
        /// </summary>
        public SmbusPriOneByteOffset(byte deviceAddress, IHostInterface hostInterface, bool ddr4)
            : this(deviceAddress, hostInterface)
        {
            this.ddr4 = ddr4;
        }

        #endregion

        #region EEpromBase Members

        public override void Open()
        {
            // The interface must exist before SetPage, which sends through it.
            smbusInterface = SmbusInterfaceFactory.OpenInterface(hostInterface);
            SetPage(0);
        }

        public override void Close()
        {
            // Skipped when Open never ran; otherwise the page returns to 0 before the interface is
            // released.
            if (smbusInterface != null)
            {
                SetPage(0);
                SmbusInterfaceFactory.CloseInterface(smbusInterface);
            }
        }
        
        /// <summary>
        /// Tries ByteDataW to the page address first and, if that throws, QuickWR; currentPage
        /// changes only after one succeeds, and when both fail the exception carries both messages.
        /// With ddr4 off every call returns at once.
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
                        smbusInterface.ByteDataW(PAGE0, 0x00, 0x00);                        
                        currentPage = 0;
                    }
                    catch (Exception ex1)
                    {
                        try
                        {
                            smbusInterface.QuickWR(PAGE0);
                            currentPage = 0;
                        }
                        catch (Exception ex2)
                        {
                            throw new Exception(String.Format("Cannot set page0 for SPD device with size > 256. smbusInterface.ByteDataW(0x6c, 0, 0) ; or  smbusInterface.ByteW(0x6c, 0). error: {0},{1}", ex1.Message, ex2.Message));
                        }
                    }                    

                    break;

                case 1:
                    if (currentPage == 1)
                        return;

                    try
                    {                                                
                        smbusInterface.ByteDataW(PAGE1, 0, 0);                        
                        currentPage = 1;
                    }
                    catch (Exception ex1)
                    {
                        try
                        {
                            smbusInterface.QuickWR(PAGE1);
                            currentPage = 1;
                        }
                        catch (Exception ex2)
                        {
                            throw new Exception(String.Format("Cannot set page1 for SPD device with size > 256.smbusInterface.ByteDataW(0x6e, 0, 0); orsmbusInterface.ByteW(0x6e, 0). error: {0},{1}", ex1.Message, ex2.Message));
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
            if (smbusInterface == null)
            {
                throw new Exception("SmbusPriOneByteOffset::ReadBytes -> Call 'Open' function prior to 'ReadBytes'");
            }
            // Prepare buffer
            byte[] readBuffer = new byte[size];

            // Offsets from 256 select page 1 and send the low byte with ByteW, e.g. 300 gives
            // pointer 44; each byte then comes from its own ByteR.
            if (offset >= 256)
            {
                this.SetPage(1);

                smbusInterface.ByteW(deviceAddress, (byte)(offset & 0x00000000FF)); 

                for (int i = 0; i < readBuffer.Length; i++)
                {
                    readBuffer[i] = smbusInterface.ByteR(deviceAddress);
                }
            }
            else
            {
                this.SetPage(0);

                smbusInterface.ByteW(deviceAddress, (byte)(offset & 0x00000000FF)); 

                for (int i = 0; i < readBuffer.Length; i++)
                {
                    // Example: offset 250, size 10 switches to page 1 at i = 6; later iterations
                    // hit the cached page.
                    if (i + offset > 0xFF)
                    {
                        SetPage(1);       
                    }

                    readBuffer[i] = smbusInterface.ByteR(deviceAddress);
                }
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
                throw new Exception("SmbusPriOneByteOffset::WriteBytes -> Call 'Open' function prior to 'WriteBytes'");
            }

            // Writes always start from page 0 and move to page 1 per byte once offset + i passes
            // 0xFF, e.g. offset 254, 3 bytes writes at 254, 255, then page 1 at 0.
            this.SetPage(0);
            if (writeBytes.Length > 0)
            {
                for (int i = 0; i < writeBytes.Length; i++)
                {
                    if (offset + i > 0xFF)
                    {
                        SetPage(1);
                    }
                    // Each byte is its own ByteDataW carrying the low byte of its address.
                    smbusInterface.ByteDataW(deviceAddress, (byte)((offset + i) & 0x00000000FF), writeBytes[i]);                                              
                }
            }
            else
            {
                // With no data, only the address pointer is sent, on the page the offset belongs
                // to.
                if (offset > 0xFF)
                    SetPage(1);

                smbusInterface.ByteW(deviceAddress, (byte)(offset & 0x00000000FF));
            }
        }

        #endregion
    }
}
