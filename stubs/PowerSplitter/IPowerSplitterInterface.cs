// Replacement of Intel.GALDETRO.Services.PowerSplitter: the power splitter contract and the list of those attached.
using System.Collections.Generic;

namespace Intel.GALDETRO.Services.PowerSplitter
{
    public interface IPowerSplitterInterface
    {
        void SetPowerON();
        void SetPowerOFF();
    }

    public static class PowerSplitterInterfcaeControl
    {
        /// <summary>The power splitters attached to this machine.</summary>
        public static readonly List<IPowerSplitterInterface> Attached = new List<IPowerSplitterInterface>();

        public static IList<IPowerSplitterInterface> GetPowerSplitterInterfaces()
        {
            return new List<IPowerSplitterInterface>(Attached);
        }
    }
}
