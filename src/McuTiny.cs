/*
 * Sends an Intel HEX image to a small MCU as 4-byte words, over either an SMBus interface opened
 * from a host interface or a direct I2C connector. After sending, it reads back a status word and
 * fails on any nonzero value. The private constructor loads the hex file, and the two public
 * constructors fix the transport and the TinyLocation that picks the branch. ProgamMcu streams the
 * image twice, with register 0x10 set to 1 and then to 2. VerifyMcu streams it once in mode 1.
 * Both write 0xB0A2 to register 0x10 at the end and report progress as a line count plus the index
 * of each line.
 */
using System;
using System.Threading;

using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Services.Smbus;
using Intel.GALDETRO.Services.I2C;
using Intel.GALDETRO.Formats.IntelHex;

using tutilities;

namespace Intel.GALDETRO.Hardware.EEproms
{
    public class McuTiny
    {
        /// <summary>
        /// Used only in the PRIMARY branches, where it is handed to the SMBus factory.
        /// </summary>
        private IHostInterface hif;
        private string pathToFile;
        private IntelHex intelHex;
        private byte deviceAddress;
        /// <summary>
        /// Assigned only in the PRIMARY branches; the finally block of each public method passes it
        /// to CloseInterface, even when the transfer threw.
        /// </summary>
        private ISmbusInterface smbInterface;
        /// <summary>
        /// Used only when location is I2C; set by the I2C constructor.
        /// </summary>
        private I2CInterface connector;
        /// <summary>
        /// Chooses the transport branch in VerifyMcu and ProgamMcu; any value other than PRIMARY or
        /// I2C throws "Not supported mode" before anything is sent.
        /// </summary>
        private TinyLocation location;

        // events
        public event SetProgressBar e_SetProgressMax;
        public event UpdateProgressBar e_UpdateProgressVal;
        public event SendMessage e_SendMessage;

        /// <summary>
        /// Sets no fields, so intelHex and the transport stay unset.
        /// </summary>
        public McuTiny()
        {
        }

        /// <summary>
        /// Shared by both public constructors and run before their bodies; any exception from
        /// creating the IntelHex reader aborts construction before the transport fields are stored.
        /// </summary>
        private McuTiny(byte deviceAddress, string pathToFile)
        {
            try
            {
                this.deviceAddress = deviceAddress;
                this.pathToFile = pathToFile;
                intelHex = new IntelHex(pathToFile);
                intelHex.AllowPaddingData = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public McuTiny(I2CInterface connector, byte deviceAddress, string pathToFile)
            : this(deviceAddress, pathToFile)
        {
            try
            {
                this.connector = connector;
                location = TinyLocation.I2C;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public McuTiny(IHostInterface hif, TinyLocation location, byte deviceAddress, string pathToFile)
            : this(deviceAddress, pathToFile)
        {
            try
            {
                this.hif = hif;
                this.location = location;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns true when the status word read back is zero and throws otherwise, so it never
        /// returns false.
        /// </summary>
        public bool VerifyMcu()
        {
            int totalSize;
            // holder for 4 bytes to transfers
            byte[] buffer = new byte[4];
            try
            {
                // AllignTo is called with 64 and 255 on the lines just read, before the size is
                // summed, so the limit check sees the padded data.
                var d = intelHex.ReadFile(false, 0xE00);
                intelHex.AllignTo(d, 64, 255);
                totalSize = GetTotalSize(d);
                // The summed ByteCount may not exceed 0xD00 (3328): a total of 3328 passes, while
                // 3332 throws before any register is written.
                if (totalSize > 0xD00)
                {
                    throw new Exception(String.Format("Total data size exceeded:{0} limit", "0xd00"));
                }

                byte[] stat;
                uint status;
                switch (location)
                {
                    case TinyLocation.PRIMARY:
                        smbInterface = SmbusInterfaceFactory.OpenInterface(hif);
                        // set mode
                        smbInterface.BlockWrite(deviceAddress, 0x10, BitConverter.GetBytes(1));
                        // set count
                        smbInterface.BlockWrite(deviceAddress, 0x03, BitConverter.GetBytes(totalSize / 4));

                        // The progress maximum is the number of hex lines, not bytes, and each
                        // completed line reports its index.
                        SetProgressMax(d.Count);
                        for (int j = 0; j < d.Count; j++)
                        {
                            // Each 4-byte slice of a line goes to register 0x04 in order. Lines
                            // are expected to be a multiple of 4 bytes long; for a shorter tail,
                            // BlockCopy throws ArgumentException.
                            for (int i = 0; i < d[j].Data.Data.Length; i += 4)
                            {
                                Buffer.BlockCopy(d[j].Data.Data, i, buffer, 0, 4);
                                smbInterface.BlockWrite(deviceAddress, 0x4, buffer);
                            }
                            UpdateProgress(j);
                        }
                        // In this method, status register 0x0D is read and 0xB0A2 written to
                        // register 0x10 before the status is checked, so that write happens even
                        // when verification then fails.
                        stat = smbInterface.BlockRead(deviceAddress, 0x0D);
                        smbInterface.BlockWrite(deviceAddress, 0x10, BitConverter.GetBytes(0xB0A2));
                        break;
                    case TinyLocation.I2C:
                        // set mode
                        connector.Write(deviceAddress, 0x10, 4, (uint)1);
                        // set count
                        connector.Write(deviceAddress, 0x03, 4, (uint)(totalSize / 4));

                        SetProgressMax(d.Count);
                        // Each I2C data write is a 6-byte frame. Bytes 0 and 1 are both 4, and
                        // bytes 2 to 5 carry the data word. The one buffer is reused, overwriting
                        // the previous word.
                        buffer = new byte[6];
                        for (int j = 0; j < d.Count; j++)
                        {
                            for (int i = 0; i < d[j].Data.Data.Length; i += 4)
                            {
                                Buffer.BlockCopy(d[j].Data.Data, i, buffer, 2, 4);
                                buffer[0] = 4;
                                buffer[1] = 4;
                                connector.Write(deviceAddress, buffer);
                            }
                            UpdateProgress(j);
                        }

                        // Sends 0x0D and reads 5 bytes back, matching the SMBus path where the
                        // status is taken from bytes 1 to 4.
                        stat = connector.ReadBuffer(deviceAddress, 5, new byte[] { 0x0D });
                        connector.Write(deviceAddress, 0x10, 4, (uint)0xB0A2);
                        break;
                    default:
                        throw new Exception("Not supported mode");
                }

                // Reading at index 1 skips the first byte of the reply; bytes 1 to 4 form the
                // little-endian status word on common platforms.
                status = BitConverter.ToUInt32(stat, 1);
                if (status != 0x0)
                {
                    throw new Exception("Varify failed!");
                }
                Thread.Sleep(1000); // makes sure device had enough time to write to flash
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                SmbusInterfaceFactory.CloseInterface(smbInterface);
            }

            return true;
        }

        /// <summary>
        /// Unlike VerifyMcu, 0xB0A2 is written to register 0x10 only after a zero status, so a
        /// failed status leaves the mode register at 2.
        /// </summary>
        public void ProgamMcu()
        {
            int totalSize;
            // holder for 4 bytes to transfers
            byte[] buffer;
            try
            {
                var d = intelHex.ReadFile(false, 0xE00);
                intelHex.AllignTo(d, 64, 255);
                totalSize = GetTotalSize(d);
                if (totalSize > 0xD00)
                {
                    throw new Exception(String.Format("Total data size exceeded:{0} limit", "0xd00"));
                }

                byte[] stat;
                uint status;
                switch (location)
                {
                    case TinyLocation.PRIMARY:
                        smbInterface = SmbusInterfaceFactory.OpenInterface(hif);
                        // set mode
                        smbInterface.BlockWrite(deviceAddress, 0x10, BitConverter.GetBytes(1));
                        // set count
                        smbInterface.BlockWrite(deviceAddress, 0x03, BitConverter.GetBytes(totalSize / 4));

                        SetProgressMax(d.Count);
                        buffer = new byte[4];
                        for (int j = 0; j < d.Count; j++)
                        {
                            for (int i = 0; i < d[j].Data.Data.Length; i += 4)
                            {
                                Buffer.BlockCopy(d[j].Data.Data, i, buffer, 0, 4);
                                smbInterface.BlockWrite(deviceAddress, 0x4, buffer);
                            }
                            UpdateProgress(j);
                        }

                        // set mode
                        smbInterface.BlockWrite(deviceAddress, 0x10, BitConverter.GetBytes(2));
                        // set count
                        smbInterface.BlockWrite(deviceAddress, 0x03, BitConverter.GetBytes(totalSize / 4));

                        // No new maximum is set here, so the bar restarts from index 0 against the
                        // first pass's range.
                        for (int j = 0; j < d.Count; j++)
                        {
                            for (int i = 0; i < d[j].Data.Data.Length; i += 4)
                            {
                                Buffer.BlockCopy(d[j].Data.Data, i, buffer, 0, 4);
                                smbInterface.BlockWrite(deviceAddress, 0x4, buffer);
                            }
                            UpdateProgress(j);
                        }
                        //// read status
                        stat = smbInterface.BlockRead(deviceAddress, 0x0D);
                        status = BitConverter.ToUInt32(stat, 1);

                        //// verify there wasn't any error
                        if (status != 0x0)
                        {
                            // The status is shown as eight hex digits, so a status of 0x1F reads
                            // "0000001f".
                            throw new Exception(String.Format("Verify failed: status{0:x8}", status));
                        }
                        smbInterface.BlockWrite(deviceAddress, 0x10, BitConverter.GetBytes(0xB0A2));
                        break;
                    case TinyLocation.I2C:
                        // set mode
                        connector.Write(deviceAddress, 0x10, 4, (uint)1);
                        // set count
                        connector.Write(deviceAddress, 0x03, 4, (uint)(totalSize / 4));

                        SetProgressMax(d.Count);
                        buffer = new byte[6];
                        for (int j = 0; j < d.Count; j++)
                        {
                            for (int i = 0; i < d[j].Data.Data.Length; i += 4)
                            {
                                Buffer.BlockCopy(d[j].Data.Data, i, buffer, 2, 4);
                                buffer[0] = 4;
                                buffer[1] = 4;
                                connector.Write(deviceAddress, buffer);
                            }
                            UpdateProgress(j);
                        }

                        // set mode
                        connector.Write(deviceAddress, 0x10, 4, (uint)2);
                        // set count
                        connector.Write(deviceAddress, 0x03, 4, (uint)(totalSize / 4));

                        // Unlike the SMBus branch, the I2C second pass resets the progress maximum
                        // before resending.
                        SetProgressMax(d.Count);
                        for (int j = 0; j < d.Count; j++)
                        {
                            for (int i = 0; i < d[j].Data.Data.Length; i += 4)
                            {
                                Buffer.BlockCopy(d[j].Data.Data, i, buffer, 2, 4);
                                buffer[0] = 4;
                                buffer[1] = 4;
                                connector.Write(deviceAddress, buffer);
                            }
                            UpdateProgress(j);
                        }
                        stat = connector.ReadBuffer(deviceAddress, 5, new byte[] { 0x0D });
                        status = BitConverter.ToUInt32(stat, 1);
                        if (status != 0x0)
                        {
                            throw new Exception(String.Format("Verify failed: status{0:x8}", status));
                        }
                        connector.Write(deviceAddress, 0x10, 4, (uint)0xB0A2);
                        break;
                    default:
                        throw new Exception("Not supported mode");
                }
                Thread.Sleep(1000); // makes sure device had enough time to write to flash
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                SmbusInterfaceFactory.CloseInterface(smbInterface);
            }
        }
        #region Events
        /// <summary>
        /// Each raiser is a no-op when no handler is attached, so callers may ignore the events.
        /// </summary>
        private void SetProgressMax(int val)
        {
            if (e_SetProgressMax != null)
            {
                e_SetProgressMax(val);
            }
        }

        private void UpdateProgress(int val)
        {
            if (e_UpdateProgressVal != null)
            {
                e_UpdateProgressVal(val);
            }
        }

        private void SendMessage(string msg)
        {
            if (e_SendMessage != null)
            {
                e_SendMessage(msg);
            }
        }
        #endregion
        #region Private
        /// <summary>
        /// Sums ByteCount over every line. An empty list gives 0, which passes the size check and
        /// sends a word count of 0.
        /// </summary>
        private int GetTotalSize(System.Collections.Generic.List<IntelHexLine> data)
        {
            int i = 0;
            for (int j = 0; j < data.Count; j++)
            {
                i += data[j].ByteCount;
            }
            return i;
        }




        #endregion
    }
}
