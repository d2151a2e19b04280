// Replacement of Intel.GALDETRO.Services.Jtag: the JTAG adapter contract and its types.
namespace Intel.GALDETRO.Services.Jtag
{
    public enum JtagInterfaceType
    {
        FTDI_JTAG = 0,
        FPGA_JTAG
    }

    public enum TDO_SHIFT_MODE
    {
        NONE = 0,
        SHIFT
    }

    public interface IJtagInterface
    {
        JtagInterfaceType GetInterfaceType();
        /// <summary>The TDO shift in force: in SHIFT mode the first shiftBits TDO bits of a scan are dropped.</summary>
        void GetShiftDetails(out TDO_SHIFT_MODE shiftMode, out uint shiftBits);
        void TdoShift(TDO_SHIFT_MODE shiftMode, uint shiftBits);
        /// <summary>Shifts sizeInBits bits of tdi into the IR (isIR) or the DR, ending in endState.</summary>
        void JtagWrite(bool isIR, byte[] tdi, int sizeInBits, uint endState);
        /// <summary>As JtagWrite, and returns the TDO bits shifted out.</summary>
        byte[] JtagWriteRead(bool isIR, byte[] tdi, int sizeInBits, ref uint bytesRead, uint endState);
        void JtagRunTest(int numberOfPulses);
        /// <summary>Sends size bytes of TDI and TMS from their offsets (FPGA JTAG).</summary>
        void JtagWrite(byte[] tdi, byte[] tms, int tdiOffset, int tmsOffset, int size, int blockSize);
        /// <summary>The TDO bytes of the last FPGA JTAG write.</summary>
        byte[] JtagRead(int size);
    }
}
