/*
 * Builds a tree of IntecDevice objects for the connected hardware, returns it and stores it in the
 * static Devices list. For each of three USB device types in a fixed order, it opens the
 * connector, visits each connected device by index and reads its identity. It then scans a
 * sub-device bit mask and a status register for a TDAU, adding children under the parent.
 * Boot-mode devices are kept only when a bootloader query reports the type being scanned. The
 * connector keeps a current device and sub-device index, so each index must be set before the
 * queries that follow.
 */
namespace Intel.GALDETRO.Hardware.EEproms.Intec
{
    using Intel.GALDETRO.Data.Intec;
    using Intel.GALDETRO.Hardware.Intec;
    using System;
    using System.Collections.Generic;

    public static class IntecOperations
    {        
        /// <summary>
        /// Replaced only when a scan completes; if the scan throws, the previous list stays.
        /// </summary>
        public static List<IntecDevice> Devices;
        
        public static List<IntecDevice> GetDevicesTopology(IIntecDevice connector)
        {
            List<IntecDevice> retList = new List<IntecDevice>();
            // This is the scan order, and therefore the order in which parent devices appear in
            // the returned list.
            IntecUsbDeviceType[] IntecDeviceType = new IntecUsbDeviceType[3] { IntecUsbDeviceType.Pic32, IntecUsbDeviceType.Path, IntecUsbDeviceType.Main };
            
            int numOfDevices = 0;
            IntecDevice parentDevice = null;
            IntecDevice device = null;

            long subDevicesMask = 0;
            int i;
            IntecPic32BootLoader intecUsbBootLoader = null;
            IntecDeviceOperationMode opMode = IntecDeviceOperationMode.Error;

            try
            {
                if (IntecInterfaceControl.IsNull(connector))
                {
                    throw new Exception("IIntecDevice parameter cannot be NULL");
                }

                for (int intecDevType = 0; intecDevType < IntecDeviceType.Length; intecDevType++)
                {
                    connector.Open(IntecDeviceType[intecDevType]);
                    numOfDevices = connector.GetNumberOfConnectedDevices();
                    for (int deviceIndex = 0; deviceIndex < numOfDevices; deviceIndex++)
                    {
                        connector.SetDeviceIndex(deviceIndex);
                        // The mode is read after SetDeviceIndex, because the connector answers for
                        // its current device.
                        opMode = (IntecDeviceOperationMode)connector.GetDeviceMode();
                        if (opMode == IntecDeviceOperationMode.Boot)
                        {
                            intecUsbBootLoader = new IntecPic32BootLoader("", connector);
                            /* Read device type*/
                            if (intecUsbBootLoader.ReadDeviceType((uint)IntecPic32BootLoader.inteDevicelType.INETC_PDU_DEVICE_TYPE_MAIN, 500) != IntecDeviceType[intecDevType])
                            {
                                // A skipped device gets no entry and no sub-device or TDAU scan.
                                continue;
                            }
                        }
                        
                        parentDevice = new IntecDevice();
                        parentDevice.DeviceIndex = deviceIndex;                        
                        parentDevice.Name = connector.GetDeviceName();
                        parentDevice.DeviceType = IntecDeviceType[intecDevType];

                        // Boot-mode devices are not queried for version, bundle version or serial
                        // number and get "N/A" for each.
                        if (opMode != IntecDeviceOperationMode.Boot)
                        {
                            parentDevice.Version = connector.GetDeviceVersion();
                            parentDevice.FwBundleVersion = connector.GetIntecBundleVersion();
                            parentDevice.SerialNumber = connector.GetDeviceSerialNumber(0);
                        }
                        else
                        {
                            parentDevice.FwBundleVersion = "N/A";
                            parentDevice.Version = "N/A";
                            parentDevice.SerialNumber = "N/A";
                        }
                        
                        parentDevice.DeviceOperationMode = opMode;
                        

                        /* Get devices connected to parent                         */
                        subDevicesMask = connector.GetNumOfSubDevices();

                        /* Start Index for Sub devices is 2 - INTEC internal representation */
                        uint index = 2;
                        // index starts at 2 and doubles each pass, so bit i of the mask maps to
                        // sub-device i for i from 1 to 31; bit 0 is never tested. For example, a
                        // mask of 0x6 yields sub-devices 1 and 2.
                        for (i = 1; i < 32; i++)
                        {
                            if ((subDevicesMask & index) > 0)
                            {
                                device = new IntecDevice();                                
                                // The sub-device index must be set before the name, version and
                                // mode reads below, which answer for the current sub-device.
                                connector.SetSubDeviceIndex(i);
                                device.Name = connector.GetSubDeviceName();
                                device.Version = connector.GetSubDeviceVersion();
                                device.DeviceOperationMode = (IntecDeviceOperationMode)connector.GetSubDeviceMode();
                                device.DeviceIndex = i;
                                device.Parent = parentDevice;
                                                                
                                // The name tests are independent, case-insensitive substring
                                // checks, so a later match overwrites an earlier type, and a name
                                // matching none keeps the default type.
                                if (device.Name.ToLower().Contains("intec-d"))
                                {
                                    device.DeviceType = IntecUsbDeviceType.Path;
                                    
                                    byte[] ret;
                                    // Reads four bytes at bit (i + 16) with 0x608. A clear bit 5
                                    // in the first byte means a TH is attached, which is added as
                                    // a child that shares the path device's index.
                                    ret = connector.ReadDeviceByAddress((uint)(1 << (i + 16) | 0x608), 4);
                                    if ((ret[0] & 0x20) == 0)
                                    {
                                        device.IsThConnected = true;
                                        IntecDevice thDevice = new IntecDevice();
                                        thDevice.DeviceIndex = i;
                                        thDevice.Name = "Intec-TH";
                                        thDevice.Parent = device;
                                        thDevice.DeviceType = IntecUsbDeviceType.TH;
                                        device.Childs.Add(thDevice);
                                    }
                                    else
                                    {
                                        device.IsThConnected = false;
                                    }
                                }

                                if (device.Name.ToLower().Contains(@"water module"))
                                {
                                    device.DeviceType = IntecUsbDeviceType.Water;
                                }

                                if (device.Name.ToLower().Contains(@"tic"))
                                {
                                    device.DeviceType = IntecUsbDeviceType.TicMI;
                                }

                                parentDevice.Childs.Add(device);
                            }

                            index <<= 1;
                        }

                        /* Check TDAU device*/
                        byte[] tdauData = connector.ReadDeviceByAddress((uint)(1 << (deviceIndex + 16) | 0x220), 4);

                        // Bit 0 of the first byte at offset 0x220 under the parent's index marks a
                        // TDAU.
                        if ((tdauData[0] & 0x1) == 1)
                        {
                            IntecDevice tdauDevice = new IntecDevice();
                            tdauDevice.DeviceIndex = deviceIndex;
                            tdauDevice.Name = "TDAU";
                            tdauDevice.Parent = parentDevice;
                            tdauDevice.DeviceType = IntecUsbDeviceType.TDAU;
                            // The version is bits 8 to 23 of the value in hex. For example, bytes
                            // 01 34 12 00 on a little-endian host give 0x00123401, then 0x123400,
                            // then 0x1234, which yields "1234".
                            tdauDevice.Version = ((BitConverter.ToUInt32(tdauData, 0) & 0xFFFF00) >> 8).ToString("X");
                            parentDevice.Childs.Add(tdauDevice);
                        }
                        
                        retList.Add(parentDevice);
                    }

                    /* Close device*/
                    connector.Close();
                }

                Devices = retList;
                return retList;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
