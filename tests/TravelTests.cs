/*
 * Tests travel by map: entering a managed portal opens the large map with portal pins, and
 * clicking a pin either teleports or is refused with a message. Helpers drive the map by setting
 * the pointer to a world x/z position and calling the map's click handlers, and Go reports success
 * by a rise in the PortalsUsed stat. Tests also cover favourite marks stored in the player's
 * custom data, the pin hotkey, exit triggers, item rules and blocked-world messages. Dispose
 * releases the key, hides pins and ends any choice, so no map state carries into the next test.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Mode = Minimap.MapMode;
using Icon = Minimap.PinType;

namespace VikingsPortals.Tests
{
    public class TravelTests : WorldTest
    {
        private static Minimap Map => Minimap.instance;
        private static bool Active => PortalSelection.Active;
        /// <summary>
        /// PortalsUsed rises only when a teleport really happens, so Go uses it as the success
        /// signal.
        /// </summary>
        private static float Used => Game.instance.m_playerStats.GetValueOrDefault(PlayerStatType.PortalsUsed);
        private static string Say(string key) => Localization.instance.Localize(key);

        public override void Dispose()
        {
            ZInput.SetKey(KeyCode.P, false);
            if (PortalPins.Visible) PortalPins.ToggleVisible();
            PortalSelection.End();
            base.Dispose();
        }

        /// <summary>
        /// Choosing and the large map must always go together: an open choice on a small map, or
        /// the reverse, fails.
        /// </summary>
        private static void Choosing(bool yes)
        {
            Assert.Equal(yes, Active);
            Assert.Equal(yes ? Mode.Large : Mode.Small, Map.m_mode);
        }

        private static void Close() => Map.SetMapMode(Mode.Small);

        private void Enter(TeleportWorld portal) => World.Enter(Player, portal);

        /// <summary>
        /// Fakes leaving the portal's TELEPORT trigger for the given body's collider.
        /// </summary>
        private static void Exit(TeleportWorld portal, Component who) => portal.transform.Find("TELEPORT").SendMessage("OnTriggerExit", who.GetComponent<Collider>());

        /// <summary>
        /// The test map is driven with the world x/z in pointer x/y.
        /// </summary>
        private static void Point(Vector3 at) => ZInput.pointerPosition = new Vector3(at.x, at.z, 0f);

        private static void Click(TeleportWorld portal)
        {
            Point(portal.transform.position);
            Map.OnMapLeftClick();
        }

        private static Minimap.PinData Pin(TeleportWorld portal) => PortalPins.Shown.Single(kv => kv.Value == Zdo(portal)).Key;

        /// <summary>
        /// Holds P for one frame so the update sees a single press.
        /// </summary>
        private static void Press()
        {
            ZInput.SetKey(KeyCode.P, true);
            Frame.Step();
            ZInput.SetKey(KeyCode.P, false);
        }

        private string Refused(TeleportWorld portal)
        {
            MessageHud.instance.m_messages.Clear();
            Enter(portal);
            Choosing(false);
            // Expects entry to be refused without opening the choice, and returns the message
            // shown.
            return LastMessage;
        }

        private bool Go(TeleportWorld from, TeleportWorld to)
        {
            float used = Used;
            Enter(from);
            Click(to);
            Close();
            return Used > used;
        }

        [Fact]
        public void Travel_EnterShowsPortalPins_ClickTeleportsInFrontOfPin()
        {
            // b faces 90 degrees, so arrival should be offset along +x.
            TeleportWorld a = Place(0f, 0f), b = World.Place<TeleportWorld>(Player, "portal_wood", new Vector3(30f, 0f, 20f), 90f);
            var icon = new Sprite();
            Map.m_locationIcons.Add(new Minimap.LocationSpriteData { m_icon = icon });
            // A boss pin that must stay visible during the choice.
            Map.AddPin(new Vector3(-40f, 0f, 0f), Icon.Boss, "", false, false).m_icon = icon;
            bool[] types = Map.m_visibleIconTypes;
            InventoryGui.instance.Show();
            Enter(a);
            Choosing(true);
            Assert.False(InventoryGui.IsVisible());
            // Both placed portals are pinned, the entered one included.
            Assert.True(PortalPins.Shown.Values.ToHashSet().SetEquals(new[] { Zdo(a), Zdo(b) }));
            // Three pins: the boss pin and the two portal pins.
            Assert.Equal(3, Map.m_pins.Count);
            // Player pins of type Icon0 are hidden while the boss, player and portal pin types
            // stay visible.
            Assert.False(types[(int)Icon.Icon0]);
            Assert.True(types[(int)Icon.Player] && types[(int)Icon.Boss] && types[PortalPins.PinType]);
            Point(new Vector3(15f, 0f, -30f));
            // A click away from any pin keeps the choice open.
            Map.OnMapLeftClick();
            Choosing(true);
            Click(b);
            // One unit in front of b along its facing and one unit up.
            Assert.Equal(new Vector3(31f, 1f, 20f), Player.transform.position);
            Assert.Equal(Quaternion.Euler(0f, 90f, 0f), Player.transform.rotation);
            Choosing(false);
            Assert.Equal(1f, Used);
            Assert.Empty(PortalPins.Shown);
            // Ending the choice hides the portal pins and turns every icon type back on.
            Assert.True(types.All(on => on));
        }

        [Fact]
        public void Favourite_RightClickTogglesMark_NoClickAddsOrRemovesPins()
        {
            Set(VikingsPortalsPlugin.MapHidePins, false);
            TeleportWorld a = Place(0f, 0f), b = Place(30f, 20f);
            Minimap.PinData mine = Map.AddPin(new Vector3(-30f, 0f, 0f), Icon.Icon0, "", true, false);
            Enter(a);
            Point(b.transform.position);
            // Right-click marks a portal pin as favourite instead of removing it, stored under the
            // position key.
            Map.RemovePinUnderPointer();
            Assert.True(Pin(b).m_checked);
            Assert.False(Pin(a).m_checked);
            Assert.Equal(FavoriteList.Key(b.transform.position), Player.m_customData["VPortals_Favorites"]);
            Map.OnMapDblClick();
            // Double and middle clicks must not add pins during the choice.
            Map.OnMapMiddleClick();
            Point(mine.m_pos);
            // Right-clicking the player's own pin does not remove it during the choice.
            Map.RemovePinUnderPointer();
            Assert.Equal(3, Map.m_pins.Count);
            Point(b.transform.position);
            Map.RemovePinUnderPointer();
            Assert.False(Pin(b).m_checked);
            Assert.Equal("", Player.m_customData["VPortals_Favorites"]);
            Close();
            Assert.False(Active);
            // After closing, only the player's own pin is left.
            Assert.Equal(new[] { mine }, Map.m_pins);
            Map.OnMapDblClick();
            // After closing, a double click adds a pin again.
            Assert.Equal(2, Map.m_pins.Count);
        }

        [Fact]
        public void PinKey_TogglesPinsOnLargeMap_OrAnyMapWithMinimapOption()
        {
            TeleportWorld a = Place(0f, 0f);
            Place(30f, 20f);
            // On the small map the key does nothing without the minimap option.
            Press();
            Assert.False(PortalPins.Visible);
            Map.SetMapMode(Mode.Large);
            Press();
            Assert.Equal(2, Map.m_pins.Count);
            Close();
            // Pins from the key go away a frame after the large map closes.
            Frame.Step();
            Assert.Empty(Map.m_pins);
            Set(VikingsPortalsPlugin.MapPinsOnMinimap, true);
            // With the minimap option on, the pins come back on the small map.
            Frame.Step();
            Assert.Equal(2, Map.m_pins.Count);
            Enter(a);
            Exit(a, Player);
            // Entering and leaving a portal leaves the key-shown pins in place.
            Assert.Equal(2, Map.m_pins.Count);
            Frame.Step();
            Choosing(false);
            Assert.Equal(2, Map.m_pins.Count);
            // While a text box is open the key is ignored, so pins stay visible.
            TextInput.instance.RequestText(a, "", 10);
            Press();
            Assert.True(PortalPins.Visible);
            TextInput.instance.OnEnter("Home");
            Press();
            Assert.False(PortalPins.Visible);
            Assert.Empty(Map.m_pins);
        }

        [Fact]
        public void NoAccess_RefusesEntryAndPin()
        {
            TeleportWorld a = Place(0f, 0f), b = Place(30f, 20f);
            Zdo(b).Set(PortalRecord.OwnerIdKey, "Steam_2");
            // A stranger's private portal, which the local player may not use.
            Zdo(b).Set(PortalRecord.ModeKey, (int)PortalMode.Private);
            Assert.Equal("You may not use this portal", Refused(b));
            Enter(a);
            MessageHud.instance.m_messages.Clear();
            // Clicking that portal's pin is refused too, and the choice stays open.
            Click(b);
            Assert.Equal("You may not use this portal", LastMessage);
            Choosing(true);
            Assert.Equal(0f, Used);
        }

        [Fact]
        public void BlockedWorld_SaysGameMessages()
        {
            TeleportWorld a = Place(0f, 0f), b = Place(30f, 20f);
            ZoneSystem zones = ZoneSystem.instance;
            // With this global key at 0 and a boss event running, entry is still allowed.
            zones.SetGlobalKey((GlobalKeys)47, 0f);
            RandEventSystem.instance.m_bossEvent = "Eikthyr";
            Enter(a);
            Assert.True(Active);
            zones.SetGlobalKey(GlobalKeys.NoPortals);
            // A block set after entering is checked at the click, and the choice stays open.
            Click(b);
            Assert.Equal(Say("$msg_blocked"), LastMessage);
            Assert.True(Active);
            Close();
            Assert.Equal(Say("$msg_blocked"), Refused(a));
            zones.RemoveGlobalKey(GlobalKeys.NoPortals);
            // NoBossPortals refuses only while a boss event is running.
            zones.SetGlobalKey(GlobalKeys.NoBossPortals);
            Assert.Equal(Say("$msg_blockedbyboss"), Refused(a));
            RandEventSystem.instance.m_bossEvent = null;
            Enter(a);
            Assert.True(Active);
            Close();
            // The same numeric key set to 30 blocks with the boss message, even with no event
            // running.
            zones.SetGlobalKey((GlobalKeys)47, 30f);
            Assert.Equal(Say("$msg_blockedbyboss"), Refused(a));
        }

        [Fact]
        public void ItemRule_StrictAlways_PortalByEnteredPortal_OffNever()
        {
            Set(VikingsPortalsPlugin.TeleportItemRule, ItemRule.Portal);
            TeleportWorld wood = Place(0f, 0f), stone = Place(0f, 20f, "portal_stone"), to = Place(30f, 20f);
            // Ore is an item the teleport rules check.
            Player.m_inventory.AddItem("ore", false);
            // With the Portal rule the wood portal refuses the ore with the game's message, while
            // stone lets it through.
            Assert.False(Go(wood, to));
            Assert.Equal(Say("$msg_noteleport"), LastMessage);
            Assert.True(Go(stone, to));
            Set(VikingsPortalsPlugin.TeleportItemRule, ItemRule.Strict);
            // Strict refuses even from stone; Off lets everything through.
            Assert.False(Go(stone, to));
            Set(VikingsPortalsPlugin.TeleportItemRule, ItemRule.Off);
            Assert.True(Go(wood, to));
        }

        [Fact]
        public void Exit_OnlyLocalPlayerLeavingEnteredPortalEndsChoice()
        {
            // With players hidden, the player icon type is off during the choice.
            Set(VikingsPortalsPlugin.MapShowPlayers, false);
            TeleportWorld a = Place(0f, 0f), b = Place(30f, 20f);
            var body = new GameObject("Other");
            body.transform.SetParent(World.Root.transform);
            body.AddComponent<Collider>();
            Player other = body.AddComponent<Player>();
            Enter(a);
            Assert.False(Map.m_visibleIconTypes[(int)Icon.Player]);
            // Another player's exit, or the local player leaving a different portal, keeps the
            // choice open.
            Exit(a, other);
            Exit(b, Player);
            Choosing(true);
            Exit(a, Player);
            Choosing(false);
            Assert.True(Map.m_visibleIconTypes.All(on => on));
        }
    }
}
