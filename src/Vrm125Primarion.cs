using System;
using System.Collections.Generic;

using Intel.GALDETRO.Common.Paths;
using Intel.GALDETRO.Common.Data;
using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Services.Smbus;
using Intel.GALDETRO.Services.I2C;
using Intel.GALDETRO.Services.PowerSplitter;

namespace Intel.GALDETRO.Hardware.EEproms
{
    /// <summary>
    /// VRM 12.5 Primarion controller data defined in EEPROM
    /// Writing to controller register is as follows:
    /// 1. Register 0x00 = 0x20 -> select default window
    /// 2. Register 0xFE = 0xD1 (first byte), 0x7C (second byte), 0xB3 (third byte)
    /// 3. Register 0xFE = 0xCF (first byte), 0xB2 (second byte), 0x8A (third byte)
    /// 4. Write data into registers
    /// 5. Register 0x00 = 0x20 -> select default window
    /// 6. Register 0xFE = 0xD0 (first byte), 0xD7 (second byte), 0xEF (third byte) -> store into NVM
    /// 7. Register 0x00 = 0x20 -> select default window
    /// 8. Register 0xFE = 0xA4 (first byte), 0x00 (second byte), 0x00 (third byte)
    /// 9. Register 0xFE = 0xD0 (first byte), 0x00 (second byte), 0x00 (third byte)
    /// Reading from controller register is as follows:
    /// 1. READ register value
    /// </summary>
    public class Vrm125Primarion
    {
        // progress bar update events
        public event _VRM_12_5_e_SetProgressBar e_SetProgressMax;
        public event _VRM_12_5_e_UpdateProgressBar e_UpdateProgressVal;
        public event _VRM_12_5_e_SendMessage e_SendMessage;     

        // Device address of VRM controller
        public byte DeviceAddr
        {
            get { return deviceAddr; }
            set { deviceAddr = value; }
        }

        // instance of power splitter interface
        public IList<IPowerSplitterInterface> PowerSplitterInterfaces { get; set; } 
        
        #region Private data memebers

        // max. no. of retries in case of failure
        private int MAX_RETRY = 5;

        private IList<IPowerSplitterInterface> powerSplitterInterfaces;

        // instance of controller
        private I2CInterface connector; // holds instance of physical layer connect
        private ISmbusInterface smbus;

        private byte deviceAddr; // device address of controller
        private bool unlocked;   // flag if unlocked or not

        /// <summary>
        /// Selects which of the three write and read paths below is used.
        /// </summary>
        private CONTROLLER_ACCESS controllerAccess; // mode of access to primarion controller

        // last error occured
        private Exception e;

        #endregion

        #region Constructors
       
        /// <summary>
        /// Empty constructor
        /// </summary>
        public Vrm125Primarion() 
        {
            powerSplitterInterfaces = null;
        }

        /// <summary>
        /// Primarion controller data access through USB-to-MUX or USB-to-TPS
        /// </summary>
        /// <param name="hif"></param>
        /// <param name="deviceAddr"></param>
        public Vrm125Primarion(CONTROLLER_ACCESS controllerAccess, IHostInterface hif, byte deviceAddr)
            : this()
        {
            // The host check runs before the access-mode check, so a missing host is reported
            // first.
            this.connector = null;
            this.deviceAddr = deviceAddr;
            this.controllerAccess = controllerAccess;
            if (HInterfaceFactory.CheckIfNullOrNone(hif))
            {
                throw new Exception("Host can not be null or empty function: Vrm125Primarion");
            }
            // The two USB_TO_I2C modes go through connector, which this overload leaves null.
            if (controllerAccess == CONTROLLER_ACCESS.USB_TO_I2C_SEC || controllerAccess == CONTROLLER_ACCESS.USB_TO_I2C_PRI)
            {
                throw new Exception("Use overload for: Vrm125Primarion function");
            }
            try
            {
                this.smbus = SmbusInterfaceFactory.OpenInterface(hif);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Primarion controller data access though the physical interface
        /// </summary>
        /// <param name="connector">physical connector</param>
        /// <param name="deviceAddr">device address</param> 
        public Vrm125Primarion(CONTROLLER_ACCESS controllerAccess, I2CInterface connector, byte deviceAddr)
            : this()
        {
            // smbus is not set here, and MCU_CARD_HW_BRIDGE_SECONDARY_BUS goes through smbus, so
            // that mode does not suit this overload.
            this.connector = connector;
            this.deviceAddr = deviceAddr;
            this.controllerAccess = controllerAccess;
        }
        #endregion


        #region Hardware control functions

        /// <summary>
        /// Power cycle of primarion controller through power splitter interface
        /// </summary>
        /// <param name="delayAfterPowerOffInSec"></param>
        /// <param name="delayAfterPowerOnInSec"></param>
        public void PerformPowerSpltterPowerCycle(int delayAfterPowerOffInSec, int delayAfterPowerOnInSec)
        {
            // Only the first interface is cycled. The delays are in seconds and are converted to
            // milliseconds for Sleep.
            PowerSplitterInterfaces = PowerSplitterInterfcaeControl.GetPowerSplitterInterfaces();
            if (PowerSplitterInterfaces == null || PowerSplitterInterfaces.Count == 0)
            {
                throw new Exception("Cannot open PowerSplitterInterfcae!");
            }
            PowerSplitterInterfaces[0].SetPowerOFF();
            System.Threading.Thread.Sleep(delayAfterPowerOffInSec * 1000);
            PowerSplitterInterfaces[0].SetPowerON();
            System.Threading.Thread.Sleep(delayAfterPowerOnInSec * 1000);
        }
        
        /// <summary>
        /// Write data to controller register
        /// </summary>
        /// <param name="data"></param>
        private void WriteControllerUsbToI2C(params byte[] data)
        {
            // Up to MAX_RETRY attempts are made. After the last failure, the last caught
            // exception, kept in e, is rethrown.
            for (int i = 0; i < MAX_RETRY; i++)
            {
                try
                {
                    connector.Write(deviceAddr, data);
                }
                catch (Exception ex)
                {
                    this.e = ex;
                    continue;
                }
                return;
            }
            throw this.e;
        }

        private void WriteControllerXdpPrimaryBus(params byte[] data)
        {
            // create command to controller
            const byte PRIMARION_ADDRESS = 0xF0;
            // The payload is framed as device address, payload length, then payload, and sent to
            // PRIMARION_ADDRESS. Example: FE D1 7C B3 becomes deviceAddr 04 FE D1 7C B3. The
            // length byte holds at most 255.
            byte[] command = new byte[data.Length + 2];
            command[0] = deviceAddr;
            command[1] = (byte)data.Length;
            Buffer.BlockCopy(data, 0, command, 2, data.Length);

            for (int i = 0; i < MAX_RETRY; i++)
            {
                try
                {
                    connector.Write(PRIMARION_ADDRESS, command);
                }
                catch (Exception ex)
                {
                    this.e = ex;
                    continue;
                }
                return;
            }
            throw this.e;
        }

        /// <summary>
        /// Write single register raw data to the controller
        /// </summary>
        /// <param name="data">raw data (first element should be address)</param>
        private void WriteControllerMcuCardHwBridgeSecondaryBus(params byte[] data)
        {
            for (int i = 0; i < MAX_RETRY; i++)
            {
                try
                {
                    smbus.BlockWrite(0xF0, deviceAddr, data);
                }
                catch (Exception ex)
                {
                    this.e = ex;
                    continue;
                }
                return;
            }
            throw this.e;
        }

        /// <summary>
        /// read single register from controller
        /// </summary>
        /// <param name="offset">offset to register (12 bits)</param>
        /// <returns>array of read data with first element as address</returns>
        private byte[] ReadControllerUsbToI2C(UInt16 offset)
        {
            // Reads two bytes from deviceAddr | 0x01, which sets the I2C read bit, so deviceAddr
            // is kept in 8-bit write form.
            byte[] data;
            for (int i = 0; i < MAX_RETRY; i++)
            {
                try
                {
                    connector.SendStop(false); // send stop
                    // Only offsets below 0x100 are accepted. A larger one throws inside the try,
                    // so it is retried MAX_RETRY times and then rethrown with the "Unsupported
                    // offset" message.
                    if (offset < 0x100)
                    {
                        // Memory address - 8 bit register
                        data = new byte[1] { (byte)(offset & 0xFF) };
                    }
                    else
                    {
                        throw new Exception(String.Format("Unsupported offset {0:x4}",offset));
                    }
                    // read data
                    return connector.ReadBuffer((byte)(deviceAddr | 0x01), 0x0002, data);
                }
                catch (Exception ex)
                {
                    this.e = ex;
                }
            }
            throw this.e;
        }

        /// <summary>
        /// read single register from controller
        /// </summary>
        /// <param name="offset">offset to register (12 bits)</param>
        /// <returns>array of read data with first element as address</returns>
        private byte[] ReadControllerXdpPrimaryBus(UInt16 offset)
        {
            // The request is deviceAddr, 0x11 and the offset's low byte, sent to
            // PRIMARION_ADDRESS. Offsets of 0x100 and up are retried and rethrown as in
            // ReadControllerUsbToI2C.
            byte[] readData = null;
            const byte PRIMARION_ADDRESS = 0xF1;
            byte[] data = new byte[3];
            for (int i = 0; i < MAX_RETRY; i++)
            {
                try
                {
                    connector.SendStop(false); // send stop
                    if (offset < 0x100)
                    {
                        // Memory address - 8 bit register
                        data[0] = deviceAddr;
                        data[1] = 0x11;
                        data[2] = (byte)(offset & 0xFF);

                        readData = connector.ReadBuffer(PRIMARION_ADDRESS, 0x0002, data);

                        // If the reply echoes deviceAddr and 0x11, the same request is read again
                        // and that second reply is returned. Any other reply is returned
                        // unchanged.
                        if (readData[0] == deviceAddr && readData[1] == 0x11)
                        {
                            // read actual data
                            readData = connector.ReadBuffer(PRIMARION_ADDRESS, 0x0002, data);
                            return readData;
                        }
                        else
                        {
                            return readData;
                        }
                    }
                    else
                    {
                        throw new Exception(String.Format("Unsupported offset {0:x4}", offset));
                    }
                }
                catch (Exception ex)
                {
                    this.e = ex;
                }
            }
            throw this.e;
        }

        /// <summary>
        /// read single register from controller
        /// </summary>
        /// <param name="offset">offset to register (12 bits)</param>
        /// <returns>array of read data with first element as address</returns>
        private byte[] ReadControllerMcuCardHwBridgeSecondaryBus(UInt16 offset)
        {
            // There is no range check. Only the low byte of offset is sent, so 0x1234 reads
            // register 0x34.
            byte[] data;
            int i;
            for (i = 0; i < MAX_RETRY; i++)
            {
                try
                {
                    
                    // read data
                    // first byte is filler byte, second is address byte
                    data = this.smbus.Process(0xF0, deviceAddr, 0x11, (byte)(offset & 0xFF));
                    
                }
                catch (Exception ex)
                {
                    this.e = ex;
                    continue;
                }
                return data;
            }
            throw this.e;
        }

        #endregion
        #region Read/Write controller register wrapper functions
        /// <summary>
        /// Write data on controller register on behalf of client
        /// </summary>
        /// <param name="data">raw data (address should be present on 1st place)</param>
        private void WriteControllerRegister(params byte[] data)
        {
            try
            {
                // Access modes other than these three write nothing and raise no error.
                switch (controllerAccess)
                {
                    case CONTROLLER_ACCESS.MCU_CARD_HW_BRIDGE_SECONDARY_BUS:
                        WriteControllerMcuCardHwBridgeSecondaryBus(data);
                        break;

                    case CONTROLLER_ACCESS.USB_TO_I2C_SEC:
                        WriteControllerUsbToI2C(data);
                        break;
                    case CONTROLLER_ACCESS.USB_TO_I2C_PRI:
                        WriteControllerXdpPrimaryBus(data);
                        break;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Read register from Primarion controller
        /// </summary>
        /// <param name="offset">12-bit register offset</param>
        /// <returns>Register data as BitsData</returns>
        private BitsData ReadControllerRegister(UInt16 offset)
        {
            byte[] readData = new byte[2];
            BitsData data;
            try
            {
                // For any other mode, readData stays two zero bytes, and that is what BitsData
                // wraps.
                switch (controllerAccess)
                {
                    case CONTROLLER_ACCESS.MCU_CARD_HW_BRIDGE_SECONDARY_BUS:
                        readData = ReadControllerMcuCardHwBridgeSecondaryBus(offset);
                        break;
                    case CONTROLLER_ACCESS.USB_TO_I2C_SEC:
                        readData = ReadControllerUsbToI2C(offset);
                        break;
                    case CONTROLLER_ACCESS.USB_TO_I2C_PRI:
                        readData = ReadControllerXdpPrimaryBus(offset);
                        break;
                }
                data = new BitsData(readData);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return data;
        }
        #endregion        

        #region Public functions

        /// <summary>
        /// Prepares vr controller for writing data
        /// </summary>
        public void Unlock()
        {
            // Returns at once when already unlocked, so repeat calls send nothing.
            if (unlocked)
            {
                return;
            }
            // first write access 1st
            for (int i = 0; i < this.MAX_RETRY; i++)
            {
                // A failed attempt repeats the whole sequence from the window select. unlocked is
                // set only after all three writes succeed.
                try
                {
                	// select default window first before writing  
                    byte[] data1 = new byte[2];
                    data1[0] = 0x00;
                    data1[1] = 0x20;
                    this.WriteControllerRegister(data1);
                    // unlock 1st
                    this.WriteControllerRegister(0xFE, 0xD1, 0x7C, 0xB3);
                    // unlock 2nd
                    this.WriteControllerRegister(0xFE, 0xCF, 0xB2, 0x8A);
                }
                catch (Exception ex)
                {
                    this.e = ex;
                    continue;
                }
                unlocked = true;
                return;
            }
            // if here then failed
            throw this.e;
        }

        /// <summary>
        /// Loads data to controller NVM
        /// </summary>
        public void LoadToNvm()
        {
            // Does nothing unless Unlock has succeeded since the last store.
            if (!unlocked) return;
            for (int i = 0; i < this.MAX_RETRY; i++)
            {
                try
                {
                    // select default window first before writing  
                    byte[] data = new byte[2];
                    data[0] = 0x00;
                    data[1] = 0x20;
                    this.WriteControllerRegister(data);
                    // store into controller NVM
                    this.WriteControllerRegister(0xFE, 0xD0, 0xD7, 0xEF);
                    // select default window first before writing 
                    data = new byte[2];
                    data[0] = 0x00;
                    data[1] = 0x20;
                    this.WriteControllerRegister(data);
                    // write status register bits
                    byte[] bytes = new byte[4];
                    bytes[0] = 0xFE;
                    bytes[1] = 0xA4;
                    bytes[2] = 0x00;
                    this.WriteControllerRegister(bytes);
                    // Restore Default
                    bytes = new byte[4];
                    bytes[0] = 0xFE;
                    bytes[1] = 0xD0;
                    this.WriteControllerRegister(bytes);
                }
                catch (Exception ex)
                {
                    this.e = ex;
                    continue;
                }
                // With the flag cleared, the next write needs Unlock again.
                unlocked = false;
                return;
            }
            // if here then failed
            throw this.e;
        }        

        /// <summary>
        /// Write data to one register
        /// </summary>
        /// <param name="offset">12-bit address</param>
        /// <param name="data">Data to write in BitsData format</param>
        public void WriteRegister(UInt16 offset, BitsData data)
        {
            try
            {
                // Throws unless Unlock has run since the last LoadToNvm.
                if (!unlocked)
                {
                    throw new Exception("Call ' Unlock' function before writing to any register! Finally call 'LoadToNvm' function");
                }
                // Offsets of 0x100 and up are skipped with no write and no error.
                if (offset < 0x100)
                {
                    // create bytes to write
                    byte[] bytes = new byte[data.SizeInBytes + 1];
                    // The frame is the offset byte followed by data.SizeInBytes bytes of
                    // data.Data. Offset 0x2A with data 34 12 sends 2A 34 12.
                    bytes[0] = (byte)offset;
                    // copy bytes
                    for (int i = 1, j = 0; i < bytes.Length; ++i, ++j)
                    {
                        bytes[i] = data.Data[j];
                    }
                    // write to register
                    this.WriteControllerRegister(bytes);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Writes value read from EEprom image onto controller register
        /// </summary>
        /// <param name="data"></param>
        public void WriteRegisters(List<VrmOffsetData> offsetData)
        {
            // Runs Unlock, every write, then LoadToNvm. If a write throws, LoadToNvm is skipped
            // and unlocked stays set, so the next call skips Unlock.
            try
            {
                if (e_SetProgressMax != null) e_SetProgressMax(offsetData.Count);
                Unlock();
                for (int i = 0; i < offsetData.Count; ++i)
                {
                    // Progress is raised on every other index, then once with Count at the end.
                    if ((i % 2) == 0)
                    {
                        if (e_UpdateProgressVal != null) e_UpdateProgressVal(i);
                    }
                    WriteRegister(offsetData[i].Offset, offsetData[i].Data);
                }
                if (e_UpdateProgressVal != null) e_UpdateProgressVal(offsetData.Count);
                // store NVM here
                LoadToNvm();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Writes value read from EEprom file onto controller register
        /// </summary>
        /// <param name="data"></param>
        public void WriteRegisters(List<UInt16> offsets, List<BitsData> dataList)
        {
            try
            {
                if (e_SetProgressMax != null) e_SetProgressMax(dataList.Count);
                Unlock();
                // The count comes from dataList, so offsets needs at least as many entries.
                for (int i = 0; i < dataList.Count; ++i)
                {
                    if ((i % 2) == 0)
                    {
                        if (e_UpdateProgressVal != null) e_UpdateProgressVal(i);
                    }
                    WriteRegister(offsets[i], dataList[i]);
                }
                if (e_UpdateProgressVal != null) e_UpdateProgressVal(dataList.Count);
                // store NVM here
                LoadToNvm();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Read single register 
        /// </summary>
        /// <param name="offset">register address (12 bits only)</param>
        public BitsData ReadRegister(UInt16 offset)
        {
            try
            {                 
                // Reading needs no Unlock.
                return ReadControllerRegister(offset);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Reads above specified registers from controller
        /// </summary>
        /// <param name="offsets"></param>
        /// <returns></returns>
        public List<BitsData> ReadRegisters(List<UInt16> offsets)
        {
            List<BitsData> dataList = new List<BitsData>();
            try
            {
                if (e_SetProgressMax != null) e_SetProgressMax(offsets.Count);
                for (int i = 0; i < offsets.Count; ++i)
                {
                    if ((i % 2) == 0)
                    {
                        if (e_UpdateProgressVal != null) e_UpdateProgressVal(i);                        
                    }
                    // A failing read throws out of the loop and the partial list is dropped.
                    dataList.Add(ReadRegister(offsets[i]));
                }
                if (e_UpdateProgressVal != null) e_UpdateProgressVal(offsets.Count);
                return dataList;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Reads above specified registers from controller
        /// </summary>
        /// <param name="offsets"></param>
        /// <returns></returns>
        public List<BitsData> ReadRegisters(List<VrmOffsetData> offsetData)
        {
            List<BitsData> dataList = new List<BitsData>();
            try
            {
                if (e_SetProgressMax != null) e_SetProgressMax(offsetData.Count);
                for (int i = 0; i < offsetData.Count; ++i)
                {
                    if ((i % 2) == 0)
                    {
                        if (e_UpdateProgressVal != null) e_UpdateProgressVal(i);
                    }
                    dataList.Add(ReadRegister(offsetData[i].Offset));
                }
                if (e_UpdateProgressVal != null) e_UpdateProgressVal(offsetData.Count);
                return dataList;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion

    }
}
