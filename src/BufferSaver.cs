using System.Collections;
using System.Collections.Generic;

namespace Intel.GALDETRO.Hardware.EEproms
{
    /// <summary>
    /// this class is resposible to manage the data structure passed from the blaster to the FTDI that 
    /// transmits it to the unit.
    /// 
    /// each data structure vector of buffer help to transmit a CMD that is DR\TR or run test cmd.
    /// 
    /// the DR\TR cmd contains three buffer one contains the data, the second contains the mask for the third buffer
    /// and the third buffer contains the expected received buffer
    /// 
    /// the run test contains only one integer.
    /// </summary>
    public class BufferSaver
    {
        private byte[] generalTdiBuffer ;
        private byte[] generalTmsBuffer;
        private byte[] generalTdoBuffer;
        /// <summary>
        /// Untyped list, so entries come back as object and must be cast by the caller.
        /// </summary>
        private ArrayList tdoLocationsAndSize;

        private int Size;


        private List<FtdiDataStructure> ftdiDataStructureList = new List<FtdiDataStructure>();

        public List<FtdiDataStructure> FtdiDataStructureList
        {
            get { return ftdiDataStructureList; }
            set { ftdiDataStructureList = value; }
        }

        /// <summary>
        /// All three buffers get the same byte capacity, while T_Size starts at zero and is kept
        /// apart from that capacity.
        /// </summary>
        public BufferSaver(long size)
        {
            Size = 0;
            generalTmsBuffer = new byte[size];
            generalTdiBuffer = new byte[size];
            generalTdoBuffer = new byte[size];
            TdoLocationsAndSize = new ArrayList();
        }

        /// <summary>
        /// Each setter replaces one array without resizing the other two, so the three lengths stay
        /// equal only if callers keep them so.
        /// </summary>
        public byte[] TdiBuffer
        {
            get { return generalTdiBuffer; }
            set { generalTdiBuffer = value; }
        }

        public byte[] TmsBuffer
        {
            get { return generalTmsBuffer; }
            set { generalTmsBuffer = value; }
        }

        public byte[] TdoBuffer
        {
            get { return generalTdoBuffer; }
            set { generalTdoBuffer = value; }
        }

        public ArrayList TdoLocationsAndSize
        {
            get { return tdoLocationsAndSize; }
            set { tdoLocationsAndSize = value; }
        }

        public int T_Size
        {
            get { return Size; }
            set { Size = value; }
        }
    }
}
