// Replacement of Intel.GALDETRO.Common.Paths: the program's own folder.
using System;

namespace Intel.GALDETRO.Common.Paths
{
    public static class Paths
    {
        public static string CurrentDirectory
        {
            get { return AppContext.BaseDirectory; }
        }
    }
}
