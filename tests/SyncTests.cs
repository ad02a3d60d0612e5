/*
 * Tests how portal ZDOs travel between server and clients. Peer adds a remote peer that records
 * the id, and optionally the raw bytes, of each ZDO package sent to it, so a test can see which
 * portals were pushed. Scan advances time so the plugin's periodic scan rebuilds PortalRegistry
 * and resends changed portals. ServerPackage captures one real server package and restarts the
 * world as a client, and Connect feeds that package in before the peer handshake to test how early
 * data is held and then applied.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace VikingsPortals.Tests
{
    public class SyncTests : WorldTest
    {
        private int _changed;
        /// <summary>
        /// Counts PortalRegistry.Changed events; tests subscribe it in try/finally so the handler
        /// never outlives the test.
        /// </summary>
        private void Count() => _changed++;

        /// <summary>
        /// Runs just over 5 seconds of frames, enough for one registry scan.
        /// </summary>
        private static void Scan() => Steps(5.1f);

        // Adds a peer whose remote records the ids (and bytes) of the ZDO data sent to it.
        private static List<ZDOID> Peer(List<byte[]> raw = null)
        {
            var ids = new List<ZDOID>();
            var remote = new ZRpc();
            // Skips the leading int of each package and records its first ZDOID.
            remote.Register<ZPackage>("ZDOData", (_, p) => { raw?.Add(p.GetArray()); p.ReadInt(); ids.Add(p.ReadZDOID()); });
            ZDOMan.instance.AddPeer(new ZNetPeer(2) { m_rpc = { m_remote = remote } });
            return ids;
        }

        // The data a server world sends for one placed portal; the world then restarts as a client.
        private byte[] ServerPackage(out ZDO portal)
        {
            // Placed while still the server, so the package carries the owner fields and revision.
            portal = Zdo(Place(5f, 5f));
            var raw = new List<byte[]>();
            Peer(raw);
            World.Stop();
            // The false start makes the new world a client, which the early-data tests need.
            Player = World.Start(false);
            return raw.Single();
        }

        private static ZNetPeer Connect(byte[] data)
        {
            var peer = new ZNetPeer(1);
            ZNet.instance.OnNewConnection(peer);
            // ZDO data arrives on a connection whose peer has not yet been added.
            peer.m_rpc.Receive("ZDOData", new ZPackage(data));
            return peer;
        }

        [Fact]
        public void Scan_RebuildsRegistryOfManagedPortals_ResendsChangedOnes()
        {
            // Vanilla-only makes the mod portal unmanaged, so it must never enter the registry.
            Set(VikingsPortalsPlugin.PortalVanillaOnly, true);
            ZDO a = Zdo(Place(5f, 5f)), b = Zdo(Place(9f, 5f, "portal_stone"));
            TeleportWorld gone = Place(13f, 5f), removed = Place(17f, 5f), mod = Place(21f, 5f, "portal_mod");
            List<ZDOID> sent = Peer();
            Scan();
            // Drops what the first scan sent so only resends are counted.
            sent.Clear();
            PortalRegistry.Changed += Count;
            try
            {
                ZDO r = Zdo(removed);
                // Removing through WearNTear takes the portal out of the registry at once and
                // raises Changed once.
                removed.GetComponent<WearNTear>().Remove();
                Assert.DoesNotContain(r, PortalRegistry.All);
                Assert.Equal(1, _changed);
                // A ZDO destroyed directly is only dropped at the next scan.
                ZDOMan.instance.DestroyZDO(Zdo(gone));
                Object.Destroy(gone.gameObject);
                // A data change on a and an owner change on b are the two changes the scan must
                // resend.
                a.Set("tag", "x");
                b.SetOwner(2);
                Scan();
                Assert.Equal(new[] { a, b }, PortalRegistry.All.OrderBy(z => z.m_uid.ID));
                Assert.Equal(new[] { a.m_uid, b.m_uid }, sent.OrderBy(id => id.ID));
                Assert.Equal(2, _changed);
                Scan();
                // A scan with nothing changed raises no further Changed.
                Assert.Equal(2, _changed);
            }
            finally { PortalRegistry.Changed -= Count; }
        }

        [Fact]
        public void NewPeer_GetsEveryRegisteredPortalAtOnce()
        {
            ZDO a = Zdo(Place(5f, 5f)), b = Zdo(Place(9f, 5f));
            // Adding the peer sends both registered portals at once, without waiting for a scan.
            Assert.Equal(new[] { a.m_uid, b.m_uid }, Peer().OrderBy(id => id.ID));
        }

        [Fact]
        public void UnchangedPortals_NotResent()
        {
            Place(5f, 5f);
            List<ZDOID> sent = Peer();
            Scan();
            // Two packages go out at first, and a further scan with nothing changed sends none.
            Assert.Equal(2, sent.Count);
            Scan();
            Assert.Equal(2, sent.Count);
        }

        [Fact]
        public void Client_HoldsEarlyZdoData_AppliesItWithMarksOncePeerAdded()
        {
            byte[] data = ServerPackage(out ZDO sent);
            ZNetPeer peer = Connect(data);
            // The early package is held and not yet applied.
            Assert.Null(ZDOMan.instance.GetZDO(sent.m_uid));
            // PeerInfo completes the handshake, and the held data is applied.
            peer.m_rpc.Receive("PeerInfo", new ZPackage());
            ZDO got = ZDOMan.instance.GetZDO(sent.m_uid);
            Assert.Equal(LocalId, got.GetString(PortalRecord.OwnerIdKey));
            Assert.Equal("Ragnar", got.GetString(PortalRecord.OwnerNameKey));
            // The revision is carried over unchanged, so the change tracking does not count it as
            // new.
            Assert.Equal(sent.DataRevision, got.DataRevision);
            Scan();
            Assert.Contains(got, PortalRegistry.All);
        }

        [Fact]
        public void Shutdown_DropsHeldZdoData()
        {
            byte[] data = ServerPackage(out ZDO sent);
            Connect(data);
            // Shutdown throws away the held package, so a peer added in the next world finds no
            // portal.
            ZNet.instance.Shutdown();
            World.Stop();
            Player = World.Start(false);
            ZDOMan.instance.AddPeer(new ZNetPeer(1));
            Assert.Null(ZDOMan.instance.GetZDO(sent.m_uid));
        }
    }
}
