using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

// Harmony patches are global and the plug-in loads once: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VikingsPortals.Tests
{
    // Each test runs in a world of its own, started and stopped through the example's host.
    public abstract class WorldTest : IDisposable
    {
        protected static readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "vportals-tests-" + Environment.ProcessId);
        protected static readonly string LocalId = "Steam_" + World.LocalSteamId;
        private readonly List<Action> _restore = new List<Action>();
        protected Player Player;

        protected WorldTest(bool server = true)
        {
            World.LoadPlugin(ConfigPath);
            Player = World.Start(server);
        }

        public virtual void Dispose()
        {
            _restore.Reverse();
            _restore.ForEach(undo => undo());
            if (ZNet.instance != null) World.Stop();
        }

        // Sets a config value for this test only.
        protected void Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            _restore.Add(() => entry.Value = old);
            entry.Value = value;
        }

        protected void Admin() => ZNet.instance.m_adminList.Add(LocalId);

        protected TeleportWorld Place(float x, float z, string prefab = "portal_wood") => World.Place<TeleportWorld>(Player, prefab, new Vector3(x, 0f, z));

        protected static ZDO Zdo(Component component) => component.GetComponent<ZNetView>().GetZDO();

        protected static string LastMessage => MessageHud.instance.m_messages.Count == 0 ? null : MessageHud.instance.m_messages[^1];

        protected static void Steps(float seconds)
        {
            for (float t = 0f; t < seconds; t += 0.1f) Frame.Step();
        }
    }
}
