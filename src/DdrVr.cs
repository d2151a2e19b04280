/*
 * Runs a CSV script of I2C steps against a device. The file must exist and have a .csv extension;
 * it is then read with CsvReader one record at a time, and the prefix of each record's first field
 * picks the handler. Handlers parse hex fields written with or without 0x, shift 7-bit addresses
 * left by one, call the Connector, and throw on failure, so the first bad record ends the run.
 * Records are only acted on when AcessType is USB_I2C_DIRECT_TO_DEVICE; for any other value the
 * loop reads the file to its end and does nothing.
 */
using System;
using System.Threading;
using System.IO;
using System.Globalization;
using tutilities;
using Intel.GALDETRO.Formats.Csv;
using Intel.GALDETRO.Services.I2C;

namespace Intel.GALDETRO.Hardware.EEproms
{
    public class DdrVr
    {
        public event SetProgressBar e_SetProgressMax;

        public event UpdateProgressBar e_UpdateProgressVal;

        public event SendMessage e_SendMessage;

        public DdrVr_AcessType AcessType { get; set; }

        public I2CInterface Connector { get; set; }

        /// <summary>
        /// 7-bit device address used only by BlockRead; the other commands take their device
        /// address from the CSV record.
        /// </summary>
        public byte Address { get; set; }

        public DdrVr() { }

        /// <summary>
        /// The parameterless constructor leaves these three properties unset, so a caller using it
        /// must set them before DdrVRProgram.
        /// </summary>
        public DdrVr(DdrVr_AcessType access, Services.I2C.I2CInterface connector, byte address)
        {
            Address = address;
            Connector = connector;
            AcessType = access;
        }

        public void DdrVRProgram(string pathToCsvFile)
        {
            try
            {
                CheckPathAndFielIsValid(pathToCsvFile);
                CsvReader csvRead = ParseCsvFile(pathToCsvFile);
                CsvRecords rec_list = new CsvRecords();
                while (csvRead.ReadNextRecord())
                {
                    switch (AcessType)
                    {
                        case DdrVr_AcessType.USB_I2C_DIRECT_TO_DEVICE:
                            // Prefixes are tested with StartsWith in this order, so a tag such as
                            // "BlockReadAll" still runs BlockRead. "BlockWrite" and "WriteWord"
                            // share one handler, and a record with an unknown tag is skipped.
                            if (csvRead.Fields[0].StartsWith("Comment"))
                            {
                                PrintComment(csvRead.Fields[1]);
                            }
                            else if (csvRead.Fields[0].StartsWith("BlockRead"))
                            {

                                // Field 1 is not passed; the register is field 2, the expected
                                // value is field 3, and the device comes from the Address
                                // property.
                                BlockRead(csvRead.Fields[2], csvRead.Fields[3]);
                            }
                            else if (csvRead.Fields[0].StartsWith("BlockWrite") || csvRead.Fields[0].StartsWith("WriteWord"))
                            {
                                BlockWrite(csvRead.Fields[1], csvRead.Fields[2], csvRead.Fields[3]);
                            }
                            else if (csvRead.Fields[0].StartsWith("Pause"))
                            {
                                Pause(csvRead.Fields[1]);
                            }
                            else if (csvRead.Fields[0].StartsWith("SendByte"))
                            {
                                SendByte(csvRead.Fields[1], csvRead.Fields[2]);
                            }
                            else if (csvRead.Fields[0].StartsWith("WriteByte"))
                            {
                                WriteByte(csvRead.Fields[1], csvRead.Fields[2], csvRead.Fields[3]);
                            }
                            break;
                    }

                }

            }
            catch (Exception err)
            {
                throw err;
            }

        }

        #region Private methods

        private void CheckPathAndFielIsValid(string pathToCsvFile)
        {
            if (File.Exists(pathToCsvFile) == false)
            {
                throw new Exception(string.Format("Path: {0} does not exist!", pathToCsvFile));
            }
            // The extension is lower-cased before the comparison, so "DATA.CSV" is accepted as
            // well.
            if (Path.GetExtension(pathToCsvFile).ToLower() != ".csv")
            {
                throw new Exception(string.Format("The file must be *.CSV"));
            }

        }

        private CsvReader ParseCsvFile(string pathToCsvFile)
        {
            try
            {
                return new CsvReader(pathToCsvFile);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// With no subscriber the comment text is dropped.
        /// </summary>
        private void PrintComment(string msg)
        {
            if (e_SendMessage != null)
            {
                e_SendMessage(msg);
            }
        }

        /// <summary>
        /// Reads as many bytes from the register as the expected value holds and throws with both
        /// values on a mismatch. The reply is reversed before comparing, so the CSV value is
        /// written last byte first: a reply of 34 12 matches "0x1234".
        /// </summary>
        private void BlockRead(string data0, string expectedString)
        {
            byte[] expected = Converter.HexStringToByteArray(Converter.Remove0x(expectedString));
            byte register = byte.Parse(Converter.Remove0x(data0), NumberStyles.HexNumber);
            // The shift turns the 7-bit address into the bus address byte, e.g. 0x50 becomes 0xA0;
            // the cast keeps only the low eight bits.
            byte[] bArr = Connector.ReadBuffer((byte)(Address << 1), expected.Length, new byte[] { register });
            Array.Reverse(bArr);
            if (Convert.ToHexString(bArr) != Convert.ToHexString(expected))
            {
                throw new Exception(string.Format("BlockRead: register {0} holds 0x{1}, expected {2}", data0, Convert.ToHexString(bArr), expectedString));
            }
        }

        /// <summary>
        /// Field 1 is the 7-bit device address, field 2 the register and field 3 the data. The data
        /// is reversed, so "0x1234" goes out as 34 then 12.
        /// </summary>
        private void BlockWrite(string data0, string data1, string buffer)
        {
            try
            {
                byte[] bArr = Converter.HexStringToByteArray(Converter.Remove0x(buffer));
                Array.Reverse(bArr);

                byte deviceAddr = byte.Parse(Converter.Remove0x(data0), NumberStyles.HexNumber);
                byte register = byte.Parse(Converter.Remove0x(data1), NumberStyles.HexNumber);
                //Default 7 bit addressing in Intel.GALDETRO.Services.I2C.USB2I2C
                Connector.Write((byte)(deviceAddr << 1), register, bArr);

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Sends a single data byte with no register byte.
        /// </summary>
        private void SendByte(string data0, string data1)
        {
            try
            {
                byte deviceAddr = byte.Parse(Converter.Remove0x(data0), NumberStyles.HexNumber);
                byte data = byte.Parse(Converter.Remove0x(data1), NumberStyles.HexNumber);
                Connector.Write((byte)(deviceAddr << 1), data);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void WriteByte(string data0, string data1, string data2)
        {
            try
            {
                byte deviceAddr = byte.Parse(Converter.Remove0x(data0), NumberStyles.HexNumber);
                byte register = byte.Parse(Converter.Remove0x(data1), NumberStyles.HexNumber);
                byte data = byte.Parse(Converter.Remove0x(data2), NumberStyles.HexNumber);
                Connector.Write((byte)(deviceAddr << 1), register, data);

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void Pause(string pause)
        {

            // The invariant culture makes "2.5" parse the same on any locale. The int cast
            // truncates the value plus one, so "2.5" sleeps 3 ms.
            double delay_ms = double.Parse(pause, CultureInfo.InvariantCulture) + 1;    // +1 for margin in ms


            Thread.Sleep((int)delay_ms);

        }
        #endregion Private methods

    }

}
