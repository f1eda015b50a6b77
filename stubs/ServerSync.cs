// Stand-in for ServerSync, which syncs and locks a mod's settings from the server. With no server,
// it keeps what it is given.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public sealed class ConfigSync
    {
        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;
        public object LockingConfigEntry;
        public readonly List<OwnConfigEntryBase> SyncedEntries = new List<OwnConfigEntryBase>();

        public ConfigSync(string name)
        {
            Name = name;
        }

        public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
        {
            // Only stored; in this stub the entry locks nothing.
            LockingConfigEntry = lockingConfig;
        }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T> { SourceConfig = configEntry };
            SyncedEntries.Add(synced);
            return synced;
        }
    }

    public abstract class OwnConfigEntryBase
    {
        public object SourceConfig;
        public bool SynchronizedConfig;
    }

    public sealed class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
    }
}
