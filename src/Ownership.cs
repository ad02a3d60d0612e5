/*
 * Decides and stores a portal's owner, mode and guild in its ZDO. When the local player places a
 * managed portal, the SetCreator postfix writes all five marks once. Later changes go through one
 * RPC that the Awake postfix registers on every managed view. The Interact prefix computes the
 * next mode when the switch key is held and invokes that RPC. ApplyMode then runs on the view
 * owner, checks the sender's rights and the offered guild again, and rewrites the mode and guild
 * marks together.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace VikingsPortals
{
    // Everything that decides or applies an owner, a guild and a mode, plus the keyboard toggle.
    internal static class PortalOwnership
    {
        /// <summary>
        /// The same name is used to register the handler and to invoke it, so both sides must stay
        /// in step.
        /// </summary>
        public const string SetModeRpc = "VPortals_Portal_SetMode";

        // Mode of newly spawned portals, invalid entries fall back to Private.
        public static PortalMode ConfiguredDefault()
        {
            IReadOnlyList<PortalMode> modes = ModeRules.ParseList(VikingsPortalsPlugin.ModeDefault.Value);
            // When nothing in the setting parses, the default is Private. With several entries,
            // only the first one the parser returns is used.
            return modes.Count > 0 ? modes[0] : PortalMode.Private;
        }

        public static bool ToggleEnabled()
        {
            // Binding the switch key to KeyCode.None turns the toggle off, even while the mode
            // system is on.
            return VikingsPortalsPlugin.ModeSystemEnabled.Value && VikingsPortalsPlugin.ModeSwitchKey.Value.MainKey != KeyCode.None;
        }

        public static bool ModifierHeld()
        {
            KeyboardShortcut shortcut = VikingsPortalsPlugin.ModeSwitchKey.Value;
            if (shortcut.MainKey == KeyCode.None) return false;
            // The main key and every modifier must all be down. The default LeftShift shortcut has
            // no modifiers, so holding LeftShift alone is enough.
            if (!ZInput.GetKey(shortcut.MainKey, false)) return false;
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!ZInput.GetKey(modifier, false)) return false;
            }
            return true;
        }

        // The local player's own guild is asked first, any other owner is looked up by id and name.
        public static int OwnerGuildId(int source, string ownerId, string ownerName)
        {
            // Zero means "no guild" throughout. It is returned when no guild source is active or
            // the portal has no owner.
            if (source == GuildBridge.SourceNone || string.IsNullOrEmpty(ownerId)) return 0;
            // When the owner is the local player but the own-guild query gives 0, the code falls
            // through to the lookup by id and name.
            if (string.Equals(ownerId, Identity.Local, System.StringComparison.Ordinal))
            {
                int own = GuildBridge.OwnGuildId(source);
                if (own != 0) return own;
            }
            return GuildBridge.PlayerGuildId(source, ownerId, ownerName);
        }

        // Any peer's client can send this RPC, so the view owner checks the sender's own right to change the mode
        // and that the guild sent is the portal owner's guild under that source.
        public static void ApplyMode(ZNetView nview, long sender, int mode, int guildId, int guildSource)
        {
            // Only the owner of the view writes; every other instance drops the call.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            // Mode integers outside the known set are dropped before any rights check.
            if (!ModeRules.IsValid(mode)) return;

            ZDO zdo = nview.GetZDO();
            if (zdo == null) return;
            PortalFacts facts = PortalRecord.Facts(zdo);
            // The check is made against the sender's identity, not against the machine that runs
            // it.
            if (!AccessRules.CanChangeMode(facts, Sender(sender))) return;
            // The guild is accepted only when all four conditions hold. For example, a request for
            // Guild with guild 7 under source S passes only if the owner's guild under S is also
            // 7.
            bool guildAccepted = mode == (int)PortalMode.Guild && guildId != 0 && guildSource != GuildBridge.SourceNone
                && guildId == OwnerGuildId(guildSource, facts.OwnerId, PortalRecord.OwnerName(zdo));

            // A Guild request whose guild is not accepted changes nothing at all.
            if (mode == (int)PortalMode.Guild && !guildAccepted) return;

            // All three keys are written together. Any non-Guild mode stores guild 0 and
            // SourceNone, which clears a guild kept from before.
            zdo.Set(PortalRecord.ModeKey, mode);
            zdo.Set(PortalRecord.GuildIdKey, guildAccepted ? guildId : 0);
            zdo.Set(PortalRecord.GuildSourceKey, guildAccepted ? guildSource : GuildBridge.SourceNone);
        }

        // The local session is the local player; any other sender is the player whose character it made.
        private static ViewerFacts Sender(long sender)
        {
            if (sender == ZDOMan.GetSessionID()) return PortalRecord.LocalViewer();
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                // The sender's session id is matched against the character's UserID, and the admin
                // flag comes from the server's admin list.
                if (info.m_characterID.UserID != sender) continue;
                string id = info.m_userInfo.m_id.ToString();
                return new ViewerFacts(id, ZNet.instance.m_adminList.Contains(id));
            }
            // A sender not found in the player list gets an empty id and no admin rights.
            return new ViewerFacts("", false);
        }
    }

    // First marks of a portal the local player just placed: owner, mode and guild.
    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    internal static class Piece_SetCreator_InitPortal
    {
        private static void Postfix(Piece __instance, ZNetView ___m_nview)
        {
            // Only the owner of the new view writes, and a local player is required to supply the
            // owner name.
            if (___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner()) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            if (__instance.GetComponent<TeleportWorld>() is not { } portal || !PortalRecord.IsManaged(portal)) return;
            ZDO zdo = ___m_nview.GetZDO();
            // An owner id that is already stored marks the portal as initialized, so later calls
            // never overwrite its owner or mode.
            if (zdo == null || !string.IsNullOrEmpty(zdo.GetString(PortalRecord.OwnerIdKey, ""))) return;

            int source = GuildBridge.ActiveSource();
            int ownGuild = source == GuildBridge.SourceNone ? 0 : GuildBridge.OwnGuildId(source);
            // With the mode system off, every new portal is stored as Public.
            PortalMode mode = PortalMode.Public;
            if (VikingsPortalsPlugin.ModeSystemEnabled.Value)
            {
                mode = ModeRules.Initial(PortalOwnership.ConfiguredDefault(), ModeRules.ParseList(VikingsPortalsPlugin.ModePlayerList.Value),
                    VikingsPortalsPlugin.IsLocalAdmin(), GroupsBridge.Loaded(), ownGuild != 0);
            }
            // Even when the chosen mode is Guild, the guild fields stay 0 and SourceNone if the
            // local player has no guild under the active source.
            bool guildAccepted = mode == PortalMode.Guild && ownGuild != 0;

            zdo.Set(PortalRecord.OwnerIdKey, Identity.Local);
            zdo.Set(PortalRecord.OwnerNameKey, player.GetPlayerName());
            zdo.Set(PortalRecord.ModeKey, (int)mode);
            zdo.Set(PortalRecord.GuildIdKey, guildAccepted ? ownGuild : 0);
            zdo.Set(PortalRecord.GuildSourceKey, guildAccepted ? source : GuildBridge.SourceNone);
        }
    }

    // Registers the mode RPC on every managed portal view.
    [HarmonyPatch(typeof(TeleportWorld), "Awake")]
    internal static class TeleportWorld_Awake_RegisterMode
    {
        private static void Postfix(TeleportWorld __instance, ZNetView ___m_nview)
        {
            ZNetView nview = ___m_nview;
            // The handler captures this view, so each portal's RPC applies the mode to its own
            // ZDO.
            if (nview == null || nview.GetZDO() == null || !PortalRecord.IsManaged(__instance)) return;
            nview.Register<int, int, int>(PortalOwnership.SetModeRpc, (sender, mode, guildId, guildSource) => PortalOwnership.ApplyMode(nview, sender, mode, guildId, guildSource));
        }
    }

    // Holding the toggle modifier turns the activation into a mode switch.
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Interact))]
    internal static class TeleportWorld_Interact_ToggleMode
    {
        private static bool Prefix(TeleportWorld __instance, ZNetView ___m_nview, Humanoid human, bool hold, ref bool __result)
        {
            // Returning true runs the original Interact. Held interactions, a disabled toggle and
            // a released switch key all fall through to it.
            if (hold || !PortalOwnership.ToggleEnabled()) return true;
            if (!PortalOwnership.ModifierHeld()) return true;
            if (!PortalRecord.IsManaged(__instance)) return true;
            if (___m_nview == null || !___m_nview.IsValid()) return true;
            ZDO zdo = ___m_nview.GetZDO();
            if (zdo == null) return true;

            // Reported back as handled either way, so the same activation never turns back into a plain interaction.
            __result = true;
            // A player without the right gets the protected message, and the activation still
            // counts as handled.
            if (!PortalRecord.LocalCanChangeMode(zdo))
            {
                if (human != null) human.Message(MessageHud.MessageType.Center, "$vportals_protected");
                return false;
            }

            PortalFacts facts = PortalRecord.Facts(zdo);
            int source = GuildBridge.ActiveSource();
            // This is the guild of the portal's owner, not of the player who presses the key.
            int ownGuild = PortalOwnership.OwnerGuildId(source, facts.OwnerId, PortalRecord.OwnerName(zdo));
            IReadOnlyList<PortalMode> allowed = ModeRules.ParseList(VikingsPortalsPlugin.ModePlayerList.Value);
            bool admin = VikingsPortalsPlugin.IsLocalAdmin();
            bool groups = GroupsBridge.Loaded();
            // When no other mode is allowed, the next mode equals the current one and no RPC is
            // sent.
            PortalMode next = ModeRules.Next(facts.Mode, allowed, admin, groups, ownGuild != 0);
            if (next == facts.Mode) return false;

            // The owner of the portal view applies the new mode.
            bool guildMode = next == PortalMode.Guild;
            // The guild id and source are sent only for Guild; ApplyMode checks them again on the
            // view owner.
            ___m_nview.InvokeRPC(PortalOwnership.SetModeRpc, (int)next, guildMode ? ownGuild : 0, guildMode ? source : GuildBridge.SourceNone);
            return false;
        }
    }
}
