/*
 * Reads a 32-bit EEPROM version word from a device through the host interface, with the access
 * path chosen by device family. The 81xx and 85xx methods read a memory-mapped register at a fixed
 * offset from BAR 0. That base is either looked up by device ID through SytemINIoperations or
 * supplied by the caller. The 82xx methods instead read PCI configuration dword 0x2C. Every method
 * passes any exception on to its caller.
 */
using System;
using tutilities;
using Intel.GALDETRO.Services.HostInterface;

namespace Intel.GALDETRO.Hardware.EEproms
{
    public class EEpromVersions
    {

        public static UInt32 Get81xxEEpromVersion(string deviceID, IHostInterface hif)
        {
            try
            {
                // BAR index 0 of the device is fetched as a 64-bit base and the register sits
                // 0x8000 above it; a base of 0xF0000000 reads address 0xF0008000.
                UInt64 barAddress = SytemINIoperations.GetBarAsUlong(deviceID, 0);
                return hif.HTreadUint(barAddress + 0x8000);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Same register read as the overload above, but the caller supplies the BAR base instead
        /// of having it looked up.
        /// </summary>
        public static UInt32 Get81xxEEpromVersion(string deviceID, UInt64 baseAddress, IHostInterface hif)
        {
            try
            {
                return hif.HTreadUint(baseAddress + 0x8000);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 85xx parts are read at offset 0x1102C from BAR 0 rather than 0x8000.
        /// </summary>
        public static UInt32 Get85xxEEpromVersion(string deviceID, IHostInterface hif)
        {
            try
            {
                UInt64 barAddress = SytemINIoperations.GetBarAsUlong(deviceID, 0);
                return hif.HTreadUint(barAddress + 0x1102C);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public static UInt32 Get85xxEEpromVersion(string deviceID, UInt64 baseAddress, IHostInterface hif)
        {
            try
            {
                return hif.HTreadUint(baseAddress + 0x1102C);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static UInt32 Get82xxEEpromVersion(string deviceID, IHostInterface hif)
        {
            byte bus = 0;
            byte device = 0;
            byte function = 0;
            // The version is taken from PCI configuration space at offset 0x2C rather than from a
            // BAR-relative address.
            UInt32 offset = 0x2C;
            try
            {
                // Bus, device and function come from the device's "Bus", "Device" and "Function"
                // values, each cut to a byte by the cast.
                bus = (byte)SytemINIoperations.GetDeviceValue(deviceID, "Bus");
                device = (byte)SytemINIoperations.GetDeviceValue(deviceID, "Device");
                function = (byte)SytemINIoperations.GetDeviceValue(deviceID, "Function");

                // ReadPciDword is called directly only on a P4_KIT or UNIVERSAL_FRAMEWORK
                // interface; for any other type, a second interface is opened from the factory
                // with those two types as arguments and used for the read.
                if ((hif.GetInterfaceType() != HostInterfaceType.P4_KIT) && (hif.GetInterfaceType() != HostInterfaceType.UNIVERSAL_FRAMEWORK))
                {
                    var hifr = HInterfaceFactory.OpenInterface(HostInterfaceType.UNIVERSAL_FRAMEWORK, HostInterfaceType.P4_KIT);
                    return hifr.ReadPciDword(bus, device, function, offset);
                }
                else
                {
                    return hif.ReadPciDword(bus, device, function, offset);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Overload for callers that already hold the PCI location; it skips the device-ID lookup
        /// and is otherwise identical.
        /// </summary>
        public static UInt32 Get82xxEEpromVersion(byte bus, byte device, byte function, IHostInterface hif)
        {
            UInt32 offset = 0x2C;
            try
            {
                if ((hif.GetInterfaceType() != HostInterfaceType.P4_KIT) && (hif.GetInterfaceType() != HostInterfaceType.UNIVERSAL_FRAMEWORK))
                {
                    var hifr = HInterfaceFactory.OpenInterface(HostInterfaceType.UNIVERSAL_FRAMEWORK, HostInterfaceType.P4_KIT);
                    return hifr.ReadPciDword(bus, device, function, offset);
                }
                else
                {
                    return hif.ReadPciDword(bus, device, function, offset);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
