// Replacement of the tutilities SytemINIoperations: device entries (BARs, bus, device, function) from the system INI file.
using System;
using System.Globalization;
using System.IO;

namespace tutilities
{
    public static class SytemINIoperations
    {
        /// <summary>The system INI file; by default System.ini beside the program.</summary>
        public static string IniFilePath = Path.Combine(AppContext.BaseDirectory, "System.ini");

        public static UInt64 GetBarAsUlong(string deviceID, int barIndex)
        {
            return GetDeviceValue(deviceID, "BAR" + barIndex);
        }

        /// <summary>The value (decimal or 0x hex) of key in the [deviceID] section.</summary>
        public static UInt64 GetDeviceValue(string deviceID, string key)
        {
            string section = null;
            foreach (string rawLine in File.ReadAllLines(IniFilePath))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals < 0 || !String.Equals(section, deviceID, StringComparison.OrdinalIgnoreCase)
                    || !String.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string value = line.Substring(equals + 1).Trim();
                if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    return UInt64.Parse(value.Substring(2), NumberStyles.HexNumber);
                }
                return UInt64.Parse(value);
            }
            throw new Exception(String.Format("No '{0}' for device '{1}' in {2}", key, deviceID, IniFilePath));
        }
    }
}
