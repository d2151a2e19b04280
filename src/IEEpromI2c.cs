/*
 * Contract for an I2C-attached EEPROM: open and close it, read or write bytes at an offset, burn a
 * whole image from a file or buffer, and report progress and messages through events.
 */
namespace Intel.GALDETRO.Hardware.EEproms
{
    public interface IEEpromI2c
    {
        event SetProgressBar ESetProgressBar;
        event UpdateProgressBar EUpdateProgressBar;
        event SendMessage ESendMessage;
        event SendMessage ESendErrorMessage;
        event SendMessage ESendDebugMessage;
        event SendMessage ESendWarningMessage;

        void Open();

        void Close();

        byte[] ReadBytes(uint offset, int size);

        void WriteBytes(uint offset, params byte[] writeBytes);

        void BurnEEprom(string pathToFile);

        void BurnEEprom(byte[] buffer);
    }
}
