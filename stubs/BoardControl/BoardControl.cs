// Stand-in for Intel.GALDETRO.Actions.BoardControl: board control on a host (target reset), recording each reset against its host.
using System.Collections.Generic;
using Intel.GALDETRO.Services.HostInterface;

namespace Intel.GALDETRO.Actions.BoardControl
{
    public class BoardControl
    {
        private static readonly Dictionary<IHostInterface, int> resets = new Dictionary<IHostInterface, int>();

        private readonly IHostInterface hif;

        public BoardControl(IHostInterface hif, object settings)
        {
            this.hif = hif;
        }

        /// <summary>How many target resets were sent to hif.</summary>
        public static int Resets(IHostInterface hif)
        {
            lock (resets)
            {
                int count;
                resets.TryGetValue(hif, out count);
                return count;
            }
        }

        public void KTCtargetReset()
        {
            lock (resets)
            {
                resets[hif] = Resets(hif) + 1;
            }
        }
    }
}
