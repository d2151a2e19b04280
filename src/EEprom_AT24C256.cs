namespace Intel.GALDETRO.Hardware.EEproms
{
    using Intel.GALDETRO.Common.Data;
    using Intel.GALDETRO.Services.HostInterface;
    using Intel.GALDETRO.Services.I2C;
    using Intel.GALDETRO.Services.Smbus;
    using System.Threading;
    using tutilities;

    /// <summary>
    /// Provides an EEprom AT24C256 access and controls functionality via I2C/Smbus interface.
    /// </summary>
    public class EEprom_AT24C256 : BaseEEprom, IEEpromInterface
    {
        /// <summary>
        /// Device address.
        /// </summary>
        private readonly byte deviceAddress;
        /// <summary>
        /// Host Interface.
        /// </summary>
        private IHostInterface hif;
        /// <summary>
        /// Smbus Interface.
        /// </summary>
        private ISmbusInterface smbusInterfcae;
        /// <summary>
        /// At24C256 Access Type.
        /// </summary>
        private AT24C256_AcessType accessType;

        /// <summary>
        /// I2c Connector.
        /// </summary>
        private I2CInterface connector;

        /// <summary>
        /// Params.
        /// </summary>
        private byte[] _params;

        public event SetProgressBar e_SetProgressMax;

        public event UpdateProgressBar e_UpdateProgressVal;

        public event SendMessage e_SendMessage;

        /// <summary>
        /// Initializes a new instance of the <see cref="EEprom_AT24C256"/> class.
        /// </summary>
        private EEprom_AT24C256(byte deviceAddress)
        {
            this.deviceAddress = deviceAddress;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EEprom_AT24C256"/> class.
        /// </summary>
        /// <param name="deviceAddress">
        /// device Address.
        /// </param>
        /// <param name="connector">
        /// I2C Connector.
        /// </param>
        public EEprom_AT24C256(byte deviceAddress, I2CInterface connector)
            : this(deviceAddress)
        {
            this.connector = connector;
            this.accessType = AT24C256_AcessType.I2C;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EEprom_AT24C256"/> class.
        /// </summary>
        /// <param name="accessType">
        /// accessType type.
        /// </param>
        /// <param name="deviceAddress">
        /// deviceAddress.
        /// </param>
        /// <param name="hif">
        /// HostInterface.
        /// </param>
        public EEprom_AT24C256(AT24C256_AcessType accessType, byte deviceAddress, IHostInterface hif)
            : this(deviceAddress)
        {
            // NONE is rejected here because no read or write path handles it.
            if (accessType == AT24C256_AcessType.NONE)
            {
                throw new System.Exception("Wrong type was selected!");
            }

            this.hif = hif;
            this.accessType = accessType;
            // The SMBus interface is opened from hif during construction. UnInit closes it.
            this.SmbInit();
        }

        /// <summary>
        /// Eeprom write by Offset.
        /// </summary>
        /// <param name="connector">
        /// I2C Connector.
        /// </param>
        /// <param name="baseAddress">
        /// Device base address.
        /// </param>
        /// <param name="data">
        /// data to write.
        /// </param>
        /// <param name="offset">
        /// offset to write.
        /// </param>
        /// <param name="size">
        /// Byte Size.
        /// </param>
        public static void EepromWriteByOffset(I2CInterface connector, byte baseAddress, uint data, uint offset, byte size)
        {
            // The first two bytes hold the offset, and the next size bytes are taken from the
            // start of the converted uint. This overload does no page splitting, so offset plus
            // size should stay within one 64-byte page, or the write wraps inside the page.
            byte[] wrBuffer = new byte[size + 2];
            try
            {
                // Only the low 16 bits of offset are sent, high byte first. Example: 0x1234
                // becomes {0x12, 0x34}, and 0x12345 becomes {0x23, 0x45}.
                wrBuffer[0] = (byte)((offset & 0xFF00) >> 8);
                wrBuffer[1] = (byte)((offset & 0xFF));
                System.Buffer.BlockCopy(Converter.UInt32ToByteArray(data), 0, wrBuffer, 2, size);
                connector.Write(baseAddress, wrBuffer);
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Eeprom write by ofssset.
        /// </summary>
        /// <param name="connector">
        /// I2C Connector.
        /// </param>
        /// <param name="baseAddress">
        /// Device base address.
        /// </param>
        /// <param name="data">
        /// data to write.
        /// </param>
        /// <param name="offset">
        /// offset to write.
        /// </param>
        public static void EepromWriteByOffset(I2CInterface connector, byte baseAddress, byte[] data, uint offset)
        {
            // The whole of data follows the two offset bytes in one write, so it must fit inside
            // the page that offset falls in.
            byte[] wrBuffer = new byte[data.Length + 2];
            try
            {
                wrBuffer[0] = (byte)((offset & 0xFF00) >> 8);
                wrBuffer[1] = (byte)((offset & 0xFF));
                System.Buffer.BlockCopy(data, 0, wrBuffer, 2, data.Length);
                connector.Write(baseAddress, wrBuffer);
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Eeprom write by offset.
        /// </summary>
        /// <param name="connector">
        /// I2C Connector.
        /// </param>
        /// <param name="baseAddress">
        /// Device base address.
        /// </param>
        /// <param name="data">
        /// data to write.
        /// </param>
        /// <param name="offset">
        /// Offset to write.
        /// </param>
        /// <param name="size">
        /// Descibe byte size.
        /// </param>
        public static void EepromWriteByOffset(I2CInterface connector, byte baseAddress, byte[] data, uint offset, byte size)
        {
            // size bytes are taken from the start of data, and BlockCopy throws if data holds
            // fewer. As with the other static writes, nothing is split at a page boundary.
            byte[] wrBuffer = new byte[size + 2];
            try
            {
                wrBuffer[0] = (byte)((offset & 0xFF00) >> 8);
                wrBuffer[1] = (byte)((offset & 0xFF));
                System.Buffer.BlockCopy(data, 0, wrBuffer, 2, size);
                connector.Write(baseAddress, wrBuffer);
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Eeprom read by offset.
        /// </summary>
        /// <param name="connector">
        /// I2C Connector.
        /// </param>
        /// <param name="baseAddress">
        /// Device base address.
        /// </param>
        /// <param name="offset">
        /// Offset to rear.
        /// </param>
        /// <param name="size">
        /// Byte size.
        /// </param>
        /// <returns>
        /// Data.
        /// </returns>
        public static uint EepromReadByOffsetUInt32(I2CInterface connector, byte baseAddress, uint offset, byte size)
        {
            byte[] wrBuffer = new byte[2];

            try
            {
                wrBuffer[0] = (byte)((offset & 0xFF00) >> 8);
                wrBuffer[1] = (byte)((offset & 0xFF));
                connector._SetDelayAfterOffsetWrite(10);
                byte[] rdBuffer = connector.ReadBuffer(baseAddress, size, wrBuffer);
                return Converter.ByteArrayToUInt32(rdBuffer);
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Eeprom read by offset.
        /// </summary>
        /// <param name="connector">
        /// I2C Connector.
        /// </param>
        /// <param name="baseAddress">
        /// Device base address.
        /// </param>
        /// <param name="offset">
        /// Offset to rear.
        /// </param>
        /// <param name="size">
        /// Byte size.
        /// </param>
        /// <returns>
        /// Data.
        /// </returns>
        public static byte[] EepromReadByOffsetBuffer(I2CInterface connector, byte baseAddress, uint offset, byte size)
        {
            byte[] wrBuffer = new byte[2];

            try
            {
                wrBuffer[0] = (byte)((offset & 0xFF00) >> 8);
                wrBuffer[1] = (byte)((offset & 0xFF));
                connector._SetDelayAfterOffsetWrite(10);
                return connector.ReadBuffer(baseAddress, size, wrBuffer);
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Read bits data.
        /// </summary>
        /// <param name="offset">
        /// Offset to read.
        /// </param>
        /// <param name="size">
        /// Size of data.
        /// </param>
        /// <returns>
        /// Bits data.
        /// </returns>
        public BitsData Read(uint offset, int size)
        {
            byte[] readBuffer = this.ReadBuffer(offset, size);
            return new BitsData(readBuffer);
        }

        /// <summary>
        /// Write bits data.
        /// </summary>
        /// <param name="offset">
        /// Offset to write.
        /// </param>
        /// <param name="data">
        /// Data to write.
        /// </param>
        public void Write(uint offset, BitsData data)
        {
            // The whole of data.Data is written from offset, with page splitting applying on I2C.
            WriteBuffer(offset, data.Data, 0, data.Data.Length);
        }

        /// <summary>
        /// Read Buffer.
        /// </summary>
        /// <param name="offset">
        /// Offset to read.
        /// </param>
        /// <param name="size">
        /// Size of data to read.
        /// </param>
        /// <returns>
        /// Data.
        /// </returns>
        public byte[] ReadBuffer(uint offset, int size)
        {
            byte[] buffer = null;

            switch (this.accessType)
            {
                case AT24C256_AcessType.I2C:
                    byte[] wrBuffer = this.OffseToByteBuffer(offset);
                    buffer = this.connector.ReadBuffer(this.deviceAddress, size, wrBuffer);
                    break;

                case AT24C256_AcessType.PRIMARY_SMBUS:
                    buffer = this.ReadPrimarySmbus(offset, size);
                    break;
                case AT24C256_AcessType.SMBUS_SEC_MCUCARD_PROXY:
                    buffer = this.ReadEEpromProxyMode(offset, size);
                    break;
            }

            // This is null for any access type not handled above.
            return buffer;
        }

        /// <summary>
        /// Read uint Buffer.
        /// </summary>
        /// <param name="offset">
        /// Offset to read.
        /// </param>
        /// <param name="size">
        /// Size of data to read.
        /// </param>
        /// <returns>
        /// Data.
        /// </returns>
        public uint[] ReadUintBuffer(uint offset, int size)
        {
            // size counts uint values, not bytes, and each value is a separate 4-byte read.
            // Example: offset 0x10 and size 3 read 0x10, 0x14 and 0x18.
            uint[] buffer = new uint[size];

            for (int i = 0; i < size; i++)
            {
                buffer[i] = ReadUint(offset);
                offset += 4;
            }

            return buffer;
        }

        /// <summary>
        /// Read uint.
        /// </summary>
        /// <param name="offset">
        /// Offset to read.
        /// </param>
        /// <returns>
        /// Data.
        /// </returns>
        public uint ReadUint(uint offset)
        {
            byte[] wrBuffer = new byte[2];
            byte[] rdBuffer = null;
            switch (this.accessType)
            {
                case AT24C256_AcessType.I2C:
                    wrBuffer[0] = (byte)((offset & 0xFF00) >> 8);
                    wrBuffer[1] = (byte)((offset & 0xFF));
                    rdBuffer = this.connector.ReadBuffer(this.deviceAddress, 4, wrBuffer);
                    break;
                case AT24C256_AcessType.PRIMARY_SMBUS:
                case AT24C256_AcessType.SMBUS_SEC_MCUCARD_PROXY:
                    rdBuffer = ReadBuffer(offset, 4);
                    break;
            }
            // The bytes are decoded in BitConverter's native order, which matches the order
            // WriteUint stores. For an access type not listed here, rdBuffer stays null and
            // ToUInt32 throws.
            return System.BitConverter.ToUInt32(rdBuffer, 0);
        }

        /// <summary>
        /// Read ulong.
        /// </summary>
        /// <param name="offset">
        /// Offset to read.
        /// </param>
        /// <returns>
        /// Data.
        /// </returns>
        public ulong ReadUlong(uint offset)
        {
            byte[] wrBuffer = new byte[2];
            byte[] rdBuffer = null;
            switch (this.accessType)
            {
                case AT24C256_AcessType.I2C:
                    wrBuffer[0] = (byte)((offset & 0xFF00) >> 8);
                    wrBuffer[1] = (byte)((offset & 0xFF));
                    rdBuffer = this.connector.ReadBuffer(this.deviceAddress, 8, wrBuffer);
                    break;
                case AT24C256_AcessType.PRIMARY_SMBUS:
                case AT24C256_AcessType.SMBUS_SEC_MCUCARD_PROXY:
                    rdBuffer = ReadBuffer(offset, 8);
                    break;
            }
            return System.BitConverter.ToUInt64(rdBuffer, 0);
        }

        private byte[] OffseToByteBuffer(uint offset)
        {
            // High byte first, low 16 bits only, matching the two-byte address the device expects.
            return new byte[2] 
            {
                (byte)((offset & 0xFF00) >> 8), (byte)((offset & 0xFF))
            };
        }

        private byte[] ReadEEpromProxyMode(uint offset, int len)
        {
            byte[] _readBytes = null;
            byte[] retBytes = null;
            byte[] memOffset = null;

            int cnt = 0;
            int max_retry_cnt = 2;

            memOffset = OffseToByteBuffer(offset);

            if (this._params == null || this._params.Length != 4)
            {
                throw new System.Exception("Number of params is incorrect! Use 'SetParameters(params byte[] _params)' function to set 4 bytes data for SMBUS_SEC_MCUCARD_PROXY method!");
            }

            // The request is tried at most three times: cnt is tested after each pass, so a break
            // leaves cnt at 0, 1 or 2, and three failed passes leave it at 3. Only bytes 0 to 2 of
            // _params go out in the request, but exactly four are still required above.
            do
            {
                //read BMC reply_ status from mcu_card proxy
                _readBytes = this.smbusInterfcae.BlockProcess(
                    this.deviceAddress,
                    this._params[0],
                    new byte[] {this._params[1], this._params[2], 3, memOffset[0], memOffset[1], (byte)len});

                // A status of 1 in the first reply does not hold the data. The byte after it is
                // sent back with command 0x0B, and that second reply replaces _readBytes before
                // the status is checked again.
                if (_readBytes[1] == 1)
                {
                    _readBytes = this.smbusInterfcae.BlockProcess(this.deviceAddress, 0x0B, new byte[] { _readBytes[2] });
                }

                if (_readBytes[1] == 0)
                {
                    break;
                }
            }
            while (cnt++ < max_retry_cnt);

            // cnt passes max_retry_cnt only when no pass saw status 0. In that case _readBytes
            // holds the reply from the last pass.
            if (cnt > max_retry_cnt)
            {
                if (_readBytes[1] == 2)
                {
                    throw new System.Exception("Packet mastered on the SMBus by the MCU was NACKed earlier than expected");
                }
                else
                {
                    throw new System.Exception(string.Format("Can not read data from EEprom: AT24C256 ,SMBUS_SEC_MCUCARD_PROXY mode, status = {0:x2}", _readBytes[1]));
                }
            }
            else
            {
                // The reply starts with two bytes, the second being the status, so the payload
                // begins at index 2. The returned length comes from the reply, not from len.
                retBytes = new byte[_readBytes.Length - 2];
                System.Buffer.BlockCopy(_readBytes, 2, retBytes, 0, retBytes.Length);
                return retBytes;
            }
        }

        private byte[] ReadPrimarySmbus(uint offset, int len)
        {
            byte[] memOffset = null;
            byte[] retBytes = null;

            memOffset = OffseToByteBuffer(offset);

            // Writing the two offset bytes with no data sets the device's address pointer. Each
            // ByteR after it is a separate one-byte read from that pointer, which the EEPROM
            // advances after every byte, so len bytes cost len transactions.
            this.smbusInterfcae.ByteDataW(this.deviceAddress, memOffset[0], memOffset[1]);
            
            retBytes = new byte[len];

            for (int i = 0; i < len; i++)
            {
                retBytes[i] = this.smbusInterfcae.ByteR(this.deviceAddress);
            }

            return retBytes;
        }

        /// <summary>
        /// Read Byte.
        /// </summary>
        /// <param name="offset">
        /// Offset to read.
        /// </param>
        /// <returns>
        /// Byte.
        /// </returns>
        public byte ReadByte(uint offset)
        {
            byte[] buffer;
            byte data = 0;
            byte[] memOffset = this.OffseToByteBuffer(offset);

            switch (this.accessType)
            {
                case AT24C256_AcessType.I2C:
                    buffer = this.connector.ReadBuffer(deviceAddress, 1, memOffset);
                    data = buffer[0];
                    break;
                case AT24C256_AcessType.SMBUS_SEC_MCUCARD_PROXY:
                    data = ReadEEpromProxyMode(offset, 1)[0];
                    break;
                case AT24C256_AcessType.PRIMARY_SMBUS:
                    data = ReadPrimarySmbus(offset, 1)[0];
                    break;
            }

            // This stays 0 for an access type not handled above.
            return data;
        }

        /// <summary>
        /// Write byte.
        /// </summary>
        /// <param name="offset">
        /// Offset to write.
        /// </param>
        /// <param name="data">
        /// Data to Write.
        /// </param>
        public void WriteByte(uint offset, byte data)
        {
            int attempts = 10;
            byte[] memOffset = OffseToByteBuffer(offset);
            byte[] writeBuffer;
            switch (this.accessType)
            {
                case AT24C256_AcessType.I2C:
                    writeBuffer = new byte[3];
                    System.Buffer.BlockCopy(memOffset, 0, writeBuffer, 0, memOffset.Length);
                    writeBuffer[2] = data;
                    this.connector.Write(this.deviceAddress, writeBuffer);
                    break;
                case AT24C256_AcessType.SMBUS_SEC_MCUCARD_PROXY:
                    // Proxy access needs SetParameters to have stored exactly four bytes. Bytes 0
                    // to 2 address the proxy request.
                    if (this._params == null || this._params.Length != 4)
                    {
                        throw new System.Exception("Number of params is incorrect! Use 'SetParameters(params byte[] _params)' function to set 4 bytes data for SMBUS_SEC_MCUCARD_PROXY method!");
                    }

                    // Any exception counts as a failed attempt, including a non-zero status from
                    // the second reply. The first nine are swallowed after a 5 ms pause, and the
                    // tenth is rethrown.
                    for (int i = 0; i < attempts; i++)
                    {
                        try
                        {
                            byte[] retBytes = this.smbusInterfcae.BlockProcess(
                                this.deviceAddress,
                                _params[0],
                                new byte[] { _params[1], _params[2], 4, memOffset[0], memOffset[1], data, 0 });

                            retBytes = this.smbusInterfcae.BlockProcess(this.deviceAddress, 0x0B, new byte[] { retBytes[2] });

                            if (retBytes[1] != 0)
                            {
                                throw new System.Exception("Can not write to EEprom AT24C256 method: SMBUS_SEC_MCUCARD_PROXY");
                            }
                            else
                            {
                                break;
                            }
                        }
                        catch (System.Exception e)
                        {
                            Thread.Sleep(5);                            
                            if (i == attempts - 1)
                            {
                                throw e;
                            }
                        }
                    }

                    break;
                case AT24C256_AcessType.PRIMARY_SMBUS:
                    // This sends the offset high byte as the command and the low offset byte and
                    // the data as the word. That puts the same three bytes on the bus as the I2C
                    // path's byte write.
                    this.smbusInterfcae.WordDataW(this.deviceAddress, memOffset[0], memOffset[1], data);
                    // The pause gives the device time to finish its internal write cycle before
                    // the next access. An access made during that cycle can be NACKed.
                    Thread.Sleep(4);
                    break;
            }
        }

        /// <summary>
        /// WriteUint.
        /// </summary>
        /// <param name="offset">
        /// Offset to write.
        /// </param>
        /// <param name="data">
        /// Data to Write.
        /// </param>
        public void WriteUint(uint offset, uint data)
        {
            try
            {
                byte[] memOffset = OffseToByteBuffer(offset);
                switch (this.accessType)
                {
                    case AT24C256_AcessType.I2C:
                        byte[] wrBuffer = new byte[memOffset.Length + sizeof(uint)];
                        System.Buffer.BlockCopy(memOffset, 0, wrBuffer, 0, memOffset.Length);
                        System.Buffer.BlockCopy(System.BitConverter.GetBytes(data), 0, wrBuffer, 2, sizeof(uint));
                        // wrBuffer holds the offset in its first two bytes, but only the four data
                        // bytes from index 2 are passed on. WriteBuffer builds its own offset
                        // header and splits at the page boundary. The bytes follow BitConverter's
                        // native order, the same order ReadUint decodes.
                        this.WriteBuffer(offset, wrBuffer, 2, sizeof(uint));
                        break;
                    case AT24C256_AcessType.SMBUS_SEC_MCUCARD_PROXY:
                        foreach (byte val in System.BitConverter.GetBytes(data))
                        {
                            // Proxy and primary SMBus writes go one byte at a time, so a uint
                            // costs four WriteByte calls, each with its own retries or delay.
                            WriteByte(offset++, val);
                        }
                        break;
                    case AT24C256_AcessType.PRIMARY_SMBUS:
                        byte[] _data = System.BitConverter.GetBytes(data);
                        for (int i = 0; i < 4; i++)
                        {
                            WriteByte((uint)(offset + i), _data[i]);
                        }
                        break;
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Write Buffer.
        /// </summary>
        /// <param name="offset">
        /// Offset to write.
        /// </param>
        /// <param name="buffer">
        /// Buffer to write.
        /// </param>
        /// <param name="startIndex">
        /// Start Index.
        /// </param>
        /// <param name="size">
        /// Size of Data.
        /// </param>
        public void WriteBuffer(uint offset, byte[] buffer, int startIndex, int size)
        {
            byte[] memOffset = OffseToByteBuffer(offset);
            switch (this.accessType)
            {
                case AT24C256_AcessType.I2C:
                    // A page write wraps within its 64-byte page: the bytes past this page go in a write of their own.
                    int chunk = System.Math.Min(size, 64 - (int)(offset % 64));
                    memOffset[0] = (byte)((offset & 0xFF00) >> 8);
                    memOffset[1] = (byte)((offset & 0xFF));
                    byte[] wrBuffer = new byte[memOffset.Length + chunk];
                    System.Buffer.BlockCopy(memOffset, 0, wrBuffer, 0, memOffset.Length);
                    System.Buffer.BlockCopy(buffer, startIndex, wrBuffer, 2, chunk);
                    this.connector.Write(this.deviceAddress, wrBuffer);
                    // The rest of the data starts on the next page boundary, after a pause for the
                    // previous page write to complete. Example: offset 100 and size 50 give a
                    // first chunk of 28 bytes (64 - 36), then a recursive call at offset 128 for
                    // the remaining 22.
                    if (size > chunk)
                    {
                        Thread.Sleep(5);
                        this.WriteBuffer(offset + (uint)chunk, buffer, startIndex + chunk, size - chunk);
                    }
                    break;
                case AT24C256_AcessType.SMBUS_SEC_MCUCARD_PROXY:
                    for (int i = startIndex; i < startIndex + size; i++)
                    {
                        WriteByte(offset++, buffer[i]);
                    }
                    break;
                case AT24C256_AcessType.PRIMARY_SMBUS:
                    for (int i = startIndex; i < startIndex + size; i++)
                    {
                        WriteByte(offset++, buffer[i]);
                    }
                    break;
            }
        }

        /// <summary>
        /// Burn Eeprom.
        /// </summary>
        /// <param name="path">
        /// file path.
        /// </param>
        public override void BurnEEprom(string path)
        {
            System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            byte[] array;
            int progressStep = 10;
            try
            {
                array = new byte[fs.Length];
                fs.Read(array, 0, (int)fs.Length);
                if (fs != null)
                {
                    fs.Close();
                }

                if (this.e_SendMessage != null)
                {
                    this.e_SendMessage("Starting program EEPROM AT242C56");
                }

                if (this.e_SetProgressMax != null)
                {
                    // Progress runs in units of ten bytes. Example: a 1000-byte file sets a
                    // maximum of 100, reports 0 to 99 at offsets 0, 10 and so on up to 990, then
                    // reports 100. A file under 10 bytes gives a maximum of 0.
                    this.e_SetProgressMax(array.Length / progressStep);
                }

                // The image is written from offset 0, one byte per call on every access type. The
                // 5 ms pause after each byte comes on top of any delay or retry inside WriteByte.
                for (int offset = 0; offset < array.Length; offset++)
                {
                    if ((offset % progressStep == 0) && (this.e_UpdateProgressVal != null))
                    {
                        this.e_UpdateProgressVal(offset / progressStep);
                    }

                    WriteByte((uint)offset, array[offset]);
                    Thread.Sleep(5);
                }

                if (this.e_UpdateProgressVal != null)
                {
                    this.e_UpdateProgressVal(array.Length / progressStep);
                }

                if (this.e_SendMessage != null)
                {
                    this.e_SendMessage("Verification");
                }

                if (this.e_SetProgressMax != null)
                {
                    // The maximum is set again so the bar restarts from 0 for the read-back pass.
                    this.e_SetProgressMax(array.Length / progressStep);
                }

                byte data = 0;
                for (int offset = 0; offset < array.Length; offset++)
                {
                    if ((offset % progressStep == 0) && (this.e_UpdateProgressVal != null))
                    {
                        this.e_UpdateProgressVal(offset / progressStep);
                    }

                    // Each byte is read back individually and compared. The first mismatch throws
                    // with its address, so later bytes are not checked.
                    data = this.ReadByte((uint)offset);
                    if (data != array[offset])
                    {
                        throw new System.Exception(string.Format("Verification failed: Address: {0:x8} ,Expected data: {1:x8} ,Read data {2:x8} ", offset, array[offset], data));
                    }
                }

                if (this.e_SendMessage != null)
                {
                    this.e_SendMessage("Verification PASSED!");
                }

                if (this.e_UpdateProgressVal != null)
                {
                    this.e_UpdateProgressVal((array.Length / progressStep));
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Initializes Smbus Interface.
        /// </summary>
        public void SmbInit()
        {
            this.smbusInterfcae = SmbusInterfaceFactory.OpenInterface(this.hif);
        }

        /// <summary>
        /// Uninitialized Smbus Interface.
        /// </summary>
        public void SmbUnInit()
        {
            SmbusInterfaceFactory.CloseInterface(this.smbusInterfcae);
        }

        /// <summary>
        /// Initialized.
        /// </summary>
        /// <returns>
        /// true, if succeeds false otherwise.
        /// </returns>
        public bool Init()
        {
            return true;
        }

        /// <summary>
        /// Unitialized.
        /// </summary>
        public void UnInit()
        {
            this.SmbUnInit();
        }

        /// <summary>
        /// Set parameters.
        /// </summary>
        /// <param name="_params">
        /// parameters.
        /// </param>
        public void SetParameters(params uint[] _params)
        {
        }

        /// <summary>
        ///  Set parameters.
        /// </summary>
        /// <param name="_params">
        /// parameters.
        /// </param>
        public void SetParameters(params byte[] _params)
        {
            // The array is stored by reference, so later changes made by the caller are seen by
            // the proxy reads and writes.
            this._params = _params;
        }
    }
}
