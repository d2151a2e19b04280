// Replacement of Intel.GALDETRO.Formats.IntelHex: an Intel HEX reader (data, EOF and extended-address records, checksums).
using System;
using System.Collections.Generic;
using System.IO;
using Intel.GALDETRO.Common.Data;

namespace Intel.GALDETRO.Formats.IntelHex
{
    public class IntelHexLine
    {
        public int Address { get; set; }
        public int RecordType { get; set; }
        public int ByteCount { get; set; }
        /// <summary>The record's data bytes; null for a record that holds no data.</summary>
        public BitsData Data { get; set; }
        /// <summary>The whole record in binary: count, address, type, data, checksum.</summary>
        public BitsData LineHexBuffer { get; set; }
    }

    public class IntelHex
    {
        private readonly List<IntelHexLine> records = new List<IntelHexLine>();
        private int nextRecord;

        public bool AllowPaddingData { get; set; }

        public IntelHex(string path)
        {
            int upperAddress = 0;
            int lineNumber = 0;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                lineNumber++;
                string line = rawLine.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0)
                {
                    throw new Exception(String.Format("Intel HEX line {0} is not a record", lineNumber));
                }
                byte[] bytes = Convert.FromHexString(line.Substring(1));
                if (bytes.Length != bytes[0] + 5)
                {
                    throw new Exception(String.Format("Intel HEX line {0} has a wrong byte count", lineNumber));
                }
                byte sum = 0;
                foreach (byte b in bytes)
                {
                    sum += b;
                }
                if (sum != 0)
                {
                    throw new Exception(String.Format("Intel HEX line {0} has a wrong checksum", lineNumber));
                }

                IntelHexLine record = new IntelHexLine();
                record.RecordType = bytes[3];
                record.ByteCount = bytes[0];
                record.Address = upperAddress + (bytes[1] << 8 | bytes[2]);
                record.LineHexBuffer = new BitsData(bytes);
                byte[] data = new byte[bytes[0]];
                Array.Copy(bytes, 4, data, 0, data.Length);
                // Only data records (0) and extended address records (2, 4) change what is read.
                // An end-of-file record (1) does not stop reading in this stub, so any lines after
                // it are parsed and kept too, while in Intel HEX that record is the last one of
                // the file.
                switch (record.RecordType)
                {
                    case 0:
                        record.Data = new BitsData(data);
                        break;
                    case 2:
                        upperAddress = (data[0] << 8 | data[1]) << 4;
                        break;
                    case 4:
                        upperAddress = (data[0] << 8 | data[1]) << 16;
                        break;
                }
                records.Add(record);
            }
        }

        /// <summary>
        /// Returns the records; all of them, or only the data records. A data record at or past
        /// maxAddress (when it is not 0) is an error.
        /// </summary>
        public List<IntelHexLine> ReadFile(bool allRecords, int maxAddress)
        {
            List<IntelHexLine> list = new List<IntelHexLine>();
            foreach (IntelHexLine record in records)
            {
                if (record.Data != null && maxAddress != 0 && record.Address + record.ByteCount > maxAddress)
                {
                    throw new Exception(String.Format("Intel HEX data at 0x{0:X} is past 0x{1:X}", record.Address, maxAddress));
                }
                if (allRecords || record.Data != null)
                {
                    list.Add(record);
                }
            }
            return list;
        }

        /// <summary>
        /// Regroups the data records of list into records of lineSize bytes from the first address on,
        /// filling gaps and the last record with padByte.
        /// </summary>
        public void AllignTo(List<IntelHexLine> list, int lineSize, byte padByte)
        {
            List<IntelHexLine> data = list.FindAll(delegate(IntelHexLine line) { return line.Data != null; });
            if (data.Count == 0)
            {
                return;
            }
            int start = data[0].Address - data[0].Address % lineSize;
            int end = start;
            foreach (IntelHexLine line in data)
            {
                end = Math.Max(end, line.Address + line.ByteCount);
            }
            int size = (end - start + lineSize - 1) / lineSize * lineSize;
            byte[] image = new byte[size];
            bool[] filled = new bool[size];
            Array.Fill(image, padByte);
            foreach (IntelHexLine line in data)
            {
                Array.Copy(line.Data.Data, 0, image, line.Address - start, line.ByteCount);
                Array.Fill(filled, true, line.Address - start, line.ByteCount);
            }
            if (!AllowPaddingData && Array.IndexOf(filled, false) >= 0)
            {
                throw new Exception("Intel HEX data needs padding and padding is not allowed");
            }

            list.Clear();
            for (int offset = 0; offset < size; offset += lineSize)
            {
                byte[] bytes = new byte[lineSize];
                Array.Copy(image, offset, bytes, 0, lineSize);
                IntelHexLine line = new IntelHexLine();
                line.Address = start + offset;
                line.ByteCount = lineSize;
                line.Data = new BitsData(bytes);
                list.Add(line);
            }
        }

        public int GetNumberOfRecords()
        {
            return records.Count;
        }

        /// <summary>The next count records, or null when none is left.</summary>
        public List<IntelHexLine> GetNextRecords(int count)
        {
            if (nextRecord >= records.Count)
            {
                return null;
            }
            count = Math.Min(count, records.Count - nextRecord);
            List<IntelHexLine> list = records.GetRange(nextRecord, count);
            nextRecord += count;
            return list;
        }
    }
}
