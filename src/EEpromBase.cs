/*
 * Provides the shared burn-and-verify loop for byte-addressed EEPROMs on top of four device
 * primitives (Open, Close, ReadBytes, WriteBytes) that derived classes override; here those
 * primitives throw NotSupportedException. BurnEEprom(string) loads a file into memory and hands it
 * to BurnEEprom(byte[]), which writes every byte at its own offset and then reads each one back,
 * reporting progress and status through the events. Neither burn method calls Open or Close, so
 * the caller opens the device before burning and closes it afterwards.
 */
using System;
using System.IO;
using Intel.GALDETRO.Data.Intec;

namespace Intel.GALDETRO.Hardware.EEproms
{
    /// <summary>
    /// This class should be the base class of all eeproms types.
    /// </summary>
    public class EEpromBase : IEEpromI2c
    {
        public event SetProgressBar ESetProgressBar;
        public event UpdateProgressBar EUpdateProgressBar;
        public event SendMessage ESendMessage;
        public event SendMessage ESendErrorMessage;
        public event SendMessage ESendDebugMessage;
        public event SendMessage ESendWarningMessage;

        #region Protected Functions

        protected void SetProgressBarMax(int n)
        {
            if (ESetProgressBar != null)
            {
                ESetProgressBar(n);
            }
        }

        protected void UpdateProgressBar(int val)
        {
            if (EUpdateProgressBar != null)
            {
                EUpdateProgressBar(val);
            }
        }

        protected void SendMessage(string message)
        {
            if (ESendMessage != null)
            {
                ESendMessage(message);
            }
        }

        protected void SendErrorMessage(string message)
        {
            if (ESendErrorMessage != null)
            {
                ESendErrorMessage(message);
            }
        }

        protected void SendDebugMessage(string message)
        {
            if (ESendDebugMessage != null)
            {
                ESendDebugMessage(message);
            }
        }

        protected void SendWarningMessage(string message)
        {
            if (ESendWarningMessage != null)
            {
                ESendWarningMessage(message);
            }
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Byte i is written at offset i, so the image must start at device offset 0. Progress
        /// moves once per 10 bytes. Example: 25 bytes sets the maximum to 2 and updates with 0, 1,
        /// 2 at i = 0, 10, 20, then 2 again at the end. An empty buffer writes nothing and still
        /// reports a pass.
        /// </summary>
        public virtual void BurnEEprom(byte[] buffer)
        {
            int progressStep = 10;

            SendMessage("Starting program EEPROM");

            SetProgressBarMax(buffer.Length / progressStep);


            for (int i = 0; i < buffer.Length; i++)
            {
                if (i % progressStep == 0)
                {
                    UpdateProgressBar(i / progressStep);
                }

                this.WriteBytes((uint) i, buffer[i]);

                // A 5 ms pause after every byte means a 256-byte image spends at least about 1.3 s
                // sleeping.
                System.Threading.Thread.Sleep(5);
            }

            UpdateProgressBar(buffer.Length / progressStep);

            SendMessage("Verification");

            // The verification pass reuses the same bar scale as the write pass.
            SetProgressBarMax(buffer.Length / progressStep);

            for (int i = 0; i < buffer.Length; i++)
            {
                if (i % progressStep == 0)
                {
                    UpdateProgressBar(i / progressStep);
                }

                // Reads back one byte at a time; the first mismatch throws with address, expected
                // and read values as 8-digit hex, and later bytes go unchecked.
                byte[] readBuffer = this.ReadBytes((uint) i, 1);

                if (readBuffer[0] != buffer[i])
                {
                    throw new Exception(string.Format("Verification failed: Address: {0:x8} ,Expected data: {1:x8} ,Read data {2:x8} ", i, buffer[i], readBuffer[0]));
                }
            }

            SendMessage("Verification PASSED!");

            // The bar is reset only after a full pass; a failed verification leaves it where it
            // stopped.
            UpdateProgressBar(0);

        }
        
        public virtual void BurnEEprom(string path)
        {
            FileStream fileHandle = new FileStream(path, FileMode.Open, FileAccess.Read);

            try
            {
                byte[] readBuffer = new byte[fileHandle.Length];
                fileHandle.Read(readBuffer, 0, (int) fileHandle.Length);
                // The file is closed before the burn starts, so it is not held open through the
                // slow write loop; the finally block covers errors raised while reading.
                fileHandle.Close();

                this.BurnEEprom(readBuffer);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (fileHandle != null)
                {
                    fileHandle.Close();
                }
            }
        }

        #endregion


        #region IEEpromI2c Members

        /// <summary>
        /// Unless overridden, these throw, so BurnEEprom on a plain EEpromBase fails at the first
        /// byte of any non-empty buffer.
        /// </summary>
        public virtual void Open()
        {
            throw new NotSupportedException();
        }
        public virtual void Close()
        {
            throw new NotSupportedException();
        }
        public virtual byte[] ReadBytes(uint offset, int size)
        {
            throw new NotSupportedException();
        }
        public virtual void WriteBytes(uint offset, params byte[] writeBytes)
        {
            throw new NotSupportedException();
        }

        #endregion
    }

}
