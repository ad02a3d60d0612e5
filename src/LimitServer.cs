/*
 * Runs on the server and publishes each account's portal count and limit as text in a synced value
 * that clients read. Limits come from a YAML file of Steam numbers in the config folder, and the
 * configured per-account value is the default. Start wires up the file watcher, registry changes,
 * config changes and a five-second recount loop, and each of them ends in Publish. Stop detaches
 * them all. File events are debounced before a reload, and Publish sends nothing when the text is
 * unchanged.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace VikingsPortals
{
    internal static class LimitServer
    {
        public const string SyncKey = "VPortals_Limits";

        private static ServerSync.CustomSyncedValue<string> _published;
        /// <summary>
        /// Created on first use with an empty default, which clients read as no entries. Start and
        /// Mine() both go through this one instance.
        /// </summary>
        public static ServerSync.CustomSyncedValue<string> Published
        {
            get
            {
                if (_published == null)
                    _published = new ServerSync.CustomSyncedValue<string>(VikingsPortalsPlugin.Sync, SyncKey, "", 0);
                return _published;
            }
        }

        private static Dictionary<string, int> _table = new Dictionary<string, int>();
        private static string _path = "";
        private static FileSystemWatcher _watcher;
        /// <summary>
        /// Stopwatch timestamp of the latest file event, which the quiet-period wait measures from.
        /// </summary>
        private static long _lastWrite;
        /// <summary>
        /// Keeps a burst of file events from starting more than one reload coroutine.
        /// </summary>
        private static bool _reloadScheduled;
        private static bool _started;
        /// <summary>
        /// Set to null on Start, so the first Publish always assigns the value.
        /// </summary>
        private static string _lastPublished;

        public static void Start()
        {
            // Without this Stop, a repeated Start would subscribe the handlers twice and leave the
            // old watcher running.
            Stop();
            _started = true;
            _lastPublished = null;
            string folder = Path.Combine(Paths.ConfigPath, "VikingsPortals");
            _path = Path.Combine(folder, "PortalLimits.yml");
            try
            {
                Directory.CreateDirectory(folder);
                // An empty file parses to an empty table, so every account gets the default limit.
                if (!File.Exists(_path)) File.WriteAllText(_path, "");
            }
            catch (Exception ex)
            {
                // Start continues after this failure, and Load then finds no file and uses an
                // empty table.
                VikingsPortalsPlugin.Log.LogWarning("PortalLimits.yml could not be created: " + ex.Message);
            }
            Load();
            StartWatcher(folder);
            PortalRegistry.Changed += Publish;
            VikingsPortalsPlugin.LimitPerAccount.SettingChanged += OnSettingChanged;
            Publish();
            // The recount runs every five seconds, and unchanged text is not resent.
            ZNet.instance.StartCoroutine(RecountLoop());
        }

        private static IEnumerator RecountLoop()
        {
            while (_started)
            {
                yield return new UnityEngine.WaitForSeconds(5f);
                // Checked again after the wait, because Stop may have run while the coroutine was
                // waiting.
                if (_started) Publish();
            }
        }

        public static void Stop()
        {
            // Does nothing when not started, so the Stop at the top of the first Start is a no-op.
            if (!_started) return;
            _started = false;
            PortalRegistry.Changed -= Publish;
            VikingsPortalsPlugin.LimitPerAccount.SettingChanged -= OnSettingChanged;
            if (_watcher != null)
            {
                try { _watcher.EnableRaisingEvents = false; _watcher.Dispose(); }
                catch (Exception) { }
                _watcher = null;
            }
            // A reload coroutine that is still waiting sees _started as false and exits without
            // loading.
            _reloadScheduled = false;
        }

        private static void OnSettingChanged(object sender, EventArgs args)
        {
            Publish();
        }

        private static void StartWatcher(string folder)
        {
            try
            {
                _watcher = new FileSystemWatcher(folder, "PortalLimits.yml")
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    SynchronizingObject = ThreadingHelper.SynchronizingObject
                };
                _watcher.Changed += OnFileChanged;
                _watcher.Created += OnFileChanged;
                // Renamed uses its own handler type, so the lambda passes it on to the shared
                // handler.
                _watcher.Renamed += (sender, args) => OnFileChanged(sender, args);
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                _watcher?.Dispose();
                _watcher = null;
                VikingsPortalsPlugin.Log.LogWarning("Automatic PortalLimits.yml reload is unavailable: " + ex.Message);
            }
        }

        private static void OnFileChanged(object sender, FileSystemEventArgs args)
        {
            _lastWrite = Stopwatch.GetTimestamp();
            // Every event moves the timestamp forward, but only the first one schedules a reload.
            // Without a ZNet there is nothing to run the coroutine on.
            if (_reloadScheduled || ZNet.instance == null) return;
            _reloadScheduled = true;
            ZNet.instance.StartCoroutine(ReloadAfterQuietPeriod());
        }

        // A save may arrive as several events while an editor is still writing, so the file
        // is only read once writes have been quiet for a moment.
        private static IEnumerator ReloadAfterQuietPeriod()
        {
            try
            {
                // Waits one frame at a time until 0.75 s pass with no new event. With events at 0
                // s and 0.5 s, the reload happens at about 1.25 s.
                while (_started && (Stopwatch.GetTimestamp() - _lastWrite) / (double)Stopwatch.Frequency < 0.75)
                    yield return null;
                if (!_started) yield break;
                Load();
                Publish();
            }
            finally
            {
                // Cleared on every exit, including the early break, so a later file event can
                // schedule a new reload.
                _reloadScheduled = false;
            }
        }

        private static void Load()
        {
            var warnings = new List<string>();
            string text = "";
            try
            {
                if (File.Exists(_path)) text = File.ReadAllText(_path);
            }
            catch (Exception ex)
            {
                VikingsPortalsPlugin.Log.LogWarning("PortalLimits.yml could not be read: " + ex.Message);
                // A read failure keeps the previous table instead of clearing it.
                return;
            }
            // A file that fails to parse becomes an empty table, so every account falls back to
            // the default.
            _table = LimitTable.Parse(text, warnings);
            foreach (string warning in warnings) VikingsPortalsPlugin.Log.LogWarning(warning);
        }

        private static void Publish()
        {
            int fallback = VikingsPortalsPlugin.LimitPerAccount.Value;
            var counts = new Dictionary<string, int>();
            foreach (var zdo in PortalRegistry.All)
            {
                string owner = zdo.GetString(PortalRecord.OwnerIdKey, "");
                // Portals with no owner count toward no account.
                if (owner.Length == 0) continue;
                counts.TryGetValue(owner, out int existing);
                counts[owner] = existing + 1;
            }
            var data = new Dictionary<string, (int count, int limit)>();
            foreach (var pair in counts)
                data[pair.Key] = (pair.Value, LimitTable.LimitFor(pair.Key, fallback, _table));
            // Configured accounts with no portals yet still need a published entry, because the
            // client decides whether a pending placement is safe from what is published here.
            foreach (var pair in _table)
            {
                // Table keys are bare digits, so the prefix builds the account key under which the
                // entry is published.
                string key = "Steam_" + pair.Key;
                if (!data.ContainsKey(key)) data[key] = (0, pair.Value);
            }
            string text = LimitSync.Write(data);
            // Returning here leaves the synced value untouched, so unchanged data is not sent
            // again.
            if (string.Equals(text, _lastPublished, StringComparison.Ordinal)) return;
            _lastPublished = text;
            Published.Value = text;
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNet_Awake_StartLimits
    {
        private static void Postfix(ZNet __instance)
        {
            // Only the server publishes limits, so clients never start this.
            if (__instance.IsServer()) LimitServer.Start();
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    internal static class ZNet_Shutdown_StopLimits
    {
        /// <summary>
        /// Runs as a prefix, so the watcher and handlers are released before the original Shutdown
        /// runs.
        /// </summary>
        private static void Prefix() { LimitServer.Stop(); }
    }
}
