// Replacement of Intel.GALDETRO.Services.HostInterface: the host interface contract, its types and its factory.
using System;
using System.Collections.Generic;

namespace Intel.GALDETRO.Services.HostInterface
{
    public enum HostInterfaceType
    {
        NONE = 0,
        BAR0,
        P4_KIT,
        UNIVERSAL_FRAMEWORK
    }

    public interface IHostInterface
    {
        HostInterfaceType GetInterfaceType();
        uint HTreadUint(ulong address);
        void HTwriteUint(ulong address, uint data);
        ushort HTreadUshort(ulong address);
        void HTwriteUshort(ulong address, ushort data);
        byte[] HTreadBuffer(ulong address, int size);
        void HTwriteBuffer(ulong address, byte[] buffer);
        /// <summary>Writes the low size bytes of value at address.</summary>
        void HTwrite(uint value, int size, ulong address);
        uint ReadPciDword(byte bus, byte device, byte function, uint offset);
    }

    public static class HInterfaceFactory
    {
        /// <summary>The hosts this machine has, in the order OpenInterface looks at them.</summary>
        public static readonly List<IHostInterface> Hosts = new List<IHostInterface>();

        /// <summary>The first host whose type is one of types; null when there is none.</summary>
        public static IHostInterface OpenInterface(params HostInterfaceType[] types)
        {
            foreach (HostInterfaceType type in types)
            {
                foreach (IHostInterface host in Hosts)
                {
                    if (host.GetInterfaceType() == type)
                    {
                        return host;
                    }
                }
            }
            return null;
        }

        public static bool CheckIfNullOrNone(IHostInterface hif)
        {
            return hif == null || hif.GetInterfaceType() == HostInterfaceType.NONE;
        }
    }
}
