// Replacement of Intel.GALDETRO.Formats.Csv: a comma-separated file read record by record.
using System;
using System.Collections.Generic;
using System.IO;

namespace Intel.GALDETRO.Formats.Csv
{
    public class CsvReader
    {
        private readonly string[] lines;
        private int nextLine;

        public CsvReader(string path)
        {
            lines = File.ReadAllLines(path);
        }

        /// <summary>The fields of the current record.</summary>
        public string[] Fields { get; private set; }

        /// <summary>Moves to the next non-empty record; false at the end of the file.</summary>
        public bool ReadNextRecord()
        {
            while (nextLine < lines.Length)
            {
                string line = lines[nextLine++];
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                string[] fields = line.Split(',');
                for (int i = 0; i < fields.Length; i++)
                {
                    fields[i] = fields[i].Trim().Trim('"');
                }
                Fields = fields;
                return true;
            }
            return false;
        }
    }

    public class CsvRecords : List<string[]>
    {
    }
}
