using System;
using Intel.GALDETRO.Hardware.EEproms;
using Intel.GALDETRO.Services.I2C;

namespace Intel.GALDETRO.Hardware.EEproms.Example
{
    /// <summary>
    /// Burns an image file into an AT24C02 EEPROM on the stand-in I2C bus, then reads its first bytes back.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Example <image file>");
                return 1;
            }

            WireBus bus = new WireBus();
            bus.Attach(0xA0, new MemoryEeprom(256, 1));
            I2CInterface connector = new I2CInterface(bus);

            EEprom_AT24C02 eeprom = (EEprom_AT24C02)EEpromInterfaceAccess.OpenInterfaceAT24C02(0xA0, connector);
            eeprom.e_SendMessage += Console.WriteLine;
            eeprom.BurnEEprom(args[0]);

            byte[] bytes = eeprom.ReadBuffer(0, 16);
            Console.WriteLine("First bytes: " + BitConverter.ToString(bytes));
            return 0;
        }
    }
}
