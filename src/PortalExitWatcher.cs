/*
 * Ends an active portal destination selection when the local player leaves a portal's trigger. The
 * ZNetScene patch adds the watcher to the TELEPORT child of every portal prefab. When the
 * selection has a source portal, only leaving that portal ends it.
 */
using HarmonyLib;
using UnityEngine;

namespace VikingsPortals
{
    internal class PortalExitWatcher : MonoBehaviour
    {
        private void OnTriggerExit(Collider other)
        {
            if (!PortalSelection.Active || other == null) return;
            var player = other.GetComponent<Player>();
            // Other players and creatures leaving the trigger are ignored.
            if (player == null || player != Player.m_localPlayer) return;
            ZDO source = PortalSelection.Source;
            if (source != null)
            {
                var nview = GetComponentInParent<ZNetView>();
                ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
                // Leaving some other portal's trigger does not cancel the selection.
                if (zdo != source) return;
            }
            // Leaving the radius cancels the selection instead of leaving it armed for a
            // destination that is no longer nearby.
            if (Minimap.instance != null) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            PortalSelection.End();
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_PortalExitWatcher
    {
        /// <summary>
        /// Runs after other Awake postfixes, so it sees the prefab list as they leave it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ZNetScene __instance)
        {
            foreach (GameObject prefab in __instance.m_prefabs)
            {
                if (prefab == null || prefab.GetComponent<TeleportWorld>() == null) continue;
                Transform teleport = prefab.transform.Find("TELEPORT");
                // Prefabs without a TELEPORT child are skipped. An existing watcher prevents a
                // duplicate if Awake runs again.
                if (teleport == null || teleport.GetComponent<PortalExitWatcher>() != null) continue;
                teleport.gameObject.AddComponent<PortalExitWatcher>();
            }
        }
    }
}
