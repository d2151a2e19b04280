/*
 * Programs and verifies a byte-addressed I2C EEPROM through an EEprom_AT24C256 instance created
 * for the first device address. The constructor stores the I2C connector and host interface,
 * writes 1 to host address 0x1890, and then creates that instance. A skip list maps a start
 * address to a byte count. BurnEEprom writes the whole file one byte at a time and then reads it
 * back for comparison, stepping over the skipped ranges in both passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.GALDETRO.Services.I2C;
using Intel.GALDETRO.Services.HostInterface;
using System.IO;
using System.Threading;


namespace Intel.GALDETRO.Hardware.EEproms {
    public class PlatformEEprom : BaseEEprom {
        public event SetProgressBar e_SetProgressMax;
        public event UpdateProgressBar e_UpdateProgressVal;
        public event SendMessage e_SendMessage;
        private byte firstEEpromAddress;
        private byte secondEEpromAddress;
        EEprom_AT24C256 eep;
        I2CInterface connector;
        private IHostInterface hif;
        
        /// <summary>
        /// The key is the byte address where skipping begins and the value is how many bytes to
        /// skip.
        /// </summary>
        IDictionary<uint, int> addressesSkipList = new Dictionary<uint, int>();


        /// <summary>
        /// With one address, only the first is set. With two addresses, both are set. With any
        /// other count, the first address stays 0 and eep is built for address 0.
        /// </summary>
        public PlatformEEprom(I2CInterface connector,IHostInterface hif,params byte[] eepromAddresses) {
            try {
                this.connector = connector;
                this.hif = hif;
                if (eepromAddresses.Length == 1) {
                    firstEEpromAddress = eepromAddresses[0];
                } else {
                    if (eepromAddresses.Length == 2) {
                        firstEEpromAddress = eepromAddresses[0];
                        secondEEpromAddress = eepromAddresses[1];
                    }
                }
                hif.HTwriteUint(0x1890, 0x00000001);
                eep = new EEprom_AT24C256(firstEEpromAddress, connector);
            } catch (Exception e) {
                throw e;
            }
        }
        /// <summary>
        /// Add address to skip list.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="len"></param>
        public void AddToSkipList(uint address, int len) {
            // A duplicate address is ignored, so the length registered first stays in effect.
            if (!addressesSkipList.ContainsKey(address)) {
                addressesSkipList.Add(address, len);
            }
        }
        /// <summary>
        /// Remove address from skip list.
        /// </summary>
        /// <param name="address"></param>
        public void RemoveFromSkipList(uint address) {
            if (addressesSkipList.ContainsKey(address)) {
                addressesSkipList.Remove(address);
            }
        }

        /// <summary>
        /// Returns -1 when the address has no entry; both burn passes treat -1 as "do not skip".
        /// </summary>
        private int GetSkipLenFromAddress(uint address) {
            if (addressesSkipList.ContainsKey(address)) {
                return addressesSkipList[address];
            }
            return -1;
        }

        public override void BurnEEprom(string path) {
            int progressStep = 10;
            FileStream fs=null;
            try {
                // A missing file throws before anything is opened or written.
                if (!File.Exists(path)) {
                    throw new Exception(string.Format("File:{0} is not exist", path));
                }
                fs = new FileStream(path, FileMode.Open, FileAccess.Read);
                byte[] fileArray = new byte[fs.Length];
                fs.Read(fileArray, 0, (int)fs.Length);
                if (fs != null) {
                    fs.Close();
                }
                if  (e_SendMessage != null) {
                    e_SendMessage("Starting burn platfrom EEprom");
                }
                if (e_SetProgressMax != null) {
                    e_SetProgressMax(fileArray.Length / progressStep);
                }
                
                for (int i = 0; i < fileArray.Length; i++)
				{
					if (i % progressStep == 0)
					{
						if (e_UpdateProgressVal != null)
						{
							e_UpdateProgressVal(i / progressStep);
						}
					}

                    int skipLen = GetSkipLenFromAddress((uint) i);

                    if (skipLen!=-1)
                    {
                        // Jumps past the range and writes the byte just after it. For an entry
                        // (0x10, 4), i becomes 0x14, so bytes 0x10–0x13 are left unwritten. A
                        // range that reaches the end of the file stops the loop. The landing
                        // address is not looked up again, so skip ranges do not chain.
                        i += skipLen;
                        if (i >= fileArray.Length)
                        {
                            break;
                        }
                    }
                    
                    eep.WriteByte((uint)i, fileArray[i]);
                    // The pause adds at least 5 seconds of waiting for a 1000-byte file.
                    Thread.Sleep(5);
                }

                if (e_UpdateProgressVal != null) {
                    e_UpdateProgressVal(fileArray.Length / progressStep);
                }
                if  (e_SendMessage != null) {
                    e_SendMessage("Verification");
                }
                if (e_SetProgressMax != null) {
                    e_SetProgressMax(fileArray.Length / progressStep);
                }
                byte readedByte=0;
                for (int i = 0; i < fileArray.Length; i++) {
                    if (i % progressStep == 0) {
                        if (e_UpdateProgressVal != null) {
                            e_UpdateProgressVal(i / progressStep);
                        }
                    }

                    // Uses the same skip logic as the write pass, so skipped bytes are never
                    // compared.
                    int skipLen = GetSkipLenFromAddress((uint)i);

                    if (skipLen != -1) {
                        i += skipLen;
                        if (i >= fileArray.Length) {
                            break;
                        }
                    }

                    readedByte = eep.ReadByte((uint) i);

                    // Stops at the first mismatch and reports its file index along with the
                    // expected and read values.
                    if (readedByte != fileArray[i]) {
                        throw new Exception(string.Format("Verification failed: Address: {0:x8} ," +
                            "Expected data: {1:x8} ,Read data {2:x8} ", i, fileArray[i],readedByte));
                    }
                }

                if (e_SendMessage != null) {
                    e_SendMessage("Verification PASSED!");
                }
                if (e_UpdateProgressVal != null) {
                    e_UpdateProgressVal(fileArray.Length / progressStep);
                }
            } catch (Exception e) {
                throw e;
            } finally {
                if (fs!=null)
                {
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Writes straight through eep at the given byte address, without consulting the skip list.
        /// </summary>
        public void WriteByte(uint address, byte data) {
            try {
                eep.WriteByte(address, data);
            } catch (Exception e) {
                throw e;
            }
        }

        public byte ReadByte(uint address) {
            try {
               return eep.ReadByte(address);
            } catch (Exception e) {
                throw e;
            }
        }
    }
}
