// Stand-in for Intel.GALDETRO.Actions.BoardControl: board control on a host (target reset).
using Intel.GALDETRO.Services.HostInterface;

namespace Intel.GALDETRO.Actions.BoardControl
{
    public class BoardControl
    {
        private readonly IHostInterface hif;

        public BoardControl(IHostInterface hif, object settings)
        {
            this.hif = hif;
        }

        public void KTCtargetReset()
        {
        }
    }
}
