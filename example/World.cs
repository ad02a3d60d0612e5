using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Splatform;
using UnityEngine;
using UnityEngine.Rendering;

namespace VikingsPortals
{
    // The host's part: what BepInEx and the game do to load the plug-in and start a world.
    public static class World
    {
        public const string LocalSteamId = "76561198000000001";
        public static GameObject Root { get; private set; }

        // BepInEx loads the plug-in once per game start.
        public static void LoadPlugin(string configPath)
        {
            if (Chainloader.PluginInfos.ContainsKey("caldebex.VikingsPortals")) return;
            Paths.ConfigPath = configPath;
            PlatformManager.DistributionPlatform = new DistributionPlatform(new PlatformUserID("Steam", LocalSteamId));
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
            Chainloader.LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "VikingsPortals.dll")));
        }

        // The game's main scene with its managers and the local player, stepped once so it starts.
        public static Player Start(bool server = true, string playerName = "Ragnar")
        {
            ZNet.m_isServer = server;
            Root = new GameObject("_GameMain");
            foreach (Type manager in new[] { typeof(ZNet), typeof(ZNetScene), typeof(ZoneSystem), typeof(RandEventSystem), typeof(Game), typeof(Minimap), typeof(MessageHud), typeof(TextInput), typeof(InventoryGui) })
                Root.AddComponent(manager);
            var body = new GameObject("Player");
            body.transform.SetParent(Root.transform);
            body.AddComponent<Collider>();
            Player player = body.AddComponent<Player>();
            player.m_playerName = playerName;
            Player.m_localPlayer = player;
            Frame.Step();
            return player;
        }

        public static void Stop()
        {
            ZNet.instance.Shutdown();
            Frame.UnloadScene();
            Frame.Step();
        }

        // Places a piece where the player's placement ghost stands; the new piece (not the ghost) or null.
        public static T Place<T>(Player player, string prefab, Vector3 position, float facing = 0f) where T : Component
        {
            Piece piece = ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>();
            T[] before = UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);
            player.SetupPlacementGhost(piece, position, Quaternion.Euler(0f, facing, 0f));
            if (!player.TryPlacePiece(piece)) return null;
            return UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).Except(before).Single(c => c.GetComponent<ZNetView>().IsValid());
        }

        // Uses the portal and types its name into the text input.
        public static void Rename(Player player, TeleportWorld portal, string name)
        {
            portal.Interact(player, false, false);
            if (TextInput.IsVisible()) TextInput.instance.OnEnter(name);
        }

        public static void Enter(Player player, TeleportWorld portal) => portal.transform.Find("TELEPORT").SendMessage("OnTriggerEnter", player.GetComponent<Collider>());
    }
}
