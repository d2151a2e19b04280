using System;

namespace Intel.GALDETRO.Hardware.EEproms
{
    /// <summary>
    /// this class represent the TDO indexer that indicate in which index we enterd
    /// the (tdi,tms) description to
    /// </summary>
    public class TDOindexer
    {
        private const int BUFFER_SIZE = 10000;
        int len;
        int index;
        int[] idxBuffer;
        public TDOindexer(int size)
        {
            idxBuffer = new int[size];
            len = 0;
            index = 0;
        }
        /// <summary>
        /// add one index to the buffer
        /// </summary>
        /// <param name="idx">the new indet</param>
        public void SetNewTdoIndex(int idx)
        {
            try
            {
                // Capacity is set by the constructor's size and never grows. One append past it
                // throws.
                if (len == idxBuffer.Length)
                {
                    throw new Exception("No enough memory alocated for TDO index buffer");    
                }
                idxBuffer[len++] = idx;
            }
            catch (Exception e)
            {
                throw e;
            }

        }
        /// <summary>
        /// return the next index and inccrement the index pointer.
        /// </summary>
        /// <returns></returns>
        public int GetNextTdoIndexFromBuffer()
        {
            try
            {
                // Returns -1 once every stored index has been read. Nothing resets the read
                // position.
                if (index >= len)
                    return -1;
                return idxBuffer[index++];
            }
            catch (Exception e)
            {
                throw e;
            }
        }

    }
}
