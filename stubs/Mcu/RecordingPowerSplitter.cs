// Stand-in for a power splitter: keeps each power state it is switched to.
using System.Collections.Generic;

namespace Intel.GALDETRO.Services.PowerSplitter
{
    public class RecordingPowerSplitter : IPowerSplitterInterface
    {
        /// <summary>The states switched to, in order (true: on).</summary>
        public List<bool> States { get; } = new List<bool>();

        public void SetPowerON()
        {
            States.Add(true);
        }

        public void SetPowerOFF()
        {
            States.Add(false);
        }
    }
}
