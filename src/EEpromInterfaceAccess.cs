/*
 * Builds the EEPROM accessors that sit behind IEEpromInterface. Each method creates one concrete
 * class. Where the method takes register values, it hands them to SetParameters as a uint array in
 * its parameter order before returning, so the caller gets an object that is already configured.
 */
using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Services.I2C;

namespace Intel.GALDETRO.Hardware.EEproms
{
    using System;
    public class EEpromInterfaceAccess
    {

        public static IEEpromInterface OpenInterfaceType1( IHostInterface hif,UInt64 baseAddress, uint dataReg, uint controlReg)
        {
            IEEpromInterface EEpInterface =  new PexEEprom85xx(baseAddress, hif);

            uint[] _params = new uint[2] { dataReg, controlReg };
            EEpInterface.SetParameters(_params);
            return EEpInterface;
        }

        /// <summary>
        /// Type2 and Type3 differ only in the class they build; both take a single control
        /// register.
        /// </summary>
        public static IEEpromInterface OpenInterfaceType2(IHostInterface hif, UInt64 baseAddress, uint controlReg)
        {
            IEEpromInterface EEpInterface = new PexEEprom8311PciEx(baseAddress, hif);

            uint[] _params = new uint[1] { controlReg };
            EEpInterface.SetParameters(_params);
            return EEpInterface;
        }

        public static IEEpromInterface OpenInterfaceType3(IHostInterface hif, UInt64 baseAddress, uint controlReg)
        {
            IEEpromInterface EEpInterface = new PexEEprom8311Lcs(baseAddress, hif);

            uint[] _params = new uint[1] { controlReg };
            EEpInterface.SetParameters(_params);
            return EEpInterface;
        }

        /// <summary>
        /// Return an interface for accessing EEPROM AT24C02-10
        /// </summary>
        /// <param name="deviceAddress"> The device address: A3 A2 A1 7-bit</param>
        /// <param name="connector">I2C interface</param>
        public static IEEpromInterface OpenInterfaceAT24C02(byte deviceAddress, I2CInterface connector)
        {
            // Gives the object the I2C path, with no SMBus interface opened.
            return new EEprom_AT24C02(deviceAddress, connector);
        }

        /// <summary>
        /// Unlike the I2CInterface overload, this one reaches the chip over SMBus: the constructor
        /// opens an SMBus interface from hif at once.
        /// </summary>
        public static IEEpromInterface OpenInterfaceAT24C02(byte deviceAddress,IHostInterface hif)
        {
            return new EEprom_AT24C02(deviceAddress, hif);
        }

        public static IEEpromInterface OpenInterfaceAT24C256(byte deviceAddress, I2CInterface connector)
        {
            return new EEprom_AT24C256(deviceAddress, connector);
        }


        /// <summary>
        /// Takes the most register values of any factory here, and all six go to SetParameters in
        /// one array.
        /// </summary>
        public static IEEpromInterface OpenInterfaceType4(IHostInterface hif, UInt64 baseAddress, uint command, uint data_write, uint status, uint data_read, uint ready, uint i2c_baseAddress)
        {
            IEEpromInterface EEpInterface = new U5G(baseAddress,hif);

            uint[] _params = new uint[6] { command, data_write, status, data_read, ready, i2c_baseAddress };
            EEpInterface.SetParameters(_params);
            return EEpInterface;
        }
    }
}
