// Stand-in for a DDR4 SPD EEPROM: 512 bytes in two 256-byte pages, a one-byte offset, the page chosen by a write to 0x6C (page 0) or 0x6E (page 1).
using System;

namespace Intel.GALDETRO.Services.I2C
{
    public class SpdEeprom : IWireDevice
    {
        private const byte PAGE0 = 0x6C;
        private const byte PAGE1 = 0x6E;
        private int page;
        private byte pointer;

        public SpdEeprom()
        {
            Memory = new byte[512];
            Array.Fill(Memory, (byte)0xFF);
        }

        public byte[] Memory { get; private set; }

        /// <summary>Puts the EEPROM at address and its page selects at 0x6C and 0x6E on bus.</summary>
        public void Attach(WireBus bus, byte address)
        {
            bus.Attach(address, this);
            bus.Attach(PAGE0, new PageSelect(this, 0));
            bus.Attach(PAGE1, new PageSelect(this, 1));
        }

        /// <summary>The first byte sets the offset in the page; the rest are stored from there, the offset wrapping within the page.</summary>
        public void Write(byte[] bytes)
        {
            if (bytes.Length == 0)
            {
                return;
            }
            pointer = bytes[0];
            for (int i = 1; i < bytes.Length; i++)
            {
                Memory[page * 256 + pointer++] = bytes[i];
            }
        }

        public byte[] Read(int count)
        {
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
            {
                bytes[i] = Memory[page * 256 + pointer++];
            }
            return bytes;
        }

        /// <summary>A page select address: any write to it (data or none) selects its page.</summary>
        private class PageSelect : IWireDevice
        {
            private readonly SpdEeprom owner;
            private readonly int number;

            public PageSelect(SpdEeprom owner, int number)
            {
                this.owner = owner;
                this.number = number;
            }

            public void Write(byte[] bytes)
            {
                owner.page = number;
            }

            public byte[] Read(int count)
            {
                throw new Exception("The SPD page select addresses take writes only");
            }
        }
    }
}
