using System.Collections.Generic;

namespace VikingsPortals
{
    // Client-side hold for inbound ZDO packages until ZDOMan has added the
    // peer they came from.
    internal static class ZdoQueue
    {
        private static readonly List<ZPackage> Pending = new List<ZPackage>();

        public static void Hold(ZPackage package)
        {
            Pending.Add(package);
        }

        public static void Flush(ZDOMan zdoMan, ZNetPeer peer)
        {
            if (Pending.Count == 0)
                return;

            // A copy is iterated so a package held during Apply does not change the list while it
            // is being read.
            var held = new List<ZPackage>(Pending);
            Pending.Clear();
            foreach (ZPackage package in held)
                ZDOMan_ReceiveData.Apply(zdoMan, peer.m_rpc, package);
        }

        // Drops held packages without applying them.
        public static void Discard()
        {
            Pending.Clear();
        }
    }
}
