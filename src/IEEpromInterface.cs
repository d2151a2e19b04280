using System;

using Intel.GALDETRO.Common.Data;

namespace Intel.GALDETRO.Hardware.EEproms
{
    public interface IEEpromInterface
    {
        // EEprom object initialization
        bool Init();
        // EEprom object uninitialization
        void UnInit();
        //Read byte buffer
        byte[] ReadBuffer(UInt32 offset, int size);
        //Read uint buffer
        uint[] ReadUintBuffer(UInt32 offset, int size);
        //Read 4 bytes data
        uint ReadUint(UInt32 offset);
        //Read 8 bytes data
        ulong ReadUlong(UInt32 offset);
        //Read single byte data
        Byte ReadByte(UInt32 offset);
        //Read byte buffer and retrun BitsData
        BitsData Read(UInt32 offset, int size);
        //Write single byte data
        void WriteByte(UInt32 offset, byte data);
        //Write 4 bytes data
        void WriteUint(UInt32 offset, uint data);
        //Write byte buffer into eeprom
        void WriteBuffer(UInt32 offset, byte[] buffer, int startIndex, int size);
        //Write BitsData into eeprom
        void Write(UInt32 offset, BitsData data);

        /// <summary>
        /// Integer literals from 0 to 255 bind to the Byte overload, because byte converts
        /// implicitly to uint; larger literals, a u suffix or a cast select this overload.
        /// </summary>
        void SetParameters(params UInt32[] _params);
        void SetParameters(params Byte[] _params);
    }
}
