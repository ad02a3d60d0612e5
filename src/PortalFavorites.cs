using System.Collections.Generic;

namespace VikingsPortals
{
    // The local character's favourite portals, kept by position in its custom data so that they
    // stay with the character and not with the world.
    internal static class PortalFavorites
    {
        private const string DataKey = "VPortals_Favorites";

        public static HashSet<string> Keys()
        {
            return FavoriteList.Read(Player.m_localPlayer?.m_customData.GetValueOrDefault(DataKey));
        }

        public static void Toggle(ZDO zdo)
        {
            Player player = Player.m_localPlayer;
            if (player == null || zdo == null) return;
            HashSet<string> keys = Keys();
            string key = FavoriteList.Key(zdo.GetPosition());
            if (!keys.Remove(key)) keys.Add(key);
            player.m_customData[DataKey] = FavoriteList.Write(keys);
            PortalPins.Refresh();
        }
    }
}
