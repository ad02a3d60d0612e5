/*
 * BepInEx entry point for the mod. Awake binds every setting through ServerSync and patches
 * everything, with config saving paused so the file is written once. It then starts a file
 * watcher. The watcher's events feed a debounced coroutine that reloads the config on a server, or
 * while no world is running, and retries when the file is still locked. The static config entries
 * are read directly by all the other classes, and IsLocalAdmin reports the admin status ServerSync
 * holds.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using UnityEngine;

namespace VikingsPortals
{
    /// <summary>
    /// The soft dependencies only order loading when those plugins exist. The incompatibility
    /// attributes stop this plugin from loading beside the listed ones.
    /// </summary>
    [BepInDependency("caldebex.VikingsAscension", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.guilds", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.groups", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInIncompatibility("caldebex.TargetPortalProtection")]
    [BepInIncompatibility("org.bepinex.plugins.targetportal")]
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class VikingsPortalsPlugin : BaseUnityPlugin
    {
        public const string ModGUID = "caldebex.VikingsPortals";
        public const string ModName = "VikingsPortals";
        public const string ModVersion = "1.0.0";

        internal static BepInEx.Logging.ManualLogSource Log;
        private readonly Harmony _harmony = new Harmony(ModGUID);

        // config
        public static ConfigEntry<bool> ModeSystemEnabled, PortalVanillaOnly;
        public static ConfigEntry<int> PortalNameMaxLength;
        public static ConfigEntry<string> ModePlayerList, ModeDefault;
        public static ConfigEntry<KeyboardShortcut> ModeSwitchKey;
        public static ConfigEntry<bool> MapHidePins, MapShowPlayers;
        public static ConfigEntry<KeyboardShortcut> MapPinsKey;
        public static ConfigEntry<bool> MapPinsOnMinimap;
        public static ConfigEntry<ItemRule> TeleportItemRule;
        public static ConfigEntry<bool> ProtectEnabled, ProtectAdminBypass, ProtectGroupEdit, ProtectGuildEdit;
        public static ConfigEntry<float> ProtectTerrainRadius;
        public static ConfigEntry<int> LimitWorld, LimitPerAccount;
        public static ConfigEntry<bool> GlowEnabled;
        public static ConfigEntry<string> GlowPublic, GlowPrivate, GlowGroup, GlowGuild, GlowAdmin;

        /// <summary>
        /// Created in SetupServerSync before Configure, because BindConfig registers each entry
        /// with it. Before then, IsLocalAdmin returns false.
        /// </summary>
        public static ConfigSync Sync;
        private static ConfigEntry<bool> _lockConfiguration;

        private void Configure()
        {
            // Cfg binds each entry with synced set to true by default. The keys and map settings
            // pass false, so each player keeps their own values.
            PortalVanillaOnly = Cfg("01 - General", "PortalVanillaOnly", false, "Makes every portal behave like a vanilla portal.");
            PortalNameMaxLength = BindConfig("01 - General", "PortalNameMaxLength", 10, new ConfigDescription("Maximum length of a portal name.", new AcceptableValueRange<int>(5, 100)));
            TeleportItemRule = Cfg("01 - General", "TeleportItemRule", ItemRule.Portal, "How carried items restrict teleporting: Strict always checks, Portal follows the portal type, Off allows every item.");

            ModeSystemEnabled = Cfg("02 - Modes", "ModeSystemEnabled", true, "Enables portal modes; when off, every portal is Public.");
            ModePlayerList = Cfg("02 - Modes", "ModePlayerList", "Private, Group, Guild",
                "Modes players may choose, separated by commas (Public, Private, Group, Guild, Admin); admins can always use all of them.");
            ModeDefault = Cfg("02 - Modes", "ModeDefault", "Private", "Mode of newly placed portals (Public, Private, Group, Guild, Admin).");
            ModeSwitchKey = Cfg("02 - Modes", "ModeSwitchKey", new KeyboardShortcut(KeyCode.LeftShift), "Key held to cycle the portal mode.", synced: false);

            MapHidePins = Cfg("03 - Map", "MapHidePins", true, "Hides other map pins while choosing a portal.", synced: false);
            MapShowPlayers = Cfg("03 - Map", "MapShowPlayers", true, "Shows players on the portal map.", synced: false);
            MapPinsKey = Cfg("03 - Map", "MapPinsKey", new KeyboardShortcut(KeyCode.P), "Key that toggles the portal icons.", synced: false);
            MapPinsOnMinimap = Cfg("03 - Map", "MapPinsOnMinimap", false, "Shows portal icons even when the map is closed.", synced: false);

            ProtectEnabled = Cfg("04 - Protection", "ProtectEnabled", true, "Protects portals and the terrain around them.");
            ProtectAdminBypass = Cfg("04 - Protection", "ProtectAdminBypass", true, "Lets admins ignore portal protection.");
            ProtectGroupEdit = Cfg("04 - Protection", "ProtectGroupEdit", true, "Lets group members remove and rename group portals of the owner.");
            ProtectGuildEdit = Cfg("04 - Protection", "ProtectGuildEdit", true, "Lets guild members remove and rename guild portals of the owner.");
            ProtectTerrainRadius = Cfg("04 - Protection", "ProtectTerrainRadius", 10f, "Radius around portals where terrain changes are blocked.");

            LimitWorld = Cfg("05 - Limits", "LimitWorld", 0, "Maximum portals in the world, 0 for no limit.");
            LimitPerAccount = Cfg("05 - Limits", "LimitPerAccount", 0, "Maximum portals per account, 0 for no limit.");

            GlowEnabled = Cfg("06 - Glow", "GlowEnabled", true, "Shows the portal glow and animation.");
            GlowPublic = Cfg("06 - Glow", "GlowPublic", "#FFC830", "Glow color of public portals.");
            GlowPrivate = Cfg("06 - Glow", "GlowPrivate", "#3DA5FF", "Glow color of private portals.");
            GlowGroup = Cfg("06 - Glow", "GlowGroup", "#40FF60", "Glow color of group portals.");
            GlowGuild = Cfg("06 - Glow", "GlowGuild", "#B040FF", "Glow color of guild portals.");
            GlowAdmin = Cfg("06 - Glow", "GlowAdmin", "#FF4040", "Glow color of admin portals.");

            // Changing either setting at runtime reapplies PortalTargeting to all portals.
            ProtectEnabled.SettingChanged += (_, _) => PortalTargeting.ApplyAll();
            PortalVanillaOnly.SettingChanged += (_, _) => PortalTargeting.ApplyAll();
        }

        public static bool IsLocalAdmin()
        {
            return Sync != null && Sync.IsAdmin;
        }

        private void Awake()
        {
            Log = Logger;
            LocalizationManager.Localizer.Load();
            // Saving on every bind is turned off so the file is written once, at Config.Save. The
            // finally block restores the setting even if patching throws.
            bool saveOnSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                SetupServerSync();
                Configure();
                // The value is discarded; the access itself is wanted, and it happens before
                // patching.
                _ = LimitServer.Published;
                _harmony.PatchAll();
            }
            finally
            {
                Config.SaveOnConfigSet = saveOnSet;
            }
            Config.Save();
            // The watcher is created after the save, so the save's own write is never picked up as
            // a change.
            SetupConfigWatcher();
        }

        private void OnDestroy()
        {
            // Clearing the ready flag first makes a pending reload coroutine leave its wait loop.
            _watcherReady = false;
            if (_configWatcher != null)
            {
                try
                {
                    _configWatcher.EnableRaisingEvents = false;
                    _configWatcher.Dispose();
                }
                catch
                {
                    // File watcher teardown must not block plugin unload.
                }
                _configWatcher = null;
            }
            _reloadScheduled = false;
        }

        private void SetupServerSync()
        {
            Sync = new ConfigSync(Info.Metadata.GUID)
            {
                DisplayName = Info.Metadata.Name,
                CurrentVersion = Info.Metadata.Version.ToString(),
                MinimumRequiredVersion = Info.Metadata.Version.ToString()
            };
            // This entry is bound directly rather than through BindConfig. It gets no synced
            // suffix and is hidden through the Browsable flag.
            _lockConfiguration = Config.Bind("01 - General", "LockConfiguration", true,
                new ConfigDescription("If true, the server locks synchronized configs.", null,
                    new ConfigurationManagerAttributes { Browsable = false }));
            // Registered as the locking entry, so its value decides whether the server locks the
            // synchronized settings.
            Sync.AddLockingConfigEntry(_lockConfiguration);
        }

        private ConfigEntry<T> BindConfig<T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true)
        {
            // Only the description text gets the suffix; the acceptable values and tags are
            // carried over unchanged.
            var cfgDescription = new ConfigDescription(description.Description + (synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]"), description.AcceptableValues, description.Tags);
            ConfigEntry<T> configEntry = Config.Bind(group, name, value, cfgDescription);
            // SynchronizedConfig false keeps the entry local, even though it is still registered
            // with ServerSync.
            Sync.AddConfigEntry(configEntry).SynchronizedConfig = synchronizedSetting;
            return configEntry;
        }

        private ConfigEntry<T> Cfg<T>(string group, string name, T value, string description, bool synced = true)
            => BindConfig(group, name, value, new ConfigDescription(description), synced);

        #region ConfigReload

        // Changed files are reloaded on a server or while no world is running; a connected client leaves its values to the sync.
        private void SetupConfigWatcher()
        {
            try
            {
                _watcherReady = false;
                _configWatcher?.Dispose();
                // The watcher looks only at the config file itself, in its own directory.
                _configWatcher = new FileSystemWatcher(Path.GetDirectoryName(Config.ConfigFilePath), Path.GetFileName(Config.ConfigFilePath))
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    SynchronizingObject = ThreadingHelper.SynchronizingObject
                };
                _configWatcher.Changed += OnConfigFileChanged;
                _configWatcher.Created += OnConfigFileChanged;
                // Renamed passes RenamedEventArgs, which is a FileSystemEventArgs, so the same
                // handler serves it.
                _configWatcher.Renamed += (sender, args) => OnConfigFileChanged(sender, args);
                _configWatcher.Error += (_, args) => Logger.LogWarning($"Configuration watcher failed: {args.GetException()}");
                // The ready flag is set before events are raised, so the first event is not
                // dropped.
                _watcherReady = true;
                _configWatcher.EnableRaisingEvents = true;
            }
            catch (Exception error)
            {
                // If setup fails, there is no watcher and no automatic reload for the rest of the
                // session.
                _watcherReady = false;
                _configWatcher?.Dispose();
                _configWatcher = null;
                Logger.LogWarning($"Automatic configuration reload is unavailable: {error}");
            }
        }

        // Editors write and finish in bursts; only three quarters of a second of quiet parses the file.
        private void OnConfigFileChanged(object sender, FileSystemEventArgs args)
        {
            if (!_watcherReady) return;
            // Every event moves the quiet-period start forward, but only the first one starts a
            // coroutine.
            _lastCfgWrite = Stopwatch.GetTimestamp();
            if (_reloadScheduled) return;
            _reloadScheduled = true;
            StartCoroutine(ReloadConfigAfterQuietPeriod());
        }

        private IEnumerator ReloadConfigAfterQuietPeriod()
        {
            try
            {
                for (int attempt = 0; attempt < 3 && _watcherReady; attempt++)
                {
                    // The wait is measured in Stopwatch ticks. With a frequency of 10,000,000, the
                    // loop yields each frame until 7,500,000 ticks pass without a new write.
                    while (_watcherReady && Stopwatch.GetTimestamp() - _lastCfgWrite < 0.75 * Stopwatch.Frequency)
                        yield return null;
                    if (!_watcherReady) yield break;
                    // A connected client stops here and keeps the values that sync provides.
                    if (ZNet.instance != null && !ZNet.instance.IsServer()) yield break;
                    bool saveOnSet = Config.SaveOnConfigSet;
                    bool retry = false;
                    try
                    {
                        // Saving is paused while reloading, so the reload does not write the file
                        // back and fire the watcher again.
                        Config.SaveOnConfigSet = false;
                        Config.Reload();
                        Logger.LogInfo("Configuration reloaded.");
                    }
                    catch (IOException error)
                    {
                        // An IOException usually means the editor still holds the file. The loop
                        // waits for a new quiet period and tries again, up to three attempts, with
                        // only the last failure logged.
                        retry = true;
                        if (attempt == 2)
                            Logger.LogWarning($"Configuration could not be read after 3 attempts: {error}");
                    }
                    catch (Exception error)
                    {
                        // Any other failure is logged once and not retried.
                        Logger.LogError($"Configuration reload failed: {error}");
                    }
                    finally
                    {
                        Config.SaveOnConfigSet = saveOnSet;
                    }
                    if (!retry) yield break;
                    _lastCfgWrite = Stopwatch.GetTimestamp();
                }
            }
            finally
            {
                // Cleared however the coroutine ends, so the next change can schedule a new
                // reload.
                _reloadScheduled = false;
            }
        }

        private FileSystemWatcher _configWatcher;
        private long _lastCfgWrite;
        private bool _reloadScheduled, _watcherReady;
        #endregion

        private class ConfigurationManagerAttributes
        {
            /// <summary>
            /// Passed as a tag in the entry's description; a false value asks a configuration
            /// manager to hide the entry.
            /// </summary>
            public bool? Browsable = false;
        }
    }
}
