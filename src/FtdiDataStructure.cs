/*
 * Describes one queued command, either a run-test carrying only a pulse count, or an IR, DR or
 * STATE shift carrying a bit length, a TDI byte buffer and a target tap controller state. The
 * shift constructor sizes the TDI buffer, while the TDO buffer and mask stay null until
 * AllocateTdoBuffer and AllocateTdoMaskBuffer are called. The CreateObject overloads forward to
 * the matching constructors.
 */
namespace Intel.GALDETRO.Hardware.EEproms
{
    public class FtdiDataStructure
    {
        private int sizeInBits;
        private int runTestNumberOfPulses;
        private int tdoSizeInBits;
        private byte[] tdiBuffer;
        private byte[] tdoBuffer;
        private byte[] tdoMask;
        private DWTapControllerState dwTapControllerState;
        private Command cmd;

        public byte[] TdoMask
        {
            get { return tdoMask; }
            set { tdoMask = value; }
        }

        public byte[] TdoBuffer
        {
            get { return tdoBuffer; }
            set { tdoBuffer = value; }
        }

        public byte[] TdiBuffer
        {
            // There is no setter, so callers fill the returned array in place; its length is fixed
            // by the shift constructor.
            get { return tdiBuffer; }
        }

        public Command Cmd
        {
            get { return cmd; }
            set { cmd = value; }
        }

        public int RunTestNumberOfPulses
        {
            get { return runTestNumberOfPulses; }
        }

        public int SizeInBits
        {
            get { return sizeInBits; }
            set { sizeInBits = value; }
        }

        public int TdoSizeInBits
        {
            get { return tdoSizeInBits; }
            set { tdoSizeInBits = value; }
        }

        /// <summary>
        /// The shift constructor sets this to -1; the parameterless and run-test constructors leave
        /// it at 0.
        /// </summary>
        public int FirstSetBitLocation { get; set; }

        /// <summary>
        /// Each call replaces any earlier buffer with a new zeroed array; the byte count is not
        /// checked against TdoSizeInBits.
        /// </summary>
        public void AllocateTdoBuffer(int numberOfBytes)
        {
            tdoBuffer = new byte[numberOfBytes];
        }

        public void AllocateTdoMaskBuffer(int numberOfBytes)
        {
            tdoMask = new byte[numberOfBytes];
        }


        public enum Command
        {
            IR,
            DR,
            RUN_TEST,
            STATE
        }

        public enum DWTapControllerState : uint
        {
            TEST_LOGIC_STATE = 0x1,
            RUN_TEST_IDLE_STATE = 0x2,
            PAUSE_TEST_DATA_REGISTER_STATE = 0x3,
            PAUSE_INSTRUCTION_REGISTER_STATE = 0x4,
            SHIFT_TEST_DATA_REGISTER_STATE = 0x5,
            SHIFT_INSTRUCTION_REGISTER_STATE = 0x6
        }

        public DWTapControllerState DwTapControllerState
        {
            get { return dwTapControllerState; }
            set { dwTapControllerState = value; }
        }

        public FtdiDataStructure()
        {
        }

        /// <summary>
        /// FtdiDataStructure constructor for RUN TEST CMD
        /// </summary>
        /// <param name="runTestNumberOfPulses"></param>
        public FtdiDataStructure(int runTestNumberOfPulses)
        {
            // Only the pulse count and command are set, so TdiBuffer stays null and SizeInBits
            // stays 0.
            this.runTestNumberOfPulses = runTestNumberOfPulses;
            cmd = Command.RUN_TEST;
        }

        public FtdiDataStructure(Command cmd, int sizeInBits, DWTapControllerState dwTapControllerState)
        {
            // Bits are rounded up to whole bytes: 16 bits gives 16/8 = 2 bytes, 17 bits gives 17/8
            // + 1 = 3 bytes, and 0 bits gives an empty array.
            if (sizeInBits % 8 == 0)
            {
                tdiBuffer = new byte[sizeInBits/8];
            }
            else
            {
                tdiBuffer = new byte[sizeInBits/8 + 1];
            }
            this.cmd = cmd;
            this.sizeInBits = sizeInBits;
            this.dwTapControllerState = dwTapControllerState;
            this.FirstSetBitLocation = -1;
        }

        public static FtdiDataStructure CreateObject(Command cmd, int sizeInBits,
                                                     DWTapControllerState dwTapControllerState)
        {
            return new FtdiDataStructure(cmd, sizeInBits, dwTapControllerState);
        }

        public static FtdiDataStructure CreateObject(int runTestNumberOfPulses)
        {
            return new FtdiDataStructure(runTestNumberOfPulses);
        }
    }
}
