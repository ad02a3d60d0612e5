/*
 * Runs a portal destination picker on the large map. Walking into a managed portal calls Begin,
 * but only if the local player may use it and world keys allow travel. Begin opens the map at the
 * source, records the source ZDO and its item policy, shows portal pins and can hide other icon
 * types. While active, left clicks on portal pins go to TryTeleport, right clicks toggle
 * favorites, and double and middle clicks are swallowed. Leaving Large mode calls End, which
 * restores saved icon flags.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VikingsPortals
{
    // The destination-selection session: while active, the map shows
    // portals, usable ones teleport on click, bad ones don't.
    internal static class PortalSelection
    {
        /// <summary>
        /// Copy of the icon flags taken before hiding; null means nothing is hidden, and a non-null
        /// copy is never overwritten until restored.
        /// </summary>
        private static bool[] _savedIconTypes;
        /// <summary>
        /// Captured at Begin so TryTeleport can apply the Portal item rule without keeping the
        /// TeleportWorld.
        /// </summary>
        private static bool _sourceAllowsAllItems;

        public static bool Active { get; private set; }
        /// <summary>
        /// ZDO of the portal that opened selection, or null when its view was invalid; cleared by
        /// End and Reset.
        /// </summary>
        public static ZDO Source { get; private set; }

        public static void Begin(TeleportWorld source)
        {
            Minimap minimap = Minimap.instance;
            if (source == null || minimap == null || Player.m_localPlayer == null)
                return;

            // Ending a running session first restores its saved icons, so the copy taken later
            // reflects the player's own settings.
            if (Active) End();

            // Lifted so the map opens even in worlds without a map.
            bool noMap = Game.m_noMap;
            Game.m_noMap = false;
            try
            {
                // Opens the large map centered on the source.
                minimap.ShowPointOnMap(source.transform.position);
            }
            finally
            {
                // Restored in finally, so the world setting comes back even if ShowPointOnMap
                // throws.
                Game.m_noMap = noMap;
            }

            // If the map did not reach Large mode, no state is set and selection stays inactive.
            if (minimap.m_mode != Minimap.MapMode.Large)
                return;

            ZNetView view = source.GetComponent<ZNetView>();
            Source = view != null && view.IsValid() ? view.GetZDO() : null;
            _sourceAllowsAllItems = source.m_allowAllItems;
            Active = true;

            if (InventoryGui.IsVisible())
                InventoryGui.instance.Hide();

            // Pins are refreshed after Active is set, so the refresh sees the running session.
            PortalPins.Refresh();
            if (VikingsPortalsPlugin.MapHidePins.Value)
                HideOtherIcons(minimap);
        }

        /// <summary>
        /// Does nothing when inactive, so repeated calls from TryTeleport and the SetMapMode
        /// postfix are harmless.
        /// </summary>
        public static void End()
        {
            if (!Active)
                return;

            Active = false;
            Source = null;
            RestoreIcons();
            // Portal pins stay only if the player turned them on with the toggle key.
            if (!PortalPins.Visible)
                PortalPins.Clear();
        }

        /// <summary>
        /// Drops state without restoring icon flags or touching pins, unlike End.
        /// </summary>
        internal static void Reset()
        {
            Active = false;
            Source = null;
            _savedIconTypes = null;
        }

        private static void HideOtherIcons(Minimap minimap)
        {
            bool[] iconTypes = PortalPins.IconTypes;
            // A non-null saved copy means icons are already hidden; hiding again would save the
            // already-hidden flags.
            if (iconTypes == null || _savedIconTypes != null)
                return;

            _savedIconTypes = (bool[])iconTypes.Clone();

            var keep = new HashSet<int> { PortalPins.PinType };
            if (VikingsPortalsPlugin.MapShowPlayers.Value)
                keep.Add((int)Minimap.PinType.Player);

            // Sprites of location markers; pins using one of them keep their whole type visible.
            var locationIcons = new HashSet<Sprite>();
            foreach (Minimap.LocationSpriteData data in minimap.m_locationIcons)
            {
                if (data.m_icon != null)
                    locationIcons.Add(data.m_icon);
            }

            // Pins drawn with a location icon keep their type visible.
            List<Minimap.PinData> pins = PortalPins.AllPins;
            if (pins != null)
            {
                foreach (Minimap.PinData pin in pins)
                {
                    if (pin.m_icon != null && locationIcons.Contains(pin.m_icon))
                        keep.Add((int)pin.m_type);
                }
            }

            // Indices are pin type values; with keep holding the portal type and Player, every
            // other type's flag becomes false.
            for (int i = 0; i < iconTypes.Length; i++)
            {
                if (!keep.Contains(i))
                    iconTypes[i] = false;
            }
            // The minimap Update prefix consumes this mark and requests a pin redraw.
            PortalPins.MarkDirty();
        }

        private static void RestoreIcons()
        {
            bool[] saved = _savedIconTypes;
            _savedIconTypes = null;
            bool[] iconTypes = PortalPins.IconTypes;
            if (saved == null || iconTypes == null)
                return;

            // Only flags that were on before hiding and are off now are switched back on; flags
            // turned on meanwhile stay on. Min guards against arrays of different lengths.
            int count = Mathf.Min(saved.Length, iconTypes.Length);
            for (int i = 0; i < count; i++)
            {
                if (saved[i] && !iconTypes[i])
                    iconTypes[i] = true;
            }
            PortalPins.MarkDirty();
        }

        // Returns true when the teleport was started. A blocked or unusable
        // target leaves the map open.
        public static bool TryTeleport(ZDO target, Minimap.PinData pin)
        {
            Player player = Player.m_localPlayer;
            // Each failed check returns false before any state changes, so the map stays open.
            if (!Active || player == null || target == null || pin == null || !target.IsValid())
                return false;

            if (!PortalRecord.LocalCanUse(target))
            {
                player.Message(MessageHud.MessageType.Center, "$vportals_no_access");
                return false;
            }

            string blockKey = WorldBlock();
            if (blockKey != null)
            {
                player.Message(MessageHud.MessageType.Center, blockKey);
                return false;
            }

            // Under Portal with a source that allows all items, no item check runs; under Strict,
            // carrying a non-teleportable item blocks the trip.
            ItemRule rule = VikingsPortalsPlugin.TeleportItemRule.Value;
            // Strict checks every teleport; Portal checks only when the source portal forbids some
            // items; any other rule allows all items.
            if ((rule == ItemRule.Strict
                    || (rule == ItemRule.Portal && !_sourceAllowsAllItems))
                && !player.IsTeleportable())
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                return false;
            }

            // The target's rotation is read before End, which clears session state.
            Quaternion rotation = target.GetRotation();
            End();
            if (Minimap.instance != null)
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);

            // Arrives one unit in front of the portal's facing and one unit up: with identity
            // rotation, pin position plus (0, 1, 1). Selection has already ended if TeleportTo
            // refuses.
            if (!player.TeleportTo(pin.m_pos + rotation * Vector3.forward + Vector3.up,
                    rotation, true))
                return false;

            // The stat counts only teleports that actually started.
            if (Game.instance != null)
                Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed, 1f);
            return true;
        }

        // Returns the message key when world settings block portal travel,
        // otherwise null.
        public static string WorldBlock()
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null)
                return null;

            // NoPortals takes precedence and blocks regardless of boss state.
            if (zones.GetGlobalKey(GlobalKeys.NoPortals))
                return "$msg_blocked";

            if (!zones.GetGlobalKey(GlobalKeys.NoBossPortals))
                return null;

            // Under NoBossPortals, travel is blocked while a boss event runs or while the global
            // key cast from 47 holds a positive timer.
            bool bossEvent = RandEventSystem.instance != null
                && RandEventSystem.instance.GetBossEvent() != null;
            bool warmed = zones.GetGlobalKey((GlobalKeys)47, out float timer)
                && timer > 0f;
            return bossEvent || warmed ? "$msg_blockedbyboss" : null;
        }
    }

    // Walking into a managed portal opens destination selection instead of
    // the vanilla teleport.
    [HarmonyPatch(typeof(TeleportWorldTrigger), nameof(TeleportWorldTrigger.OnTriggerEnter))]
    internal static class TeleportWorldTrigger_OnTriggerEnter_Select
    {
        /// <summary>
        /// Returning true lets the vanilla trigger run for other colliders, unmanaged portals or
        /// missing ZDOs; every managed case returns false, suppressing the vanilla teleport.
        /// </summary>
        private static bool Prefix(Collider colliderIn, TeleportWorld ___m_teleportWorld)
        {
            if (colliderIn == null)
                return true;

            Player player = colliderIn.GetComponent<Player>();
            if (player == null || player != Player.m_localPlayer)
                return true;

            TeleportWorld source = ___m_teleportWorld;
            if (source == null || !PortalRecord.IsManaged(source))
                return true;

            ZDO zdo = PortalRecord.ZdoOf(source);
            if (zdo == null)
                return true;

            if (!PortalRecord.LocalCanUse(zdo))
            {
                player.Message(MessageHud.MessageType.Center, "$vportals_no_access");
                return false;
            }

            string blockKey = PortalSelection.WorldBlock();
            if (blockKey != null)
            {
                player.Message(MessageHud.MessageType.Center, blockKey);
                return false;
            }

            PortalSelection.Begin(source);
            return false;
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapMode))]
    internal static class Minimap_SetMapMode_EndSelection
    {
        // Leaving the large map ends selection.
        private static void Postfix(Minimap.MapMode mode)
        {
            // Any mode other than Large ends selection, including the Small mode TryTeleport sets.
            if (mode != Minimap.MapMode.Large)
                PortalSelection.End();
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapDblClick))]
    internal static class Minimap_OnMapDblClick_BlockSelection
    {
        private static bool Prefix()
        {
            // Double clicks are swallowed while selecting, so they can't add pins.
            return !PortalSelection.Active;
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapMiddleClick))]
    internal static class Minimap_OnMapMiddleClick_BlockSelection
    {
        private static bool Prefix()
        {
            return !PortalSelection.Active;
        }
    }

    // During selection, right-clicking a portal pin toggles it as a favorite
    // instead of removing a pin.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePinUnderPointer))]
    internal static class Minimap_RemovePinUnderPointer_BlockSelection
    {
        private static bool Prefix(Minimap __instance)
        {
            if (!PortalSelection.Active)
                return true;

            // Shown maps drawn pins to portal ZDOs; other pins are ignored, and returning false
            // means no pin is ever removed.
            Minimap.PinData pin = PortalPins.PinNear(__instance, ZInput.pointerPosition);
            if (pin != null && PortalPins.Shown.TryGetValue(pin, out ZDO zdo))
                PortalFavorites.Toggle(zdo);
            return false;
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapLeftClick))]
    internal static class Minimap_OnMapLeftClick_Teleport
    {
        private static bool Prefix(Minimap __instance)
        {
            if (!PortalSelection.Active)
                return true;

            Minimap.PinData pin = PortalPins.PinNear(__instance, ZInput.pointerPosition);
            // Always returns false while active, so vanilla click handling never runs even when
            // TryTeleport fails.
            if (pin != null && PortalPins.Shown.TryGetValue(pin, out ZDO zdo))
                PortalSelection.TryTeleport(zdo, pin);
            return false;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.HaveTarget))]
    internal static class TeleportWorld_HaveTarget_Managed
    {
        private static bool Prefix(TeleportWorld __instance, ref bool __result)
        {
            if (!PortalRecord.IsManaged(__instance))
                return true;

            // Managed portals always report a target regardless of vanilla pairing.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.TargetFound))]
    internal static class TeleportWorld_TargetFound_Managed
    {
        private static bool Prefix(TeleportWorld __instance, ref bool __result)
        {
            if (!PortalRecord.IsManaged(__instance))
                return true;

            // The portal effect follows the glow option instead of a found target.
            __result = VikingsPortalsPlugin.GlowEnabled.Value;
            return false;
        }
    }

    // Vanilla pairing runs only when the vanilla-only option is set.
    [HarmonyPatch(typeof(Game), nameof(Game.ConnectPortals))]
    internal static class Game_ConnectPortals_Skip
    {
        private static bool Prefix()
        {
            // The configured value decides whether vanilla ConnectPortals runs at all.
            return VikingsPortalsPlugin.PortalVanillaOnly.Value;
        }
    }
}
