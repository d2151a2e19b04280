using System;

using Intel.GALDETRO.Common.Data;

namespace Intel.GALDETRO.Hardware.EEproms
{
    /// <summary>
    /// Representation of offset/data pair
    /// </summary>
    public class VrmOffsetData
    {
        /// <summary>
        /// Leaves Offset at zero and Data at its default value, so callers must set both properties
        /// before use.
        /// </summary>
        public VrmOffsetData()
        {
        }

        /// <summary>
        /// Controller register address
        /// </summary>
        public UInt16 Offset
        {
            get { return offset; }
            set { offset = value; }
        }

        /// <summary>
        /// Data
        /// </summary>
        public BitsData Data
        {
            get { return data; }
            // Stored as given, without validation.
            set { data = value; }
        }

        /// <summary>
        /// Private data members
        /// </summary>
        private UInt16 offset;
        private BitsData data;

    }
}
