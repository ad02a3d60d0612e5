/*
 * Rewrites what a managed portal shows the local player and sets the length limit for its name.
 * The hover-text postfix swaps the bracketed connected or unconnected status for the localized
 * mode label. It then inserts owner and guild lines after the first line, and adds a key hint when
 * the local player may change the mode. All values come from the portal's ZDO through PortalRecord
 * and from the plugin's config entries. The RequestText prefix changes only the character limit
 * and only for managed portals.
 */
using HarmonyLib;
using UnityEngine;

namespace VikingsPortals
{
    // Extends a portal hover text with the mode, the owner and the guild of the portal.
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.GetHoverText))]
    internal static class TeleportWorld_GetHoverText_ShowMode
    {
        private static void Postfix(TeleportWorld __instance, ZNetView ___m_nview, ref string __result)
        {
            // Every early return leaves the vanilla hover text as it was, including for unmanaged
            // portals and views without a valid ZDO.
            if (string.IsNullOrEmpty(__result) || Localization.instance == null) return;
            if (!PortalRecord.IsManaged(__instance)) return;
            if (___m_nview == null || !___m_nview.IsValid()) return;
            ZDO zdo = ___m_nview.GetZDO();
            if (zdo == null) return;

            PortalFacts facts = PortalRecord.Facts(zdo);
            string label = Localization.instance.Localize("$vportals_mode_" + ModeRules.Key(facts.Mode));
            // A portal shows only one of the two statuses, so whichever of these two calls does
            // not match leaves the text unchanged.
            string result = ReplaceStatus(__result, Localization.instance.Localize("$piece_portal_connected"), label);
            result = ReplaceStatus(result, Localization.instance.Localize("$piece_portal_unconnected"), label);

            var extra = new System.Text.StringBuilder();
            string ownerName = PortalRecord.OwnerName(zdo);
            // Both the stored id and the stored name are needed; a portal with an owner id but an
            // empty name gets no owner line.
            if (!string.IsNullOrEmpty(facts.OwnerId) && !string.IsNullOrEmpty(ownerName))
            {
                extra.Append('\n').Append(Localization.instance.Localize("$vportals_owner")).Append(": ").Append(ownerName);
            }
            if (facts.Mode == PortalMode.Guild)
            {
                // The stored id and source are resolved through GuildBridge, and an empty name
                // drops the guild line.
                var (guildId, source) = PortalRecord.Guild(zdo);
                string guildName = GuildBridge.GuildName(source, guildId);
                if (!string.IsNullOrEmpty(guildName))
                {
                    extra.Append('\n').Append(Localization.instance.Localize("$vportals_guild")).Append(": ").Append(guildName);
                }
            }

            // For "Portal\n[E] Use" the index is 6, so the owner and guild lines land right after
            // "Portal". Text with no newline gets them appended at the end.
            int statusEnd = result.IndexOf('\n');
            result = statusEnd < 0 ? result + extra : result.Insert(statusEnd, extra.ToString());

            // The toggle hint is appended for players who may change the mode.
            if (PortalOwnership.ToggleEnabled() && PortalRecord.LocalCanChangeMode(zdo))
            {
                result += Localization.instance.Localize(
                    "\n[<color=yellow><b>" + VikingsPortalsPlugin.ModeSwitchKey.Value + " + $KEY_Use</b></color>] $vportals_toggle");
            }

            __result = result;
        }

        private static string ReplaceStatus(string text, string status, string replacement)
        {
            // The status string is embedded inside a longer line;
            // only the occurrence between the brackets should change.
            if (string.IsNullOrEmpty(status)) return text;
            // With status "Connected" and label "Private", "Portal [Connected]" becomes "Portal
            // [Private]", while a bare "Connected" elsewhere is left alone.
            return text.Replace("[" + status + "]", "[" + replacement + "]");
        }
    }

    // Gives every managed portal its own name budget, the rest of TextInput is untouched.
    [HarmonyPatch(typeof(TextInput), nameof(TextInput.RequestText))]
    internal static class TextInput_RequestText_NameLength
    {
        private static void Prefix(TextReceiver sign, ref int charLimit)
        {
            // Any other text receiver, and any portal that is not managed, keeps the limit the
            // caller passed.
            if (!(sign is TeleportWorld portal) || !PortalRecord.IsManaged(portal)) return;
            charLimit = VikingsPortalsPlugin.PortalNameMaxLength.Value;
        }
    }
}
