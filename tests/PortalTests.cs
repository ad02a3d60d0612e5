/*
 * Checks portal ownership, modes, protection and naming by placing portals in a running test world
 * and reading back their ZDO fields, hover text, messages and terrain. The helpers read the mode
 * through PortalRecord.Facts, so the mode-system switch is applied on read. Toggle holds LeftShift
 * during Interact to reach the mode toggle instead of renaming. At creates bare components under
 * World.Root so they share the world's lifetime. Several tests change settings with Set part way
 * through to show behaviour flipping at once, without placing portals again.
 */
using UnityEngine;
using Xunit;
using P = VikingsPortals.VikingsPortalsPlugin;

namespace VikingsPortals.Tests
{
    public class PortalTests : WorldTest
    {
        /// <summary>
        /// The refusal text every protected action shows; tests compare whole message lists against
        /// it.
        /// </summary>
        private const string Protected = "This portal is protected";

        /// <summary>
        /// Reads the mode as the plugin reports it, not the raw int, so with the mode system off
        /// this yields Public whatever is stored.
        /// </summary>
        private static PortalMode Mode(TeleportWorld portal) => PortalRecord.Facts(Zdo(portal)).Mode;

        /// <summary>
        /// Writes the owner id straight into the ZDO, turning the local player into a stranger (or
        /// back into the owner) without any network step.
        /// </summary>
        private static void SetOwner(TeleportWorld portal, string id) => Zdo(portal).Set(PortalRecord.OwnerIdKey, id);

        /// <summary>
        /// Interact with LeftShift held is the mode toggle; the finally releases the key even if
        /// Interact throws, so later input in the test is not left shifted.
        /// </summary>
        private bool Toggle(TeleportWorld portal)
        {
            ZInput.SetKey(KeyCode.LeftShift, true);
            try { return portal.Interact(Player, false, false); }
            finally { ZInput.SetKey(KeyCode.LeftShift, false); }
        }

        /// <summary>
        /// Parenting to World.Root ties the object to the test world, so it goes away with the
        /// world instead of leaking into the next test.
        /// </summary>
        private static T At<T>(float x) where T : Component
        {
            var go = new GameObject();
            go.transform.SetParent(World.Root.transform);
            go.transform.position = new Vector3(x, 0f, 0f);
            return go.AddComponent<T>();
        }

        [Fact]
        public void Place_StoresOwnerNameAndDefaultMode_PublicWithModesOff()
        {
            TeleportWorld portal = Place(5f, 5f);
            ZDO zdo = Zdo(portal);
            Assert.Equal(new Vector3(5f, 0f, 5f), zdo.GetPosition());
            Assert.Equal(LocalId, zdo.GetString(PortalRecord.OwnerIdKey));
            Assert.Equal("Ragnar", zdo.GetString(PortalRecord.OwnerNameKey));
            // Private is the default while the mode system is on.
            Assert.Equal(PortalMode.Private, Mode(portal));
            Set(P.ModeSystemEnabled, false);
            // The same ZDO now reads as Public only because the mode system was switched off;
            // nothing was written.
            Assert.Equal(PortalMode.Public, Mode(portal));
            // The -1 fallback would show up if no mode were stored; a portal placed with modes off
            // stores Public itself.
            Assert.Equal(PortalMode.Public, (PortalMode)Zdo(Place(9f, 5f)).GetInt(PortalRecord.ModeKey, -1));
        }

        [Fact]
        public void Place_DefaultNotAllowedFallsBack_AdminMayChooseAnyButGroupWithoutGroups()
        {
            // Admin is the configured default, but a non-admin may not hold it, so placement falls
            // back to Private.
            Set(P.ModeDefault, "Admin");
            Assert.Equal(PortalMode.Private, Mode(Place(0f, 0f)));
            Admin();
            Assert.Equal(PortalMode.Admin, Mode(Place(4f, 0f)));
            // A default of Group falls back to Public, which the test name ties to there being no
            // groups, even for an admin.
            Set(P.ModeDefault, "Group");
            Assert.Equal(PortalMode.Public, Mode(Place(8f, 0f)));
        }

        [Fact]
        public void HoverText_ModeReplacesStatus_OwnerLine_ToggleHintOnlyForOwnerOrAdmin()
        {
            TeleportWorld portal = Place(5f, 5f);
            // Exact vanilla-style lines with the mode shown in brackets where the connection
            // status would be, then the owner line.
            const string head = "Portal Tag:\"\"  [Private]\nOwner: Ragnar\n[<color=yellow><b>E</b></color>] Set tag";
            Assert.Equal(head + "\n[<color=yellow><b>LeftShift + E</b></color>] Change mode", portal.GetHoverText());
            // Once the owner is someone else, the toggle hint line is dropped and only the shared
            // head remains.
            SetOwner(portal, "Steam_1");
            Assert.Equal(head, portal.GetHoverText());
            Admin();
            Assert.EndsWith("] Change mode", portal.GetHoverText());
        }

        [Fact]
        public void ModeToggle_WithKeyHeldCyclesAllowedModes_WithoutRenaming()
        {
            // With only these two modes allowed the toggle alternates Private, Public, Private.
            Set(P.ModePlayerList, "Public, Private");
            TeleportWorld portal = Place(5f, 5f);
            Assert.True(Toggle(portal));
            Assert.Equal(PortalMode.Public, Mode(portal));
            Toggle(portal);
            Assert.Equal(PortalMode.Private, Mode(portal));
            // Shift+E must not also open the rename box.
            Assert.False(TextInput.IsVisible());
        }

        [Fact]
        public void ModeRpc_FromPeer_AppliedOnlyForOwnerOrAdmin()
        {
            TeleportWorld portal = Place(5f, 5f);
            var peer = new ZNetPeer(2);
            ZDOMan.instance.AddPeer(peer);
            // Registers peer 2 as a player whose platform id is Steam 2; the admin check later
            // matches it against the "Steam_2" list entry.
            ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_characterID = new ZDOID(2, 1), m_userInfo = new CrossNetworkUserInfo { m_id = new Splatform.PlatformUserID("Steam", "2") } });
            // Delivers the mode RPC as if it came from peer 2, so the check runs on the receiving
            // side and not in the sender's UI.
            void Send() => peer.m_rpc.Receive("RoutedRPC", Zdo(portal).m_uid, PortalOwnership.SetModeRpc, new object[] { (int)PortalMode.Public, 0, 0 });
            Send();
            Assert.Equal(PortalMode.Private, Mode(portal));
            ZNet.instance.m_adminList.Add("Steam_2");
            Send();
            Assert.Equal(PortalMode.Public, Mode(portal));
        }

        [Fact]
        public void Rename_LimitIsNameMaxLength_VanillaLimitForUnmanaged()
        {
            // Managed portals are cut at the configured length: 26 letters become the first 20.
            Set(P.PortalNameMaxLength, 20);
            TeleportWorld portal = Place(5f, 5f);
            World.Rename(Player, portal, "abcdefghijklmnopqrstuvwxyz");
            Assert.Equal("abcdefghijklmnopqrst", portal.GetText());
            Set(P.PortalVanillaOnly, true);
            // With vanilla-only on, this prefab is unmanaged and keeps the 10-character cut
            // instead of the configured 20.
            TeleportWorld mod = Place(9f, 5f, "portal_mod");
            World.Rename(Player, mod, "abcdefghijklmnopqrstuvwxyz");
            Assert.Equal("abcdefghij", mod.GetText());
        }

        [Fact]
        public void Protection_NoDamage_TargetFlagsOff_BothBackWhenSwitchedOff()
        {
            TeleportWorld portal = Place(5f, 5f);
            var wear = portal.GetComponent<WearNTear>();
            var piece = portal.GetComponent<Piece>();
            ZDO zdo = Zdo(portal);
            // A hit far above the portal's health leaves both the ZDO and the full 400 health in
            // place.
            wear.Damage(new HitData { m_damage = 1000f });
            Assert.True(zdo.IsValid());
            Assert.Equal(400f, wear.GetHealth());
            // Enemies are kept from choosing the portal as a target while it is protected.
            Assert.False(piece.m_primaryTarget || piece.m_randomTarget || piece.m_targetNonPlayerBuilt);
            Set(P.ProtectEnabled, false);
            // Switching protection off restores all three target flags on the live piece right
            // away, and the next hit destroys it.
            Assert.True(piece.m_primaryTarget && piece.m_randomTarget && piece.m_targetNonPlayerBuilt);
            wear.Damage(new HitData { m_damage = 1000f });
            Assert.False(zdo.IsValid());
        }

        [Fact]
        public void VanillaOnly_OnlyWoodAndStoneManaged_OthersPairByNameAndTeleport()
        {
            Set(P.PortalVanillaOnly, true);
            // The stone portal still counts as managed and gets an owner id.
            Assert.Equal(LocalId, Zdo(Place(20f, 0f, "portal_stone")).GetString(PortalRecord.OwnerIdKey));
            TeleportWorld a = Place(0f, 0f, "portal_mod"), b = Place(40f, 0f, "portal_mod");
            // Unmanaged portals get no owner and show the vanilla connection status.
            Assert.Equal("", Zdo(a).GetString(PortalRecord.OwnerIdKey));
            Assert.Contains("[Not connected]", a.GetHoverText());
            World.Rename(Player, a, "pair");
            World.Rename(Player, b, "pair");
            // With vanilla-only off the mod portals count as managed, and the same tag no longer
            // pairs them.
            Set(P.PortalVanillaOnly, false);
            Game.instance.ConnectPortals();
            Assert.True(Zdo(a).GetConnection().IsNone());
            Set(P.PortalVanillaOnly, true);
            // Back to unmanaged, the shared tag "pair" links them the vanilla way.
            Game.instance.ConnectPortals();
            Assert.Contains("[Connected]", a.GetHoverText());
            World.Enter(Player, a);
            // Arrival is one unit up and one unit in front of the target portal at (40, 0, 0).
            Assert.Equal(new Vector3(40f, 1f, 1f), Player.transform.position);
            // Entering an unmanaged portal teleports directly and does not open the large-map
            // choice.
            Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
            // Leaving the world unloads its scene: no portal of it runs on into the next world.
            Frame.Step();
            World.Stop();
            Player = World.Start();
            Assert.Empty(Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None));
        }

        [Fact]
        public void Stranger_ToggleRenameRemoveRefused_AdminToggles_OwnerRemoves()
        {
            // Public and Private only, so the later admin toggle from Private can only reach Admin
            // through admin rights.
            Set(P.ModePlayerList, "Public, Private");
            TeleportWorld portal = Place(5f, 5f);
            ZDO zdo = Zdo(portal);
            World.Rename(Player, portal, "tag");
            SetOwner(portal, "Steam_1");
            var messages = MessageHud.instance.m_messages;
            // Toggle still returns true, the interaction being consumed by the refusal message.
            Assert.True(Toggle(portal));
            Assert.Equal(Protected, LastMessage);
            Assert.Equal(PortalMode.Private, Mode(portal));
            // A stranger's client that sends the mode RPC itself is refused by the view owner too.
            portal.GetComponent<ZNetView>().InvokeRPC(PortalOwnership.SetModeRpc, (int)PortalMode.Public, 0, 0);
            Assert.Equal(PortalMode.Private, Mode(portal));
            // The plain E interaction is refused too, so no rename box opens and the tag stays
            // "tag".
            Assert.True(portal.Interact(Player, false, false));
            Assert.False(TextInput.IsVisible());
            portal.SetText("mine");
            Assert.Equal("tag", portal.GetText());
            portal.GetComponent<WearNTear>().Remove();
            Assert.True(zdo.IsValid());
            // The stranger's refused steps have left exactly four protection messages.
            Assert.Equal(new[] { Protected, Protected, Protected, Protected }, messages);
            Admin();
            Toggle(portal);
            Assert.Equal(PortalMode.Admin, Mode(portal));
            // Clearing the admin list before restoring ownership shows that removal is allowed for
            // the owner alone.
            ZNet.instance.m_adminList.Clear();
            SetOwner(portal, LocalId);
            portal.GetComponent<WearNTear>().Remove();
            Assert.False(zdo.IsValid());
        }

        [Fact]
        public void Terrain_DroppedNearStrangersPortalOnly()
        {
            // A stranger's portal at x=0 and the local player's own portal at x=100.
            SetOwner(Place(0f, 0f), "Steam_1");
            Place(100f, 0f);
            var terrain = At<TerrainComp>(0f);
            // Terrain ops at 5, 15 and 100: only the one at 5, close to the stranger's portal, is
            // dropped; 15 lies outside the protected range and 100 is by the player's own portal.
            foreach (float x in new[] { 5f, 15f, 100f }) terrain.ApplyOperation(At<TerrainOp>(x));
            Assert.Equal(0f, terrain.GetLevelDelta(new Vector3(5f, 0f, 0f)));
            Assert.Equal(1f, terrain.GetLevelDelta(new Vector3(15f, 0f, 0f)));
            Assert.Equal(1f, terrain.GetLevelDelta(new Vector3(100f, 0f, 0f)));
            Assert.Equal(new[] { "The terrain near this portal is protected" }, MessageHud.instance.m_messages);
        }
    }
}
