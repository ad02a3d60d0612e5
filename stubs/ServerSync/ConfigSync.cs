// Stand-in for ServerSync. One process is one peer here, so synced values stay where they are
// set; the local user is an admin when the network's admin list holds its id.
using BepInEx.Configuration;
using Splatform;

namespace ServerSync
{
    public class ConfigSync
    {
        public ConfigSync(string name) { Name = name; }

        public string Name { get; }
        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }

        public bool IsAdmin => ZNet.instance != null && ZNet.instance.m_adminList.Contains(PlatformManager.LocalId());

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry) => new SyncedConfigEntry<T>();

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) => AddConfigEntry(lockingConfig);
    }

    public class SyncedConfigEntry<T>
    {
        public bool SynchronizedConfig { get; set; } = true;
    }

    public class CustomSyncedValue<T>
    {
        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default, int priority = 0)
        {
            Value = value;
        }

        public T Value { get; set; }
    }
}
