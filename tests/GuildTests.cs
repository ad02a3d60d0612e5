/*
 * Checks who may enter or rename Group and Guild portals when the Groups, Guilds and Ascension
 * mods are present or absent. Placement writes the mode, guild id and guild source into the
 * portal's ZDO. Mark then rewrites those marks as if Bjorn had placed the portal. Uses, Edits and
 * Toggle drive the local player Ragnar and read back the result. The constructor loads the Groups
 * plugin and lists Bjorn as an online player, and Dispose clears all static mod state so that no
 * test sees another test's groups or guilds.
 */
using BepInEx.Bootstrap;
using Splatform;
using UnityEngine;
using Xunit;
using static VikingsPortals.GuildBridge;
using static VikingsPortals.PortalMode;
using static VikingsPortals.VikingsPortalsPlugin;
using Asc = VikingsAscensionAPI.AscensionAPI;

namespace VikingsPortals.Tests
{
    public class GuildTests : WorldTest
    {
        /// <summary>
        /// Bjorn's id "Steam_2" must match the PlatformUserID("Steam", "2") listed in the
        /// constructor, or Bjorn would count as offline.
        /// </summary>
        private const string Bjorn = "Steam_2", GroupsId = Groups.GroupsPlugin.PluginId;
        private static readonly Guilds.PlayerReference Me = new() { id = LocalId, name = "Ragnar" }, Him = new() { id = Bjorn, name = "Bjorn" };

        public GuildTests()
        {
            Chainloader.LoadPlugins(typeof(Groups.API).Assembly);
            // Bjorn is listed as online, because a Group portal whose owner is not online is
            // refused (see ZNet.instance.m_players.Clear below).
            ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_name = "Bjorn", m_userInfo = new CrossNetworkUserInfo { m_id = new PlatformUserID("Steam", "2") } });
        }

        public override void Dispose()
        {
            // These registries, lists and flags are static, so they outlive this test instance and
            // must be emptied before the base class shuts the world down.
            Chainloader.PluginInfos.Remove(GroupsId);
            Chainloader.PluginInfos.Remove(Guilds.GuildsPlugin.PluginId);
            Groups.API.AllGroups.Clear();
            Guilds.API.AllGuilds.Clear();
            Asc.GuildsActive = false;
            Asc.PlayerGuilds.Clear();
            Asc.GuildNames.Clear();
            base.Dispose();
        }

        private static void AddGuild(int id, string name, params Guilds.PlayerReference[] members)
        {
            // The nested initializer sets id on the Guild's existing General reference rather than
            // creating a new one.
            var guild = new Guilds.Guild { Name = name, General = { id = id } };
            guild.Members.AddRange(members);
            Guilds.API.AllGuilds.Add(guild);
        }

        // Rewrites the marks as Bjorn would have placed the portal.
        private static void Mark(TeleportWorld p, PortalMode mode, int guild = 0, int source = 0)
        {
            ZDO z = Zdo(p);
            z.Set(PortalRecord.OwnerIdKey, Bjorn);
            z.Set(PortalRecord.OwnerNameKey, "Bjorn");
            z.Set(PortalRecord.ModeKey, (int)mode);
            z.Set(PortalRecord.GuildIdKey, guild);
            z.Set(PortalRecord.GuildSourceKey, source);
        }

        /// <summary>
        /// The triple is in the same order Marks reads: mode, guild id, source. A guild id and
        /// source of 0 stand for no guild, as the asserts on Public and Private portals show.
        /// </summary>
        private static (int, int, int) Mode(PortalMode mode, int guild = 0, int source = 0) => ((int)mode, guild, source);

        private static (int, int, int) Marks(TeleportWorld p)
        {
            ZDO z = Zdo(p);
            return (z.GetInt(PortalRecord.ModeKey), z.GetInt(PortalRecord.GuildIdKey), z.GetInt(PortalRecord.GuildSourceKey));
        }

        private bool Uses(TeleportWorld p)
        {
            // Messages are cleared first, so LastMessage can only come from this entry.
            MessageHud.instance.m_messages.Clear();
            World.Enter(Player, p);
            // An entry that is let through leaves the map in Large mode, and the test reads that
            // as a successful use. Setting the map back to Small lets the next call start fresh. A
            // refusal must show exactly the denial text, and an allowed use must show no message
            // at all.
            bool open = Minimap.instance.m_mode == Minimap.MapMode.Large;
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            Assert.Equal(open ? null : "You may not use this portal", LastMessage);
            return open;
        }

        private bool Edits(TeleportWorld p, string name)
        {
            World.Rename(Player, p, name);
            return p.GetText() == name;
        }

        private (int, int, int) Toggle(TeleportWorld p)
        {
            // Holding LeftShift turns the interaction into a mode change instead of a use. The
            // finally block releases the key so a failed call does not leave shift held for later
            // steps.
            ZInput.SetKey(KeyCode.LeftShift, true);
            try { p.Interact(Player, false, false); }
            finally { ZInput.SetKey(KeyCode.LeftShift, false); }
            return Marks(p);
        }

        [Fact]
        public void GroupPortal_UsedAndEditedByOwnersGroup_RefusedToOthers()
        {
            Set(ModeDefault, "Group");
            TeleportWorld p = Place(5f, 5f);
            // Placing marks the portal Group with no guild.
            Assert.Equal(Mode(Group), Marks(p));
            Mark(p, Group);
            // Ragnar is refused until he and Bjorn share a group.
            Assert.False(Uses(p));
            Groups.API.AllGroups.Add(new() { new(LocalId, "Ragnar"), new(Bjorn, "Bjorn") });
            Assert.True(Uses(p));
            Assert.True(Edits(p, "ours"));
            // With ProtectGroupEdit off, group membership no longer lets Ragnar rename Bjorn's
            // portal.
            Set(ProtectGroupEdit, false);
            Assert.False(Edits(p, "mine"));
        }

        [Fact]
        public void GroupPortal_RefusedWhenOwnerOfflineOrGroupsAbsent_GroupNotOffered()
        {
            Set(ModeDefault, "Group");
            Set(ModePlayerList, "Public, Private, Group");
            Groups.API.AllGroups.Add(new() { new(LocalId, "Ragnar"), new(Bjorn, "Bjorn") });
            // With the Groups plugin removed, a Group default falls back to Public. Toggling then
            // cycles only Public and Private, even though Group is in the player list.
            Chainloader.PluginInfos.Remove(GroupsId);
            TeleportWorld q = Place(20f, 5f);
            Assert.Equal(Mode(Public), Marks(q));
            Assert.Equal(Mode(Private), Toggle(q));
            Assert.Equal(Mode(Public), Toggle(q));
            TeleportWorld p = Place(5f, 5f);
            Mark(p, Group);
            Assert.False(Uses(p));
            Assert.False(Edits(p, "ours"));
            Chainloader.LoadPlugins(typeof(Groups.API).Assembly);
            Assert.True(Uses(p));
            // Once nobody else is online, Bjorn counts as offline and the group portal is refused
            // again. Admin rights then override that refusal.
            ZNet.instance.m_players.Clear();
            Assert.False(Uses(p));
            Admin();
            Assert.True(Uses(p));
        }

        [Fact]
        public void GuildPortal_BoundToPlacersGuild_UsedByMembers_RefusedToOthers()
        {
            Set(ModeDefault, "Guild");
            AddGuild(7, "Wolves", Me, Him);
            TeleportWorld p = Place(5f, 5f);
            // Ragnar's only guild is 7 under the Guilds mod, so placing binds the portal to that
            // guild and source.
            Assert.Equal(Mode(Guild, 7, SourceGuilds), Marks(p));
            // A guild that is not the owner's is refused, even from the owner's own client.
            p.GetComponent<ZNetView>().InvokeRPC(PortalOwnership.SetModeRpc, (int)Guild, 8, SourceGuilds);
            Assert.Equal(Mode(Guild, 7, SourceGuilds), Marks(p));
            Mark(p, Guild, 7, SourceGuilds);
            Assert.Contains("Guild: Wolves", p.GetHoverText());
            Assert.True(Uses(p));
            Assert.True(Edits(p, "ours"));
            Set(ProtectGuildEdit, false);
            Assert.False(Edits(p, "mine"));
            // Replacing the guilds with guild 8, even one holding both players, does not match the
            // bound id 7, so Ragnar is refused. With no guilds at all, he is refused as well.
            Guilds.API.AllGuilds.Clear();
            AddGuild(8, "Ravens", Me, Him);
            Assert.False(Uses(p));
            Guilds.API.AllGuilds.Clear();
            Assert.False(Uses(p));
        }

        [Fact]
        public void GuildPortal_BoundUnderOtherSource_Refused()
        {
            AddGuild(7, "Wolves", Me, Him);
            Asc.PlayerGuilds[LocalId] = 9;
            TeleportWorld p = Place(5f, 5f);
            Mark(p, Guild, 7, SourceAscension);
            // The bound guild is read under its own source. Ascension inactive refuses, Ascension
            // active with Ragnar's guild 9 refuses id 7, and the same id 9 filed under
            // SourceGuilds refuses too.
            Assert.False(Uses(p));
            Asc.GuildsActive = true;
            Assert.False(Uses(p));
            Mark(p, Guild, 9, SourceAscension);
            Assert.True(Uses(p));
            Mark(p, Guild, 9, SourceGuilds);
            Assert.False(Uses(p));
        }

        [Fact]
        public void AscensionWinsOverGuilds_GuildOfferedOnlyWithGuild()
        {
            Set(ModeDefault, "Guild");
            Set(ModePlayerList, "Private, Guild");
            AddGuild(7, "Wolves", Me);
            Asc.GuildsActive = true;
            Asc.PlayerGuilds[LocalId] = 3;
            Asc.GuildNames[3] = "Ravens";
            TeleportWorld p = Place(5f, 5f);
            // While Ascension is active and gives Ragnar guild 3, placement binds guild 3 from
            // Ascension even though he is also in Guilds guild 7. The hover text then shows the
            // Ascension name.
            Assert.Equal(Mode(Guild, 3, SourceAscension), Marks(p));
            Assert.Contains("Guild: Ravens", p.GetHoverText());
            Asc.PlayerGuilds.Clear();
            TeleportWorld q = Place(20f, 5f);
            // Without an Ascension guild while Ascension is still active, Guild is not offered.
            // The portal is placed Private and toggling stays Private.
            Assert.Equal(Mode(Private), Marks(q));
            Assert.Equal(Mode(Private), Toggle(q));
            Asc.GuildsActive = false;
            // Once Ascension is off, the Guilds membership counts, and toggling offers Guild 7.
            Assert.Equal(Mode(Guild, 7, SourceGuilds), Toggle(q));
        }
    }
}
