using System;
using System.IO;
using UnityEngine;

namespace VikingsPortals
{
    // Starts a world as the server, places and names two portals, walks into one and clicks the
    // other's pin on the map, then shuts the world down.
    public static class Program
    {
        public static void Main()
        {
            World.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config"));
            Player player = World.Start();
            TeleportWorld home = World.Place<TeleportWorld>(player, "portal_wood", new Vector3(0f, 0f, 0f));
            TeleportWorld mine = World.Place<TeleportWorld>(player, "portal_wood", new Vector3(120f, 0f, 40f), 90f);
            World.Rename(player, home, "Home");
            World.Rename(player, mine, "Mine");
            Frame.Step();
            Console.WriteLine("Hover text of Home:\n" + home.GetHoverText());

            World.Enter(player, home);
            Console.WriteLine("Map: " + Minimap.instance.m_mode + ", portal pins: " + Minimap.instance.m_pins.Count);
            ZInput.pointerPosition = new Vector3(120f, 40f, 0f);
            Minimap.instance.OnMapLeftClick();
            Console.WriteLine("Player arrives at " + player.transform.position + "; map: " + Minimap.instance.m_mode);
            World.Stop();
        }
    }
}
