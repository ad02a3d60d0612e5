using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VikingsPortals
{
    // Managed portals known locally by ZDO.
    internal static class PortalRegistry
    {
        private static HashSet<ZDO> _portals = new HashSet<ZDO>();
        private static readonly RevisionTracker<ZDOID> Sent = new RevisionTracker<ZDOID>();

        public static event System.Action Changed;

        public static IReadOnlyCollection<ZDO> All => _portals;

        public static int Count => _portals.Count;

        public static void Clear()
        {
            Sent.Clear();
            if (_portals.Count == 0)
                return;

            // A new set replaces the old one, so callers holding All keep a stable snapshot.
            _portals = new HashSet<ZDO>();
            Changed?.Invoke();
        }

        public static void Add(ZDO zdo)
        {
            if (zdo == null || !_portals.Add(zdo))
                return;

            Changed?.Invoke();
        }

        public static void Remove(ZDO zdo)
        {
            if (zdo == null)
                return;

            // The revision entry is dropped even when the ZDO was never in the set, so a returning
            // portal is sent again.
            Sent.Remove(zdo.m_uid);
            if (!_portals.Remove(zdo))
                return;

            Changed?.Invoke();
        }

        // Every five seconds: rebuilds the set from the world's portals and,
        // on the server, resends the ones whose revisions changed.
        public static IEnumerator Scan()
        {
            while (true)
            {
                if (ZDOMan.instance != null && ZNet.instance != null)
                {
                    var found = new HashSet<ZDO>();
                    foreach (KeyValuePair<ZoneSystem.SectorIndex, List<ZDO>> sector in ZDOMan.instance.GetPortals())
                    {
                        foreach (ZDO zdo in sector.Value)
                        {
                            if (PortalRecord.IsManagedPrefab(zdo.GetPrefab()))
                                found.Add(zdo);
                        }
                    }

                    // Only the server resends; clients just rebuild their local set.
                    if (ZNet.instance.IsServer())
                    {
                        var seen = new HashSet<ZDOID>();
                        foreach (ZDO zdo in found)
                        {
                            seen.Add(zdo.m_uid);
                            // Sends only when the data or owner revision differs from the last one
                            // sent, or the portal is new.
                            if (Sent.Changed(zdo.m_uid, zdo.DataRevision, zdo.OwnerRevision))
                                ZDOMan.instance.ForceSendZDO(zdo.m_uid);
                        }
                        // Entries for portals no longer found are dropped so the tracker does not
                        // grow.
                        Sent.Prune(seen);
                    }

                    bool changed = found.Count != _portals.Count || !found.SetEquals(_portals);
                    // The set is replaced every scan, which also drops portals whose destroy
                    // callback never ran.
                    _portals = found;
                    if (changed)
                        Changed?.Invoke();
                }

                yield return new WaitForSeconds(5f);
            }
        }
    }

    // Registers managed portals as they load and drops them when destroyed.
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Awake))]
    internal static class TeleportWorld_Awake_Register
    {
        private static void Postfix(TeleportWorld __instance, ZNetView ___m_nview)
        {
            // Skips views created with init disabled, such as placement ghosts, which have no real
            // ZDO.
            if (ZNetView.m_forceDisableInit)
                return;

            ZNetView view = ___m_nview;
            if (view == null)
                return;

            ZDO zdo = view.GetZDO();
            if (zdo == null || !PortalRecord.IsManagedPrefab(zdo.GetPrefab()))
                return;

            PortalRegistry.Add(zdo);

            WearNTear wnt = __instance.GetComponent<WearNTear>();
            if (wnt == null)
                return;

            // The existing callback is chained so other destroy handlers still run first.
            System.Action previous = wnt.m_onDestroyed;
            wnt.m_onDestroyed = () =>
            {
                previous?.Invoke();
                PortalRegistry.Remove(zdo);
            };
        }
    }

    // Starts the periodic portal scan for each session.
    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    internal static class Game_Start_ScanPortals
    {
        private static void Postfix(Game __instance)
        {
            // Clears the previous session's portals and revision state before scanning starts.
            PortalRegistry.Clear();
            __instance.StartCoroutine(PortalRegistry.Scan());
        }
    }

    // The server sends every managed portal to a newly added peer.
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.AddPeer))]
    internal static class ZDOMan_AddPeer_SendPortals
    {
        private static void Postfix(ZDOMan __instance, ZNetPeer netPeer)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            // Sends from the current registry, so portals the scan has not yet found reach the
            // peer only after a later resend.
            foreach (ZDO zdo in PortalRegistry.All)
                __instance.ForceSendZDO(netPeer.m_uid, zdo.m_uid);
        }
    }

    // On clients, inbound ZDO data is held until the peer has been added,
    // see ZdoQueue.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
    internal static class ZNet_OnNewConnection_HoldZdoData
    {
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            if (__instance.IsServer())
                return;

            // Replaces the ZDOData handler on this connection so packages arriving before AddPeer
            // are queued, not lost.
            peer.m_rpc.Register<ZPackage>("ZDOData",
                new System.Action<ZRpc, ZPackage>((_, package) => ZdoQueue.Hold(package)));
        }
    }

    // Applies held ZDO data once the peer is known.
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.AddPeer))]
    internal static class ZDOMan_AddPeer_FlushZdoData
    {
        private static void Postfix(ZDOMan __instance, ZNetPeer netPeer)
        {
            ZdoQueue.Flush(__instance, netPeer);
        }
    }

    // Held packages must not carry over to the next session.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    internal static class ZNet_Shutdown_ClearZdoQueue
    {
        private static void Postfix()
        {
            ZdoQueue.Discard();
        }
    }

    // Harmony applies the reverse patch below only inside a class that carries [HarmonyPatch].
    [HarmonyPatch]
    internal static class ZDOMan_ReceiveData
    {
        // The body is replaced at patch time with a copy of
        // ZDOMan.RPC_ZDOData.
        [HarmonyReversePatch]
        [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
        public static void Apply(ZDOMan instance, ZRpc rpc, ZPackage pkg)
        {
        }
    }
}
