/*
 * Before each minimap update, syncs portal pin tracking with the map's icon flags and pins, asks
 * for a pin redraw when marked dirty, and toggles portal pins on key press.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VikingsPortals
{
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Update))]
    internal static class Minimap_Update_PortalKeys
    {
        private static void Prefix(Minimap __instance, bool[] ___m_visibleIconTypes,
            List<Minimap.PinData> ___m_pins, ref bool ___m_pinUpdateRequired)
        {
            PortalPins.Track(___m_visibleIconTypes, ___m_pins);
            // Setting the minimap's private flag makes it rebuild its pin display.
            if (PortalPins.ConsumeDirty())
                ___m_pinUpdateRequired = true;

            if (Player.m_localPlayer == null)
                return;

            if (PortalPins.OnShownMap(__instance) && PortalPins.KeyDown() && PortalPins.TakesInput())
                PortalPins.ToggleVisible();
        }
    }
}
