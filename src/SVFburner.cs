/*
 * Reads an SVF or VSVF boundary-scan file, turns each statement into JTAG work stored in a
 * BufferSaver, and then plays that work out through an IJtagInterface while checking the TDO bits
 * that come back. ProgramSvfFile is the entry point: it strips comments and whitespace, splits
 * statements on ';', and sends each one to a handler. STATE, RUNTEST, SIR and SDR handlers move a
 * tracked TAP state (currentState) and append TMS bits or FtdiDataStructure entries. The
 * header/trailer settings (HIR, HDR, TIR, TDR) and ENDIR/ENDDR values persist in fields between
 * statements. StartLoadData then picks the FTDI path (entry-by-entry replay with per-entry TDO
 * checks) or the FPGA path (chunked raw TDI/TMS streaming with bit-position TDO checks). Progress
 * and status text leave through three events that may have no subscribers.
 */
namespace Intel.GALDETRO.Hardware.EEproms
{
    using System;
    using System.IO;
    using System.Text.RegularExpressions;
    using Intel.GALDETRO.Services.Jtag;
    public class SVFburner
    {
        /// <summary>
        /// Delegate that sets the progress bar and is passed from the UI application
        /// </summary>
        public event SetProgressBar e_SetProgressMax;

        /// <summary>
        /// Delegate that updates the progress bar and is passed from the UI application
        /// </summary>
        public event UpdateProgressBar e_UpdateProgressVal;

        /// <summary>
        /// Delegate that sends a string message to the UI application
        /// </summary>
        public event SendMessage e_SendMessage;

        protected int JDRIVE_RESET_TMS = 0x1D;
        protected int JDRIVE_RESET_TDI = 0x1e;
        protected int JDRIVE_START = 0x1f;
        protected int MAX_RETRY = 8000;
        /// <summary>
        /// Test clock rate in MHz used by RunTest to turn a SEC duration into a clock count: 4 *
        /// 1e6 * seconds.
        /// </summary>
        protected int TCK_FREQ = 4;
        /// <summary>
        /// Progress events fire once per this many items, so 250 FTDI entries produce updates at 0,
        /// 10, 20 and so on up to 240.
        /// </summary>
        protected int PROGRESS_MULTIPLIER = 10;
        /// <summary>
        /// Chunk size in bytes for the FPGA path; each JtagWrite and JtagRead moves this many
        /// bytes, and the first chunk's bit range (2048 * 8 = 16384 bits) bounds the early TDO
        /// check.
        /// </summary>
        protected int WRITE_BUFFER_SIZE = 2048;
        protected int BYTE_SIZE = 8;

        #region Properties

        /// <summary>
        /// Holds every TDO chunk read back on the FPGA path, laid out at the same byte offsets as
        /// TdiBuffer; it is only allocated and filled when the file is a .vsvf.
        /// </summary>
        protected byte[] readAllTdo;

        /// <summary>
        /// Cached from the interface in the constructor and used by StartLoadData to choose between
        /// the FTDI and FPGA playback routines.
        /// </summary>
        protected JtagInterfaceType jInterfaceType;
        protected IJtagInterface jtagInterface;

        // Bit string variables
        private int SDR_size;
        /// <summary>
        /// On this and the matching declarations below, only the second name gets string.Empty; the
        /// first name starts as null until a statement sets it, while the empty smask or mask value
        /// is what IRWrite and DRWrite treat as not given.
        /// </summary>
        private string SDR_tdi, SDR_smask = string.Empty;
        private int SIR_size;
        private string SIR_tdi, SIR_smask = string.Empty;
        private int TDR_size;
        private string TDR_tdi, TDR_smask = string.Empty;
        private int TIR_size;
        private string TIR_tdi, TIR_smask = string.Empty;
        private int HDR_size;
        private string HDR_tdi, HDR_smask = string.Empty;
        private int HIR_size;
        private string HIR_tdi, HIR_smask = string.Empty;
        private string SIR_tdo, SIR_tdo_mask = string.Empty;
        private string SDR_tdo, SDR_tdo_mask = string.Empty;
        /// <summary>
        /// TAP state names kept as SVF keywords; currentState is the state StatePath assumes the
        /// chain is in and must match the real TAP for the TMS paths to be right.
        /// </summary>
        private string ENDDR, ENDIR, RUNTEST_ENDSTATE, RUNTEST_BEFORE_STATE, currentState;
        /// <summary>
        /// Output of StatePath: the TMS bit count of the last computed transition, read by
        /// AddStateToTmsBuffer together with statePath.
        /// </summary>
        private int size;
        /// <summary>
        /// Output of StatePath: the TMS bits of the last computed transition, packed as an integer
        /// and paired with size.
        /// </summary>
        private int statePath;
        /// <summary>
        /// Collects all generated work for one file; ProgramSvfFile replaces it with a new instance
        /// per call, and every handler reassigns it from the Utility helper it calls.
        /// </summary>
        protected BufferSaver buffSaver;
        protected bool verifyOnly;
        /// <summary>
        /// Set by CheckFileCorrect from the file extension; VSVF turns on the full read-back and
        /// CheckForTdoData on the FPGA path.
        /// </summary>
        protected SVF_MODE svfMode;
        #endregion

        #region USER API Functions

        /// <summary>
        /// Initialize the jtag communcation layer
        /// </summary>
        /// <param name="jtagInterface">Jtag interface used for the communication</param>
        public SVFburner(IJtagInterface jtagInterface)
        {
            // The field is assigned before the null check, so a null argument still throws before
            // GetInterfaceType would dereference it.
            this.jtagInterface = jtagInterface;

            if (jtagInterface == null)
            {
                throw new Exception("Jtag interface cannot be null!");
            }

               jInterfaceType = jtagInterface.GetInterfaceType();
                
            // Puts the tracked TAP state at RESET with IDLE as the default end states, which is
            // what StatePath expects before the first statement.
            UpdateInitialStates();
        }

        /// <summary>
        /// Resets the initial tap controller states
        /// </summary>
        protected void UpdateInitialStates()
        {
            // ENDDR and ENDIR default to IDLE, so SDR and SIR finish in Run-Test/Idle unless an
            // ENDDR or ENDIR statement changes them.
            ENDDR = "IDLE";
            ENDIR = "IDLE";
            // An empty RUNTEST end state means RunTest does not add a trailing state move until a
            // RUNTEST statement names an ENDSTATE.
            RUNTEST_ENDSTATE = "";
            RUNTEST_BEFORE_STATE = "IDLE";
            // The tracked state starts at RESET, so the first StatePath call picks its path from
            // the RESET rows.
            currentState = "RESET";
        }

        /// <summary>
        /// Builds a STATE-command entry for the FTDI replay whose end TAP state matches the SVF
        /// name; any name outside the six handled here leaves the default of Run-Test/Idle.
        /// </summary>
        private FtdiDataStructure GetFtdiStateObject(string nextState)
        {
            FtdiDataStructure stateObj = FtdiDataStructure.CreateObject(
                FtdiDataStructure.Command.STATE, 16,
                FtdiDataStructure.DWTapControllerState.RUN_TEST_IDLE_STATE);
            switch (nextState)
            {
                case "RESET":
                    stateObj.DwTapControllerState =
                        FtdiDataStructure.DWTapControllerState.TEST_LOGIC_STATE;
                    break;
                case "IDLE":
                    stateObj.DwTapControllerState =
                        FtdiDataStructure.DWTapControllerState.RUN_TEST_IDLE_STATE;
                    break;
                case "IRPAUSE":
                    stateObj.DwTapControllerState =
                        FtdiDataStructure.DWTapControllerState.PAUSE_INSTRUCTION_REGISTER_STATE;
                    break;
                case "DRPAUSE":
                    stateObj.DwTapControllerState =
                        FtdiDataStructure.DWTapControllerState.PAUSE_TEST_DATA_REGISTER_STATE;
                    break;
                case "DRSHIFT":
                    stateObj.DwTapControllerState =
                        FtdiDataStructure.DWTapControllerState.SHIFT_TEST_DATA_REGISTER_STATE;
                    break;
                case "IRSHIFT":
                    stateObj.DwTapControllerState =
                        FtdiDataStructure.DWTapControllerState.SHIFT_INSTRUCTION_REGISTER_STATE;
                    break;
                default:
                    break;
            }
            return stateObj;
        }

        /// <summary>
        /// Executes a running test by moving into the next state
        /// </summary>
        /// <param name="nextState"></param>
        protected void State(string nextState)
        {
            // Moves the tracked state for the FPGA stream only: it adds TMS bits but, unlike the
            // array overload, adds no FtdiDataStructure entry, so the FTDI replay sees no separate
            // step for this move.
            try
            {
                StatePath(nextState);
                buffSaver = Utility.AddStateToTmsBuffer(statePath, size, buffSaver);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Handles an SVF STATE statement split into tokens; index 0 is the keyword itself and is
        /// skipped by the name filter, and each stable state named after it is applied in order.
        /// </summary>
        protected void State(string[] nextState)
        {
            try
            {
                for (int i = 0; i < nextState.Length; i++)
                {
                    // Only these six stable states are acted on; any other token, such as a
                    // transient state name, is ignored and neither the tracked state nor the
                    // buffers change for it.
                    if (nextState[i] == "DRPAUSE" || nextState[i] == "DRSHIFT" || nextState[i] == "IDLE" ||
                        nextState[i] == "IRPAUSE" || nextState[i] == "IRSHIFT" || nextState[i] == "RESET")
                    {
                        StatePath(nextState[i]);

                        // Each step is recorded twice: as a STATE entry for the FTDI replay and as
                        // TMS bits for the FPGA stream, so both playback paths reach the same
                        // state.
                        FtdiDataStructure stateObj = GetFtdiStateObject(nextState[i]);
                        buffSaver.FtdiDataStructureList.Add(stateObj);

                        buffSaver = Utility.AddStateToTmsBuffer(statePath, size, buffSaver);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Calculates the TMS state and size needed to move from the current state the the next state
        /// </summary>
        /// <param name="nextState">The next state</param>
        protected void StatePath(string nextState)
        {
            try
            {
                if (currentState == "RESET" && nextState == "RESET")
                {
                    // Six TMS ones; five consecutive ones reach Test-Logic-Reset from any TAP
                    // state, so this pair always lands in reset.
                    statePath = 0x3F;
                    size = 6;
                }
                else if (currentState == "RESET" && nextState == "IDLE")
                {
                    statePath = 0;
                    size = 1;
                }
                else if (currentState == "RESET" && nextState == "DRPAUSE")
                {
                    // 10 with size 5 reads low bit first as 0,1,0,1,0: Idle, Select-DR,
                    // Capture-DR, Exit1-DR, Pause-DR.
                    statePath = 10;
                    size = 5;
                }
                else if (currentState == "RESET" && nextState == "IRPAUSE")
                {
                    statePath = 22;
                    size = 6;
                }
                else if (currentState == "RESET" && nextState == "IRSHIFT")
                {
                    statePath = 6;
                    size = 5;
                }
                else if (currentState == "RESET" && nextState == "DRSHIFT")
                {
                    statePath = 2;
                    size = 4;
                }
                else if (currentState == "IDLE" && nextState == "RESET")
                {
                    statePath = 7;
                    size = 3;
                }
                else if (currentState == "IDLE" && nextState == "IDLE")
                {
                    // Staying in IDLE still emits one TMS zero, which keeps the TAP in
                    // Run-Test/Idle for one clock.
                    statePath = 0;
                    size = 1;
                }
                else if (currentState == "IDLE" && nextState == "DRPAUSE")
                {
                    statePath = 5;
                    size = 4;
                }
                else if (currentState == "IDLE" && nextState == "IRPAUSE")
                {
                    statePath = 11;
                    size = 5;
                }
                else if (currentState == "IDLE" && nextState == "IRSHIFT")
                {
                    statePath = 3;
                    size = 4;
                }
                else if (currentState == "IDLE" && nextState == "DRSHIFT")
                {
                    statePath = 1;
                    size = 3;
                }
                else if (currentState == "DRPAUSE" && nextState == "RESET")
                {
                    statePath = 0x1F;
                    size = 5;
                }
                else if (currentState == "DRPAUSE" && nextState == "IDLE")
                {
                    statePath = 3;
                    size = 3;
                }
                else if (currentState == "DRPAUSE" && nextState == "DRPAUSE")
                {
                    statePath = 0x17;
                    size = 6;
                }
                else if (currentState == "DRPAUSE" && nextState == "IRPAUSE")
                {
                    statePath = 0x2F;
                    size = 7;
                }
                else if (currentState == "DRPAUSE" && nextState == "IRSHIFT")
                {
                    statePath = 0xF;
                    size = 6;
                }
                else if (currentState == "DRPAUSE" && nextState == "DRSHIFT")
                {
                    statePath = 0x0B;
                    size = 6;
                }
                else if (currentState == "IRPAUSE" && nextState == "RESET")
                {
                    statePath = 0x1F;
                    size = 5;
                }
                else if (currentState == "IRPAUSE" && nextState == "IDLE")
                {
                    statePath = 3;
                    size = 3;
                }
                else if (currentState == "IRPAUSE" && nextState == "DRPAUSE")
                {
                    statePath = 0x17;
                    size = 6;
                }
                else if (currentState == "IRPAUSE" && nextState == "IRPAUSE")
                {
                    statePath = 0x2F;
                    size = 7;
                }
                else if (currentState == "IRPAUSE" && nextState == "IRSHIFT")
                {
                    statePath = 0x1B;
                    size = 7;
                }
                else if (currentState == "IRPAUSE" && nextState == "DRSHIFT")
                {
                    statePath = 7;
                    size = 5;
                }
                else if (currentState == "IRSHIFT" && nextState == "RESET")
                {
                    statePath = 15;
                    size = 4;
                }
                else if (currentState == "IRSHIFT" && nextState == "IDLE")
                {
                    statePath = 1;
                    size = 2;
                }
                else if (currentState == "IRSHIFT" && nextState == "DRPAUSE")
                {
                    statePath = 0x0B;
                    size = 5;
                }
                else if (currentState == "IRSHIFT" && nextState == "IRPAUSE")
                {
                    // IRSHIFT to IRPAUSE is one zero bit here; the SIR path relies on the exit
                    // from Shift-IR having been made by the shift itself, so that single bit is
                    // the only thing this entry adds.
                    statePath = 0x0;
                    size = 1;
                }
                else if (currentState == "IRSHIFT" && nextState == "IRSHIFT")
                {
                    statePath = 0X07;
                    size = 5;
                }
                else if (currentState == "IRSHIFT" && nextState == "DRSHIFT")
                {
                    statePath = 3;
                    size = 4;
                }
                else if (currentState == "DRSHIFT" && nextState == "RESET")
                {
                    statePath = 15;
                    size = 4;
                }
                else if (currentState == "DRSHIFT" && nextState == "IDLE")
                {
                    statePath = 1;
                    size = 2;
                }
                else if (currentState == "DRSHIFT" && nextState == "DRPAUSE")
                {
                    // Same single zero as IRSHIFT to IRPAUSE, taking the DR side of the same
                    // transition.
                    statePath = 0;
                    size = 1;
                }
                else if (currentState == "DRSHIFT" && nextState == "IRPAUSE")
                {
                    statePath = 0x17;
                    size = 6;
                }
                else if (currentState == "DRSHIFT" && nextState == "IRSHIFT")
                {
                    statePath = 0x07;
                    size = 5;
                }
                else if (currentState == "DRSHIFT" && nextState == "DRSHIFT")
                {
                    statePath = 3;
                    size = 4;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The tracked state is updated even when no row matched, so an unsupported pair
                // keeps the statePath and size of the previous call but still moves currentState.
                currentState = nextState;
            }
        }
        /// <summary>
        /// Parses a TDR statement: the bit count is token 1, and a zero count sets the trailer TDI
        /// to "0" so DRWrite skips the trailer.
        /// </summary>
        protected void TdrInspect(string[] str)
        {
            try
            {
                // Int32.Parse throws on a missing or non-numeric length, and that exception leaves
                // the parse of the whole file.
                TDR_size = Int32.Parse(str[1]);
                if (TDR_size == 0)
                {
                    TDR_tdi = "0";
                }
                else
                {
                    for (int i = 0; i < str.Length; i++)
                    {
                        // TDI may appear as its own token followed by the bracketed value, or
                        // glued to it as TDI(..) when the file had no space; both spellings are
                        // handled.
                        if (str[i] == Names.TDI) { TDR_tdi = Utility.RemoveBrackets(str[i + 1]); }
                        else if (str[i].StartsWith(Names.TDI)) { TDR_tdi = Utility.RemoveBrackets(Names.TDI, str[i]); }
                        // An SMASK not given keeps its value from an earlier TDR statement;
                        // nothing here clears it.
                        if (str[i] == Names.SMASK) { TDR_smask = Utility.RemoveBrackets(str[i + 1]); }
                        else if (str[i].StartsWith(Names.SMASK)) { TDR_smask = Utility.RemoveBrackets(Names.SMASK, str[i]); }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Same parsing as TdrInspect for the instruction-register trailer, stored in the TIR
        /// fields read by IRWrite.
        /// </summary>
        protected void TirInspect(string[] str)
        {
            try
            {
                TIR_size = Int32.Parse(str[1]);

                if (TIR_size == 0)
                {
                    TIR_tdi = "0";
                }
                else
                {
                    for (int i = 0; i < str.Length; i++)
                    {
                        if (str[i] == Names.TDI) { TIR_tdi = Utility.RemoveBrackets(str[i + 1]); }
                        else if (str[i].StartsWith(Names.TDI)) { TIR_tdi = Utility.RemoveBrackets(Names.TDI, str[i]); }
                        if (str[i] == Names.SMASK) { TIR_smask = Utility.RemoveBrackets(str[i + 1]); }
                        else if (str[i].StartsWith(Names.SMASK)) { TIR_smask = Utility.RemoveBrackets(Names.SMASK, str[i]); }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Same parsing for the instruction-register header, stored in the HIR fields that IRWrite
        /// places in front of the SIR data.
        /// </summary>
        protected void HirInspect(string[] str)
        {
            try
            {
                HIR_size = Int32.Parse(str[1]);
                if (HIR_size == 0)
                {
                    HIR_tdi = "0";
                }
                else
                {
                    for (int i = 0; i < str.Length; i++)
                    {
                        if (str[i] == Names.TDI) { HIR_tdi = Utility.RemoveBrackets(str[i + 1]); }
                        else if (str[i].StartsWith(Names.TDI)) { HIR_tdi = Utility.RemoveBrackets(Names.TDI, str[i]); }
                        if (str[i] == Names.SMASK) { HIR_smask = Utility.RemoveBrackets(str[i + 1]); }
                        else if (str[i].StartsWith(Names.SMASK)) { HIR_smask = Utility.RemoveBrackets(Names.SMASK, str[i]); }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Same parsing for the data-register header, stored in the HDR fields that DRWrite places
        /// in front of the SDR data.
        /// </summary>
        protected void HdrInspect(string[] str)
        {
            try
            {
                HDR_size = Int32.Parse(str[1]);
                if (HDR_size == 0)
                {
                    HDR_tdi = "0";
                }
                else
                {
                    for (int i = 0; i < str.Length; i++)
                    {
                        if (str[i] == Names.TDI) { HDR_tdi = Utility.RemoveBrackets(str[i + 1]); }
                        else if (str[i].StartsWith(Names.TDI)) { HDR_tdi = Utility.RemoveBrackets(Names.TDI, str[i]); }
                        if (str[i] == Names.SMASK) { HDR_smask = Utility.RemoveBrackets(str[i + 1]); }
                        else if (str[i].StartsWith(Names.SMASK)) { HDR_smask = Utility.RemoveBrackets(Names.SMASK, str[i]); }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Parses an SIR statement and immediately emits it through IRWrite, so header, trailer and
        /// ENDIR settings must come earlier in the file.
        /// </summary>
        protected void SirInspect(string[] str)
        {
            // TDO is cleared each time, so an SIR without TDO does not compare against the
            // previous statement's expected value; TDI, SMASK and MASK are not cleared and carry
            // over when omitted.
            SIR_tdo = "";
            try
            {
                SIR_size = Int32.Parse(str[1]);
                for (int i = 0; i < str.Length; i++)
                {
                    if (str[i] == Names.TDI) { SIR_tdi = Utility.RemoveBrackets(str[i + 1]); }
                    else if (str[i].StartsWith(Names.TDI)) { SIR_tdi = Utility.RemoveBrackets(Names.TDI, str[i]); }
                    if (str[i] == Names.SMASK) { SIR_smask = Utility.RemoveBrackets(str[i + 1]); }
                    else if (str[i].StartsWith(Names.SMASK)) { SIR_smask = Utility.RemoveBrackets(Names.SMASK, str[i]); }
                    // Names.MASK and Names.TDO are read into the TDO mask and expected TDO that
                    // IRWrite turns into comparison data.
                    if (str[i] == Names.MASK) { SIR_tdo_mask = Utility.RemoveBrackets(str[i + 1]); }
                    else if (str[i].StartsWith(Names.MASK)) { SIR_tdo_mask = Utility.RemoveBrackets(Names.MASK, str[i]); }
                    if (str[i] == Names.TDO) { SIR_tdo = Utility.RemoveBrackets(str[i + 1]); }
                    else if (str[i].StartsWith(Names.TDO)) { SIR_tdo = Utility.RemoveBrackets(Names.TDO, str[i]); }
                }
                IRWrite();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Parses an SDR statement and emits it at once through DRWrite; field handling matches
        /// SirInspect but targets the SDR fields.
        /// </summary>
        protected void SdrInspect(string[] str)
        {
            SDR_tdo = "";
            try
            {
                SDR_size = Int32.Parse(str[1]);
                for (int i = 0; i < str.Length; i++)
                {
                    if (str[i] == Names.TDI) { SDR_tdi = Utility.RemoveBrackets(str[i + 1]); }
                    else if (str[i].StartsWith(Names.TDI)) { SDR_tdi = Utility.RemoveBrackets(Names.TDI, str[i]); }
                    if (str[i] == Names.SMASK) { SDR_smask = Utility.RemoveBrackets(str[i + 1]); }
                    else if (str[i].StartsWith(Names.SMASK)) { SDR_smask = Utility.RemoveBrackets(Names.SMASK, str[i]); }
                    if (str[i] == Names.MASK) { SDR_tdo_mask = Utility.RemoveBrackets(str[i + 1]); }
                    else if (str[i].StartsWith(Names.MASK)) { SDR_tdo_mask = Utility.RemoveBrackets(Names.MASK, str[i]); }
                    if (str[i] == Names.TDO) { SDR_tdo = Utility.RemoveBrackets(str[i + 1]); }
                    else if (str[i].StartsWith(Names.TDO)) { SDR_tdo = Utility.RemoveBrackets(Names.TDO, str[i]); }
                }
                DRWrite();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Turns the parsed header, SIR and trailer fields into one IR scan: it moves to IRSHIFT,
        /// converts each hex string to bytes, fills any missing mask with 0xFF bytes, combines
        /// everything into the buffers, then tags the new entry and moves to ENDIR.
        /// </summary>
        protected void IRWrite()
        {
            byte[] bHIR_tdi = null, bHIR_smask = null, bSIR_tdi = null, bSIR_smask = null;
            byte[] bSIR_tdo_mask = null;
            byte[] bSIR_tdo = null;
            byte[] bTIR_tdi = null, bTIR_smask = null;
            try
            {
                // The move to IRSHIFT adds TMS bits only, through the single-name State overload.
                State("IRSHIFT");

                // The header is included only when HIR gave a non-zero length; otherwise its byte
                // arrays stay null for CombineBuffers.
                if (HIR_size != 0)
                {
                    bHIR_tdi = Utility.StringToByteArray(HIR_tdi);
                    if (HIR_smask != String.Empty) { bHIR_smask = Utility.StringToByteArray(HIR_smask); }
                    else
                    {
                        // With no SMASK every bit counts, so the default mask is all 0xFF bytes,
                        // the same length as the TDI bytes.
                        bHIR_smask = new byte[bHIR_tdi.Length];
                        for (int i = 0; i < bHIR_smask.Length; i++)
                        {
                            bHIR_smask[i] = 255;
                        }
                    }
                }

                bSIR_tdi = Utility.StringToByteArray(SIR_tdi);
                if (SIR_smask != String.Empty) { bSIR_smask = Utility.StringToByteArray(SIR_smask); }
                else
                {
                    bSIR_smask = new byte[bSIR_tdi.Length];
                    for (int i = 0; i < bSIR_smask.Length; i++)
                    {
                        bSIR_smask[i] = 255;
                    }
                }

                // Expected TDO and its mask are built only when the SIR statement carried TDO;
                // otherwise both stay null and no read-back is set up for this scan.
                if (SIR_tdo != "")
                {
                    bSIR_tdo = Utility.StringToByteArray(SIR_tdo);
                    if (SIR_tdo_mask != String.Empty)
                        bSIR_tdo_mask = Utility.StringToByteArray(SIR_tdo_mask);
                    else
                    {
                        // With TDO but no MASK, every TDO bit is compared, so the mask is all 0xFF
                        // bytes.
                        bSIR_tdo_mask = new byte[bSIR_tdo.Length];
                        for (int i = 0; i < bSIR_tdo_mask.Length; i++)
                        {
                            bSIR_tdo_mask[i] = 255;
                        }
                    }
                }

                if (TIR_size != 0)
                {
                    bTIR_tdi = Utility.StringToByteArray(TIR_tdi);
                    if (TIR_smask != String.Empty) { bTIR_smask = Utility.StringToByteArray(TIR_smask); }
                    else
                    {
                        bTIR_smask = new byte[bTIR_tdi.Length];
                        for (int i = 0; i < bTIR_smask.Length; i++)
                        {
                            bTIR_smask[i] = 255;
                        }
                    }
                }

                // All eleven pieces, including the size of each part in bits, are passed to
                // CombineBuffers together, which returns the updated BufferSaver.
                buffSaver = Utility.CombineBuffers(bHIR_tdi, bHIR_smask, HIR_size, bSIR_tdi, bSIR_smask, SIR_size, bTIR_tdi, bTIR_smask, TIR_size, bSIR_tdo, bSIR_tdo_mask, buffSaver);
                // The entry at the end of the list after CombineBuffers is marked as an IR scan so
                // the FTDI replay shifts it into the instruction register.
                buffSaver.FtdiDataStructureList[buffSaver.FtdiDataStructureList.Count - 1].Cmd = FtdiDataStructure.Command.IR;

                // The entry's end state follows ENDIR, so the FTDI driver leaves the TAP where the
                // SVF expects after the shift; an ENDIR outside these six names keeps whatever end
                // state the entry already had.
                switch (ENDIR)
                {
                    case "RESET":
                        buffSaver.FtdiDataStructureList[buffSaver.FtdiDataStructureList.Count - 1].DwTapControllerState =
                            FtdiDataStructure.DWTapControllerState.TEST_LOGIC_STATE;
                        break;
                    case "IDLE":
                        buffSaver.FtdiDataStructureList[buffSaver.FtdiDataStructureList.Count - 1].DwTapControllerState =
                            FtdiDataStructure.DWTapControllerState.RUN_TEST_IDLE_STATE;
                        break;
                    case "IRPAUSE":
                        buffSaver.FtdiDataStructureList[buffSaver.FtdiDataStructureList.Count - 1].DwTapControllerState =
                            FtdiDataStructure.DWTapControllerState.PAUSE_INSTRUCTION_REGISTER_STATE;
                        break;
                    case "DRPAUSE":
                        buffSaver.FtdiDataStructureList[buffSaver.FtdiDataStructureList.Count - 1].DwTapControllerState =
                            FtdiDataStructure.DWTapControllerState.PAUSE_TEST_DATA_REGISTER_STATE;
                        break;
                    case "DRSHIFT":
                        buffSaver.FtdiDataStructureList[buffSaver.FtdiDataStructureList.Count - 1].DwTapControllerState =
                            FtdiDataStructure.DWTapControllerState.SHIFT_TEST_DATA_REGISTER_STATE;
                        break;
                    case "IRSHIFT":
                        buffSaver.FtdiDataStructureList[buffSaver.FtdiDataStructureList.Count - 1].DwTapControllerState =
                            FtdiDataStructure.DWTapControllerState.SHIFT_INSTRUCTION_REGISTER_STATE;
                        break;
                    default:
                        break;
                }
                //Moving to target state
                State(ENDIR);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// DR counterpart of IRWrite: moves to DRSHIFT, builds header, SDR and trailer bytes with
        /// all-ones default masks, combines them, tags the entry as DR with the ENDDR end state,
        /// then moves to ENDDR.
        /// </summary>
        protected void DRWrite()
        {
            byte[] bHDR_tdi = null, bHDR_smask = null, bSDR_tdi = null, bSDR_smask = null;
            byte[] bSDR_tdo_mask = null;
            byte[] bSDR_tdo = null;
            byte[] bTDR_tdi = null, bTDR_smask = null;
            try
            {
                State("DRSHIFT");
                // The header part is skipped when HDR gave zero length, leaving its arrays null.
                if (HDR_size != 0)
                {
                    bHDR_tdi = Utility.StringToByteArray(HDR_tdi);
                    if (HDR_smask != String.Empty) { bHDR_smask = Utility.StringToByteArray(HDR_smask); }
                    else
                    {
                        bHDR_smask = new byte[bHDR_tdi.Length];
                        for (int i = 0; i < bHDR_smask.Length; i++)
                        {
                            bHDR_smask[i] = 255;
                        }
                    }
                }

                bSDR_tdi = Utility.StringToByteArray(SDR_tdi);
                if (SDR_smask != String.Empty) { bSDR_smask = Utility.StringToByteArray(SDR_smask); }
                else
                {
                    bSDR_smask = new byte[bSDR_tdi.Length];
                    for (int i = 0; i < bSDR_smask.Length; i++)
                    {
                        bSDR_smask[i] = 255;
                    }
                }

                // An empty SDR_tdo means this scan has no expected TDO, so nothing is compared for
                // it.
                if (SDR_tdo != "")
                {
                    bSDR_tdo = Utility.StringToByteArray(SDR_tdo);
                    if (SDR_tdo_mask != String.Empty)
                        bSDR_tdo_mask = Utility.StringToByteArray(SDR_tdo_mask);
                    else
                    {
                        bSDR_tdo_mask = new byte[bSDR_tdo.Length];
                        for (int i = 0; i < bSDR_tdo_mask.Length; i++)
                        {
                            bSDR_tdo_mask[i] = 255;
                        }
                    }
                }

                if (TDR_size != 0)
                {
                    bTDR_tdi = Utility.StringToByteArray(TDR_tdi);
                    if (TDR_smask != String.Empty) { bTDR_smask = Utility.StringToByteArray(TDR_smask); }
                    else
                    {
                        bTDR_smask = new byte[bTDR_tdi.Length];
                        for (int i = 0; i < bTDR_smask.Length; i++)
                        {
                            bTDR_smask[i] = 255;
                        }
                    }
                }

                buffSaver = Utility.CombineBuffers(bHDR_tdi, bHDR_smask, HDR_size, bSDR_tdi, bSDR_smask, SDR_size, bTDR_tdi, bTDR_smask, TDR_size, bSDR_tdo, bSDR_tdo_mask, buffSaver);
                // Marked as DR so the FTDI replay calls the interface with its IR flag false.
                buffSaver.FtdiDataStructureList[buffSaver.FtdiDataStructureList.Count - 1].Cmd = FtdiDataStructure.Command.DR;

                switch (ENDDR)
                {
                    case "RESET":
                        buffSaver.FtdiDataStructureList[buffSaver.FtdiDataStructureList.Count - 1].DwTapControllerState =
                            FtdiDataStructure.DWTapControllerState.TEST_LOGIC_STATE;
                        break;
                    case "IDLE":
                        buffSaver.FtdiDataStructureList[buffSaver.FtdiDataStructureList.Count - 1].DwTapControllerState =
                            FtdiDataStructure.DWTapControllerState.RUN_TEST_IDLE_STATE;
                        break;
                    case "IRPAUSE":
                        buffSaver.FtdiDataStructureList[buffSaver.FtdiDataStructureList.Count - 1].DwTapControllerState =
                            FtdiDataStructure.DWTapControllerState.PAUSE_INSTRUCTION_REGISTER_STATE;
                        break;
                    case "DRPAUSE":
                        buffSaver.FtdiDataStructureList[buffSaver.FtdiDataStructureList.Count - 1].DwTapControllerState =
                            FtdiDataStructure.DWTapControllerState.PAUSE_TEST_DATA_REGISTER_STATE;
                        break;
                    case "DRSHIFT":
                        buffSaver.FtdiDataStructureList[buffSaver.FtdiDataStructureList.Count - 1].DwTapControllerState =
                            FtdiDataStructure.DWTapControllerState.SHIFT_TEST_DATA_REGISTER_STATE;
                        break;
                    case "IRSHIFT":
                        buffSaver.FtdiDataStructureList[buffSaver.FtdiDataStructureList.Count - 1].DwTapControllerState =
                            FtdiDataStructure.DWTapControllerState.SHIFT_INSTRUCTION_REGISTER_STATE;
                        break;
                    default:
                        break;
                }
                //Moving to target state
                State(ENDDR);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Handles a RUNTEST statement: finds the end state and the clock count, moves to the run
        /// state, adds the run-test pulses, then moves to the end state if one is known.
        /// </summary>
        private void RunTest(string[] arr)
        {
            // One clock is used when neither a TCK nor a SEC count is found.
            int runtest_count = 1;
            try
            {
                for (int i = 0; i < arr.Length; i++)
                {
                    // The token after ENDSTATE is stored in a field, so it also applies to later
                    // RUNTEST statements that do not name their own.
                    if (arr[i] == Names.ENDSTATE)
                    {
                        RUNTEST_ENDSTATE = arr[i + 1];
                    }
                    if (arr[i] == Names.TCK)
                    {
                        // The clock count is the token just before TCK, for example "RUNTEST 1000
                        // TCK" gives 1000.
                        runtest_count = Int32.Parse(arr[i - 1]);
                    }
                    if (arr[i] == Names.SEC)
                    {
                        // Time is turned into clocks at TCK_FREQ MHz: "RUNTEST 0.01 SEC" gives 4 *
                        // 1e6 * 0.01 = 40000; InvariantCulture keeps the decimal point readable on
                        // any system locale. A SEC after TCK in the same statement replaces the
                        // TCK count.
                        runtest_count = (int)(TCK_FREQ * 1e6 * (Double.Parse(arr[i - 1], System.Globalization.CultureInfo.InvariantCulture)));
                    }
                }

                // Token 1 names the run state only when it is one of these four; otherwise the run
                // state from an earlier RUNTEST, or IDLE at first, is used.
                if (arr[1] == "IDLE" || arr[1] == "IRPAUSE" || arr[1] == "DRPAUSE" || arr[1] == "RESET")
                {
                    RUNTEST_BEFORE_STATE = arr[1].Trim();
                }
                State(RUNTEST_BEFORE_STATE);
                buffSaver = Utility.AddRunTestToBuffer(runtest_count, buffSaver);

                if (RUNTEST_ENDSTATE != "")
                {
                    State(RUNTEST_ENDSTATE);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion USER API Functions

        #region Private Functions
        /// <summary>
        /// Replays the collected buffers on the hardware; an interface type other than these two
        /// makes the call do nothing.
        /// </summary>
        private void StartLoadData()
        {
            switch (jInterfaceType)
            {
                case JtagInterfaceType.FPGA_JTAG:
                    StartLoadDataFpgaInterface();
                    break;

                case JtagInterfaceType.FTDI_JTAG:
                    StartLoadDataFtdiInterface();
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// FTDI playback: checks the chain length, prints the device IDs, then walks every
        /// FtdiDataStructure entry in order, issuing IR and DR scans, run-test pulses and state
        /// moves, and compares TDO for entries that expect it.
        /// </summary>
        private void StartLoadDataFtdiInterface()
        {
            uint uiBytesWritten = 0;
            byte[] readTdoBuffer = null;
            int Chain_Length = 0;

            try
            {
                SendMessage("Programming in process");
                _SetProgressBarMax(buffSaver.FtdiDataStructureList.Count);
                // The chain length is measured before any SVF data is sent; zero or negative
                // (nothing found) and more than 20 devices both stop programming with an
                // exception.
                Chain_Length = CountChainLengthFtdi(jtagInterface);

                if (Chain_Length > 20)
                    throw new Exception(String.Format("Too many devices detected on chain: {0}", Chain_Length));

                if (Chain_Length <= 0)
                    throw new Exception(String.Format("Detected {0} devices on chain", Chain_Length));


                SendMessage(String.Format("Detected {0} device on chain", Chain_Length));
                ReadDeviceId(jtagInterface, Chain_Length);
                for (int i = 0; i < buffSaver.FtdiDataStructureList.Count; i++)
                {
                    if ((i % PROGRESS_MULTIPLIER) == 0)
                    {
                        _UpdateProgressVal(i);
                    }

                    switch (buffSaver.FtdiDataStructureList[i].Cmd)
                    {
                        case FtdiDataStructure.Command.IR:
                            if (buffSaver.FtdiDataStructureList[i].TdoSizeInBits > 0)
                            {
                                // Entries that expect TDO use the write-and-read call so the
                                // returned bits can be compared below; the first argument is true
                                // for IR scans and false for DR scans.
                                readTdoBuffer = jtagInterface.JtagWriteRead(true,
                                    buffSaver.FtdiDataStructureList[i].TdiBuffer,
                                    buffSaver.FtdiDataStructureList[i].SizeInBits, ref uiBytesWritten,
                                    (uint)buffSaver.FtdiDataStructureList[i].DwTapControllerState);
                            }
                            else
                            {
                                jtagInterface.JtagWrite(true, buffSaver.FtdiDataStructureList[i].TdiBuffer,
                                    buffSaver.FtdiDataStructureList[i].SizeInBits,
                                    (uint)buffSaver.FtdiDataStructureList[i].DwTapControllerState);
                            }
                            break;
                        case FtdiDataStructure.Command.DR:
                            if (buffSaver.FtdiDataStructureList[i].TdoSizeInBits > 0)
                            {
                                readTdoBuffer = jtagInterface.JtagWriteRead(false,
                                    buffSaver.FtdiDataStructureList[i].TdiBuffer,
                                    buffSaver.FtdiDataStructureList[i].SizeInBits, ref uiBytesWritten,
                                    (uint)buffSaver.FtdiDataStructureList[i].DwTapControllerState);
                            }
                            else
                            {
                                jtagInterface.JtagWrite(false, buffSaver.FtdiDataStructureList[i].TdiBuffer,
                                    buffSaver.FtdiDataStructureList[i].SizeInBits,
                                    (uint)buffSaver.FtdiDataStructureList[i].DwTapControllerState);
                            }
                            break;
                        case FtdiDataStructure.Command.RUN_TEST:
                            jtagInterface.JtagRunTest(buffSaver.FtdiDataStructureList[i].RunTestNumberOfPulses);
                            break;
                        case FtdiDataStructure.Command.STATE:
                            // State entries are sent as a DR-flagged write with the entry's TDI
                            // and end state; the driver uses the end state to move the TAP.
                            jtagInterface.JtagWrite(false, buffSaver.FtdiDataStructureList[i].TdiBuffer,
                                buffSaver.FtdiDataStructureList[i].SizeInBits,
                                (uint)buffSaver.FtdiDataStructureList[i].DwTapControllerState);
                            break;
                    }

                    // Only entries with expected TDO are compared, against the buffer read back
                    // for this entry; a mismatch throws and ends playback.
                    if (buffSaver.FtdiDataStructureList[i].TdoSizeInBits > 0)
                    {
                        CompareFtdiTdoData(readTdoBuffer, buffSaver.FtdiDataStructureList[i].TdoBuffer,
                            buffSaver.FtdiDataStructureList[i].TdoMask);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The progress bar is set back to 0 whether playback succeeds or fails.
                _UpdateProgressVal(0);
            }
        }
        /// <summary>
        /// Reads the device id from the jtag interface
        /// </summary>
        /// <param name="_interfcae">The jtag inbterface to read the data from</param>
        /// <param name="chain_length">The length of the jtag chain</param>

        public void ReadDeviceId(IJtagInterface _interfcae, int chain_length)
        {
            // Reused first for the saved TDO-shift byte count, which is restored at the end.
            uint bytesWritten = 0;
            int j = 0;
            // Reads 1024 bytes (8192 bits) of DR, far more than the 32 bits per device printed
            // below.
            int id_bits_to_read = 1024 * 8;
            byte[] deviceId = new byte[1024];
            byte[] shiftPattern = new byte[1024];
            uint bytesRead = 0;
            TDO_SHIFT_MODE shiftMode;
            // The current TDO shift settings are saved and shifting is set to 0 bytes for the ID
            // read, then put back afterwards.
            _interfcae.GetShiftDetails(out shiftMode, out bytesWritten);
            // settig tdo mode
            _interfcae.TdoShift(shiftMode, 0);


            for (; j < 1024; j++)
            {
                shiftPattern[j] = 255;
            }

            //preparing for reading id
            _interfcae.JtagWrite(true, shiftPattern, 16, (uint)FtdiDataStructure.DWTapControllerState.TEST_LOGIC_STATE);

            //reading id from all the devices
            deviceId = _interfcae.JtagWriteRead(false, shiftPattern, id_bits_to_read, ref bytesRead, (uint)FtdiDataStructure.DWTapControllerState.RUN_TEST_IDLE_STATE);
            j = 0;
            for (; j < chain_length; j++)
            {
                // Each device takes four bytes, low byte first, so bytes 3, 2, 1, 0 are printed as
                // one 32-bit hex value; device 1 comes from the first four bytes read.
                SendMessage(string.Format("Device{0}: 0x{1:x2}{2:x2}{3:x2}{4:x2}", j + 1, deviceId[3 + j * 4], deviceId[2 + j * 4], deviceId[1 + j * 4], deviceId[0 + j * 4]));
            }

            //restoring tdo mode
            _interfcae.TdoShift(shiftMode, bytesWritten);

        }

        /// <summary>
        /// Counts the chain length by incrementing by one a '1' bit fed into the jtag chain until
        /// it reaches the tdo pin
        /// </summary>
        /// <param name="_interfcae">The jtag inbterface to read the data from</param>
        /// <returns></returns>
        public int CountChainLengthFtdi(IJtagInterface _interfcae)
        {
            int i;
            int j = 0;

            //how many bits cover 127 bytes
            uint bitSizeOfAckBuf = 127 * 8;

            //test over 127 bytes - up to 1016 bit chains
            uint byteRead = 0;
            byte[] ReadTdoBuffer = new byte[127];
            byte[] ShiftPattern = new byte[127];




            TDO_SHIFT_MODE shiftMode;
            uint bytesWritten;
            _interfcae.GetShiftDetails(out shiftMode, out bytesWritten);
            // settig tdo mode
            _interfcae.TdoShift(shiftMode, 0);

            try
            {
                for (i = 0; i < 127; i++)
                    ShiftPattern[i] = 0xFF;


                // All ones on IR; in the JTAG standard the all-ones instruction selects BYPASS,
                // giving each device a one-bit DR.
                _interfcae.JtagWrite(true, ShiftPattern, (int)bitSizeOfAckBuf, (uint)FtdiDataStructure.DWTapControllerState.RUN_TEST_IDLE_STATE);


                for (i = 0; i < 127; i++)
                    ShiftPattern[i] = 0x0;


                // Zeros shifted through DR clear every bypass bit so that the only ones read later
                // come from the 0x11 pattern.
                _interfcae.JtagWrite(false, ShiftPattern, (int)bitSizeOfAckBuf, (uint)FtdiDataStructure.DWTapControllerState.RUN_TEST_IDLE_STATE);



                for (i = 0; i < 127; i++)
                    ShiftPattern[i] = 0x11;

                ReadTdoBuffer = _interfcae.JtagWriteRead(false, ShiftPattern, (int)bitSizeOfAckBuf, ref byteRead, (uint)FtdiDataStructure.DWTapControllerState.RUN_TEST_IDLE_STATE);

                for (i = 0; i < 127; i++)
                {
                    for (j = 0; j < 8; j++)
                    {
                        // Bits are tested from low to high within each byte, matching the order
                        // they were shifted out.
                        if (((ReadTdoBuffer[i] >> j) % 2) != 0)
                        {
                            return 8 * i + j;
                        }
                    }
                }
                // No 1 seen in 1016 bits; the caller treats -1 as no devices.
                return -1; //not found!
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // restoring tdo mode
                _interfcae.TdoShift(shiftMode, bytesWritten);
            }
        }

        /// <summary>
        /// FPGA playback: streams the prebuilt TDI and TMS byte buffers in WRITE_BUFFER_SIZE
        /// chunks, checks TDO in the first chunk, and for .vsvf files also keeps every chunk read
        /// back for a full check at the end.
        /// </summary>
        private void StartLoadDataFpgaInterface()
        {
            int i;
            byte[] readTdoBuffer = null;
            try
            {
                if (svfMode == SVF_MODE.VSVF)
                {
                    readAllTdo = new byte[buffSaver.TdiBuffer.Length];
                }

                SendMessage("Programming in process");
                // Progress maximum is the chunk count divided by PROGRESS_MULTIPLIER, so 5000
                // bytes of TDI give (5000 / 2048 + 1) / 10 = 0.
                _SetProgressBarMax((buffSaver.TdiBuffer.Length / WRITE_BUFFER_SIZE + 1) / PROGRESS_MULTIPLIER);
                int j = 0;
                // The loop bound rounds up by one chunk so a partial last chunk is still sent.
                for (i = 0; i < buffSaver.TdiBuffer.Length / WRITE_BUFFER_SIZE + 1; i++)
                {
                    if ((i % PROGRESS_MULTIPLIER) == 0)
                    {
                        _UpdateProgressVal(j++);
                    }

                    // T_Size is compared in bits against the chunk start in bits; chunks that
                    // start past the generated data are not sent.
                    if (i * WRITE_BUFFER_SIZE * 8 > buffSaver.T_Size)
                    {
                        break;
                    }

                    jtagInterface.JtagWrite(buffSaver.TdiBuffer, buffSaver.TmsBuffer, i * WRITE_BUFFER_SIZE, i * WRITE_BUFFER_SIZE, WRITE_BUFFER_SIZE, WRITE_BUFFER_SIZE);

                    // The first chunk is always read back and checked, even for plain .svf files,
                    // so a wrong device or file fails early.
                    if (i == 0)
                    {
                        readTdoBuffer = jtagInterface.JtagRead(WRITE_BUFFER_SIZE);
                        CheckForTdoDataFirst(readTdoBuffer);
                    }
                    if (svfMode == SVF_MODE.VSVF)
                    {
                        readTdoBuffer = jtagInterface.JtagRead(WRITE_BUFFER_SIZE);
                        // Each read chunk is copied to the same byte offset as the TDI it
                        // answered, so readAllTdo lines up bit for bit with TdoBuffer.
                        Buffer.BlockCopy(readTdoBuffer, 0, readAllTdo, i * WRITE_BUFFER_SIZE, WRITE_BUFFER_SIZE);
                    }
                }
                if (svfMode == SVF_MODE.VSVF)
                {
                    CheckForTdoData();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                _UpdateProgressVal(0);
            }
        }

        /// <summary>
        /// Compares one FTDI scan bit by bit, but only where the mask bit is set, and builds
        /// readable expected and actual strings of those bits; the error is thrown after all bits
        /// are seen.
        /// </summary>
        private void CompareFtdiTdoData(byte[] readTdoData, byte[] expectedTdoData, byte[] tdoMask)
        {
            string expected = String.Empty;
            string actual = String.Empty;
            bool bError = false;

            const int BITS_IN_BYTE = 8;
            for (int i = 0; i < expectedTdoData.Length; ++i)
            {
                for (int j = 0; j < BITS_IN_BYTE; ++j)
                {
                    if ((tdoMask[i] & (1 << j)) != 0) //if mask byte is on, meaning that their is meaningfull data over there
                    {
                        if ((readTdoData[i] & (1 << j)) != (expectedTdoData[i] & (1 << j)))
                        {
                            bError = true;
                        }
                        // Each checked bit is put in front of the string, so the strings read from
                        // the highest checked bit down to bit 0; expected 0x05 with mask 0x07
                        // prints as "101".
                        if ((readTdoData[i] & (1 << j)) == 0)
                            actual = actual.Insert(0, "0");
                        else
                            actual = actual.Insert(0, "1");

                        if ((expectedTdoData[i] & (1 << j)) == 0)
                            expected = expected.Insert(0, "0");
                        else
                            expected = expected.Insert(0, "1");
                    }
                }
            }

            if (bError)
            {
                throw new Exception(String.Format("Wrong TDO data! expected: {0} read: {1}!  Maybe selected wrong SVF file. try again...", expected, actual));
            }
        }

        /// <summary>
        /// Compares the data shifted out of the jtag chain with the tdo data inside the svf file
        /// </summary>
        /// <param name="readTdoBuffer">The data shifted out of the jtag chain</param>
        private void CheckForTdoDataFirst(byte[] readTdoBuffer)
        {
            int loc, size;

            int BITS_IN_BYTE = 8;
            bool bError = false;

            try
            {
                //the 2 below match up thus the numbers are even
                for (int i = 0; i < buffSaver.TdoLocationsAndSize.Count; i += 2)
                {
                    loc = (int)buffSaver.TdoLocationsAndSize[i];
                    // Pairs ending at or beyond bit 16384 are outside the first chunk; the loop
                    // stops at the first such pair, so later pairs are left to CheckForTdoData.
                    size = (int)buffSaver.TdoLocationsAndSize[i + 1];
                    //the infomration must be sent in one block of data through the jtag chain
                    if ((loc + size) >= (WRITE_BUFFER_SIZE * BITS_IN_BYTE))
                        break; //error in size! all information should be sent at once instead of buffers

                    string expected = String.Empty;
                    string actual = String.Empty;
                    for (int j = 0; j < size; j++)
                    {
                        // loc / 8 picks the byte and loc % 8 the bit within it, low bit first; bit
                        // 10 is bit 2 of byte 1.
                        if ((readTdoBuffer[loc / BITS_IN_BYTE] & (1 << (loc % BITS_IN_BYTE))) !=
                            (buffSaver.TdoBuffer[loc / BITS_IN_BYTE] & (1 << (loc % BITS_IN_BYTE))))
                        {
                            bError = true;
                        }
                        if ((readTdoBuffer[loc / BITS_IN_BYTE] & (1 << (loc % BITS_IN_BYTE))) == 0)
                            actual = actual.Insert(0, "0");
                        else
                            actual = actual.Insert(0, "1");

                        if ((buffSaver.TdoBuffer[loc / BITS_IN_BYTE] & (1 << (loc % BITS_IN_BYTE))) == 0)
                            expected = expected.Insert(0, "0");
                        else
                            expected = expected.Insert(0, "1");

                        loc++;
                    }

                    // The first pair with any mismatch throws, showing its expected and actual
                    // bits with the last bit on the left.
                    if (bError)
                    {
                        throw new Exception(String.Format("Wrong TDO data! expected: {0}b read: {1}b!  Maybe selected wrong SVF file. try again...", expected, actual));
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Checks every recorded TDO range against readAllTdo after the whole stream was sent; only
        /// used for .vsvf files, where readAllTdo was filled chunk by chunk.
        /// </summary>
        private void CheckForTdoData()
        {
            int loc, size;

            int BITS_IN_BYTE = 8;
            bool bError = false;

            try
            {
                SendMessage("Verification in process");
                //the 2 below match up thus the numbers are even
                for (int i = 0; i < buffSaver.TdoLocationsAndSize.Count; i += 2)
                {
                    loc = (int)buffSaver.TdoLocationsAndSize[i];
                    size = (int)buffSaver.TdoLocationsAndSize[i + 1];

                    string expected = String.Empty;
                    string actual = String.Empty;
                    for (int j = 0; j < size; j++)
                    {
                        if ((readAllTdo[loc / BITS_IN_BYTE] & (1 << (loc % BITS_IN_BYTE))) !=
                            (buffSaver.TdoBuffer[loc / BITS_IN_BYTE] & (1 << (loc % BITS_IN_BYTE))))
                        {
                            bError = true;
                        }
                        if ((readAllTdo[loc / BITS_IN_BYTE] & (1 << (loc % BITS_IN_BYTE))) == 0)
                            actual = actual.Insert(0, "0");
                        else
                            actual = actual.Insert(0, "1");

                        if ((buffSaver.TdoBuffer[loc / BITS_IN_BYTE] & (1 << (loc % BITS_IN_BYTE))) == 0)
                            expected = expected.Insert(0, "0");
                        else
                            expected = expected.Insert(0, "1");
                        loc++;
                    }

                    if (bError)
                    {
                        throw new Exception(String.Format("Wrong TDO data! expected: {0}b read: {1}b", expected, actual));
                    }
                }
                // Reached only when no pair had a mismatch.
                SendMessage("Verification passed!");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Rejects a missing file and chooses the SVF mode from the extension, compared in lower
        /// case so ".SVF" is accepted; any other extension throws.
        /// </summary>
        private void CheckFileCorrect(string pathToSvfFile)
        {
            if (!File.Exists(pathToSvfFile))
                throw new IOException(String.Format("File {0} does not exist!", pathToSvfFile));

            switch (Path.GetExtension(pathToSvfFile).ToLower())
            {
                case ".vsvf":
                    svfMode = SVF_MODE.VSVF;
                    break;
                case ".svf":
                    svfMode = SVF_MODE.SVF;
                    break;
                default:
                    throw new IOException(String.Format("Unsupported svf file format: {0}!", pathToSvfFile));
            }
        }

        /// <summary>
        /// remove white space between parenthsis
        /// </summary>
        /// <param name="s">The text to clean</param>
        /// <param name="begin">The opening character</param>
        /// <param name="end">The closing character</param>
        private string RemoveWhiteSpacesBetween(string s, char begin, char end)
        {
            string result = (string)s.Clone();
            bool inverted = false;
            char[] charString = s.ToCharArray();
            for (int i = charString.Length - 1; i >= 0; i--)
            {
                if (charString[i] == end)
                    inverted = true;
                if (charString[i] == begin)
                    inverted = false;
                if (inverted == true && charString[i] == ' ')
                    result = result.Remove(i, 1);
            }

            return result;
        }
        /// <summary>
        /// Parses every line of the svf file
        /// </summary>
        /// <param name="pathToSvfFile"></param>
        public void ProgramSvfFile(string pathToSvfFile)
        {
            StreamReader streamReader = null;
            char[] wsChars = { ' ' };
            string[] strArray, svfLines;
            // Removes '!' comments to end of line and '//' comments up to and including their line
            // break.
            string pattern = @"(\!.*)|(//(.*?)\r?\n)";
            // With Multiline this matches lines holding only whitespace, together with their line
            // breaks.
            string emptylines = @"^\s*$[\r\n]*";

            try
            {
                CheckFileCorrect(pathToSvfFile);
                streamReader = new StreamReader(File.OpenRead(pathToSvfFile));

                string input = streamReader.ReadToEnd();
                SendMessage("Analyzing SVF file");
                // A new BufferSaver per file, so nothing from an earlier file is replayed; the TAP
                // state fields are not reset here, though.
                buffSaver = new BufferSaver(1048510);
                input = System.Text.RegularExpressions.Regex.Replace(input, pattern, "");
                input = System.Text.RegularExpressions.Regex.Replace(input, emptylines, "", RegexOptions.Multiline);

                // A parenthesised group is always at least two characters, so length > 1 marks a
                // data group whose whitespace is removed, while a single CR, LF or tab becomes a
                // space; "TDI (12\n34)" becomes "TDI (1234)".
                input = Regex.Replace(input, @"\([^)]*\)|[\r\n\t]", m => m.Length > 1 ? Regex.Replace(m.Value, @"\s", string.Empty) : " "); // no white space inside (data); line breaks and tabs between fields become spaces
                input = RemoveWhiteSpacesBetween(input, '(', ')'); // remove white spaces between parenthsys
                // SVF statements end with ';', so a statement written over several lines becomes
                // one entry here.
                svfLines = input.Split(';');

                string line = string.Empty;
                for (int i = 0; i < svfLines.Length; i++)
                {
                    line = Regex.Replace(svfLines[i], @"\s+", " ").Trim(); // Remove white spaces
                    // Token 0 is the keyword and token 1 is usually the length or state that the
                    // handlers read.
                    strArray = line.Split(wsChars, StringSplitOptions.RemoveEmptyEntries);

                    // The first keyword that is a prefix of the statement wins, so the order of
                    // these tests matters if one keyword begins another; statements matching none
                    // are ignored.
                    if (line.StartsWith(Names.STATE))
                    {
                        State(strArray);
                    }
                    else if (line.StartsWith(Names.RUNTEST))
                    {
                        RunTest(strArray);
                    }
                    else if (line.StartsWith(Names.ENDIR))
                    {
                        // ENDIR and ENDDR only store the state name; it takes effect on the next
                        // SIR or SDR.
                        ENDIR = strArray[1];
                    }
                    else if (line.StartsWith(Names.ENDDR))
                    {
                        ENDDR = strArray[1];
                    }
                    else if (line.StartsWith(Names.TDR))
                    {
                        TdrInspect(strArray);
                    }
                    else if (line.StartsWith(Names.TIR))
                    {
                        TirInspect(strArray);
                    }
                    else if (line.StartsWith(Names.HIR))
                    {
                        HirInspect(strArray);
                    }
                    else if (line.StartsWith(Names.HDR))
                    {
                        HdrInspect(strArray);
                    }
                    else if (line.StartsWith(Names.SIR))
                    {
                        SirInspect(strArray);
                    }
                    else if (line.StartsWith(Names.SDR))
                    {
                        SdrInspect(strArray);
                    }
                }


                // Playback starts only after every statement has been parsed, so a parse error
                // stops the run before anything is sent.
                StartLoadData();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (streamReader != null)
                {
                    streamReader.Close();
                }
            }
        }
        /// <summary>
        /// Writes the TMS, TDI and expected TDO buffers as two hex digits per byte, one byte per
        /// line, into three text files; the loop is driven by the TDI length, so the other two
        /// buffers must be at least that long.
        /// </summary>
        private void PrintToFile()
        {
            TextWriter tw = null;
            TextWriter tdi = null;
            TextWriter tdo = null;

            tw = new StreamWriter("C:\\Tms.txt");
            tdi = new StreamWriter("C:\\Tdi.txt");
            tdo = new StreamWriter("C:\\ExpectedTdo.txt");

            for (int i = 0; i < buffSaver.TdiBuffer.Length; i++)
            {
                tdi.WriteLine(String.Format("{0:x2}", buffSaver.TdiBuffer[i]));
                tw.WriteLine(String.Format("{0:x2}", buffSaver.TmsBuffer[i]));
                tdo.WriteLine(String.Format("{0:x2}", buffSaver.TdoBuffer[i]));
            }

            tw.Close();
            tdi.Close();
            tdo.Close();
        }

        /// <summary>
        /// Events may have no subscribers, so each is raised only when a handler is attached.
        /// </summary>
        private void SendMessage(string msg)
        {
            if (e_SendMessage != null)
                e_SendMessage(msg);
        }

        private void _SendMessage(string message)
        {
            if (e_SendMessage != null)
            {
                e_SendMessage(message);
            }
        }

        /// <summary>
        /// Passes the delegate to the UI application which sets the progress bar
        /// </summary>
        /// <param name="val">Progress bar number</param>
        private void _SetProgressBarMax(int val)
        {
            if (e_SetProgressMax != null)
            {
                e_SetProgressMax(val);
            }
        }

        /// <summary>
        /// Passes the delegate to the UI application which updates the progress bar
        /// </summary>
        /// <param name="val">Progress bar number</param>
        private void _UpdateProgressVal(int val)
        {
            if (e_UpdateProgressVal != null)
            {
                e_UpdateProgressVal(val);
            }
        }
        #endregion
    }
}
