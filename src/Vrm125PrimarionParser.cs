using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

using Intel.GALDETRO.Common.Data;

namespace Intel.GALDETRO.Hardware.EEproms
{
    /// <summary>
    /// VRM 12.5 EEprom report parser class
    /// </summary>
    public class Vrm125PrimarionParser
    {
        #region Public properties

        /// <summary>
        /// path to report file
        /// </summary>
        public String PathToFile
        {
            set
            {
                pathToFile = value;
                // Clearing the flag makes the next Get call reread the new file instead of
                // returning the old lines. Unlike the constructor, this setter does not check that
                // the file exists, so a missing file only fails when it is read.
                loadedData = false;
            }
        }

        /// <summary>
        /// Basic or Extended register report
        /// </summary>
        public bool LoadExtendedRegisters
        {
            get { return loadExtendedRegisters; }
            // Only GetOffsetsAndData reads this flag. GetOffsets and GetData return every register
            // whatever it is set to.
            set { loadExtendedRegisters = value; }
        }

        #endregion

        #region Private data members
        // reported load path to file
        private String pathToFile;
        // report data content
        private String dataContent = String.Empty;
        // data loaded per lines
        private String[] dataLines;
        /// <summary>
        /// Set only after a whole read and split succeeds, so a failed read is tried again on the
        /// next call.
        /// </summary>
        private bool loadedData;
        // extended register information loaded or not
        private bool loadExtendedRegisters;
        #endregion

        #region Constructors

        /// <summary>
        /// Empty constructor
        /// </summary>
        public Vrm125PrimarionParser()
        {
        }

        /// <summary>
        /// Constructor filled with path to report file
        /// </summary>
        /// <param name="pathToFile"></param>
        public Vrm125PrimarionParser(String pathToFile)
        {
            // first check if files exists                       
            if (!File.Exists(pathToFile)) { throw new Exception(String.Format("File:{0} does not exist!", pathToFile)); }
            // Nothing is read here. The file is loaded on the first Get call.
            this.pathToFile = pathToFile;
        }

        #endregion

        #region Functions

        /// <summary>
        /// Reads all lines of report file
        /// </summary>
        private void ReadDataContent()
        {
            if (loadedData)
            {
                // file already loaded contents, no need to reload
                return;
            }
            // Lines are split on '\n' alone. A trailing '\r' from CRLF files stays in each line
            // and is removed by the Trim calls in the Get methods.
            TextReader reader = new StreamReader(File.OpenRead(pathToFile));
            Char[] sep = { '\n' };
            try
            {
                // read report data
                dataContent = reader.ReadToEnd();
                // split lines
                dataLines = dataContent.Split(sep);
                loadedData = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                reader.Close();
            }
        }


        /// <summary>
        /// Only returns a list of register offsets within report
        /// </summary>
        /// <returns>List of all offsets within report</returns>
        public List<UInt16> GetOffsets()
        {
            // read contents to memory buffer if not read already
            this.ReadDataContent();

            String[] dataSplit;
            List<UInt16> offsets = new List<UInt16>();
            try
            {
                // for all lines
                for (int i = 0; i < dataLines.Length; ++i)
                {
                    // ignore lines which start with '//'
                    if (!dataLines[i].Trim().StartsWith("//"))
                    {
                        // these should be either 2 or 3 lines
                        dataSplit = dataLines[i].Trim().Split('\t');
                        // The offset is the first non-empty tab field. A blank line gives a single
                        // empty field and adds nothing.
                        for (int j = 0; j < dataSplit.Length; ++j)
                        {
                            if (!String.IsNullOrEmpty(dataSplit[j]))
                            {
                                // get offset
                                UInt16 offset = UInt16.Parse(dataSplit[j].Trim(), NumberStyles.HexNumber);
                                // Only the low 12 bits are kept, so "1A05" gives 0xA05. The hex
                                // parse throws on a field that is not hex or exceeds 0xFFFF.
                                offsets.Add((ushort)(offset & 0x0FFF));
                                break; // break out of loop for j
                            }
                        }
                    }
                }
                return offsets;
            }
            catch (Exception ex) { throw ex; }
        }


        /// <summary>
        /// Returns a list of register's data within report file
        /// </summary>
        /// <returns>List of register data</returns>
        public List<BitsData> GetData()
        {
            // read contents to memory buffer if not read already
            this.ReadDataContent();

            String[] dataSplit;
            List<BitsData> dataList = new List<BitsData>();
            BitsData data;
            int seq = 0;
            try
            {
                // for all lines
                for (int i = 0; i < dataLines.Length; ++i)
                {
                    // ignore lines which start with '//'
                    if (!dataLines[i].Trim().StartsWith("//"))
                    {
                        // these should be either 2 or 3 lines
                        dataSplit = dataLines[i].Trim().Split('\t');
                        // Reset per line so the count of non-empty fields never carries over from
                        // a line that had fewer than two.
                        seq = 0;
                        for (int j = 0; j < dataSplit.Length; ++j)
                        {
                            if (!String.IsNullOrEmpty(dataSplit[j]))
                            {
                                seq++;
                                // The second non-empty field holds the value in binary, and the
                                // first is the offset. A line with fewer than two non-empty fields
                                // adds nothing here, while GetOffsets still adds its offset. The
                                // two lists therefore line up by index only when every line has
                                // both fields.
                                if (seq == 2)
                                {
                                    seq = 0;
                                    // get data
                                    UInt16 registerValue = Convert.ToUInt16(dataSplit[j].Trim(), 2);

                                    // More than 8 binary digits gives a two-byte value, otherwise
                                    // one byte. "0000000110101010" gives 0x01AA in two bytes, and
                                    // "10101010" gives 0xAA in one. More than 16 digits, or any
                                    // character other than 0 or 1, throws.
                                    if (dataSplit[j].Trim().Length > 8)
                                    {
                                        data = new BitsData(registerValue);
                                    }
                                    else
                                    {
                                        data = new BitsData(registerValue, 1);
                                    }
                                    
                                    dataList.Add(data);
                                    break; // break out of loop for j
                                }
                            }
                        }
                    }
                }
                return dataList;
            }
            catch (Exception ex) { throw ex; }
        }


        /// <summary>
        /// Returns list of offset/data pairs
        /// </summary>
        /// <returns></returns>
        public List<VrmOffsetData> GetOffsetsAndData()
        {            
            try
            {
                // read contents to memory buffer if not read already
                this.ReadDataContent();

                List<VrmOffsetData> offsetData = new List<VrmOffsetData>();

                VrmOffsetData pair = null;
                int seq = 0;
                // for all lines
                for (int i = 0; i < dataLines.Length; ++i)
                {
                    BitsData data;
                    
                    // ignore lines which start with '//' and empty lines
                    if (!dataLines[i].Trim().StartsWith("//") && dataLines[i].Trim().Length > 0)
                    {
                        // these should be either 2 or 3 lines
                        String[] dataSplit = dataLines[i].Trim().Split('\t');
                        seq = 0;
                        // create offset data pair
                        pair = new VrmOffsetData();
                        // get offset
                        UInt16 offset = (ushort)(UInt16.Parse(dataSplit[0].Trim(), NumberStyles.HexNumber) & 0x0FFF);
                        // add offset only if load extended registers was requested or loaded register is one of 
                        // basic ones
                        if (loadExtendedRegisters || offset < 0x100)
                        {
                            pair.Offset = offset;
                            // get data
                            for (int j = 0; j < dataSplit.Length; ++j)
                            {                                
                                if (String.IsNullOrEmpty(dataSplit[j]))
                                {
                                    continue;
                                }
                                seq++;
                                if (seq == 2)
                                {
                                    seq = 0;
                                    // get data
                                    UInt16 registerValue = Convert.ToUInt16(dataSplit[j].Trim(), 2);

                                    // Same width rule as GetData: more than 8 digits gives two
                                    // bytes, otherwise one.
                                    if (dataSplit[j].Trim().Length > 8)
                                    {
                                        data = new BitsData(registerValue);
                                    }
                                    else
                                    {
                                        data = new BitsData(registerValue, 1);
                                    }
                                    pair.Data = data;
                                    break; // break out of loop for j
                                }
                            }                  
                            // add pair to list
                            offsetData.Add(pair);
                        }
                    }
                }
                return offsetData;
            }
            catch (Exception ex) { throw ex; }
        }
        #endregion     
    }
}
